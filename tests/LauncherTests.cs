using System.Diagnostics;
using System.Text.Json;
using Xunit;

/// <summary>Runs stubs/bin/saplink as a process against the stand-ins beside it.</summary>
public class LauncherTests
{
    private const string StartupId = "6f9619ff-8b86-d011-b42d-00cf4fc964ff";
    /// <summary>
    /// Climbs four levels from the test output folder to reach the stubs folder in the source tree.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    private static readonly string Saplink = Path.Combine(Stubs, "bin", "saplink");

    private static (int Code, string Output, string Error) Run(string launcher, string folder, string startupId, params string[] arguments)
    {
        var start = new ProcessStartInfo(launcher) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["SAPLINK_STARTUP_ID"] = startupId;
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read on this thread, so
        // neither pipe can fill up and stall the child before WaitForExit returns.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    /// <summary>What a started child writes to its log, waited for since the launcher does not wait.</summary>
    private static string Log(string file)
    {
        // Polls up to 100 times at 50 ms, about five seconds, until the file exists and is
        // non-empty. If it never appears, ReadAllText throws and the test fails.
        for (var tries = 0; tries < 100 && !(File.Exists(file) && new FileInfo(file).Length > 0); tries++) Thread.Sleep(50);
        return File.ReadAllText(file);
    }

    private static string[] Arguments(JsonElement line) => line.GetProperty("arguments").EnumerateArray().Select(argument => argument.GetString()!).ToArray();

    [Fact]
    public void RunsTheAppWithEveryArgumentUnaltered()
    {
        // Covers an empty argument, embedded spaces and quotes, a trailing backslash, a UNC-style
        // path and non-ASCII text, which are all cases that could break when quoting is rebuilt.
        string[] arguments = { "", "two words", "say \"hi\" a\\\"b", @"ends\", @"\\server\share", "Grüße ✓" };
        var (code, output, _) = Run(Saplink, Stubs, "", arguments);
        Assert.Equal(0, code);
        var line = JsonDocument.Parse(output).RootElement;
        Assert.Equal(arguments, Arguments(line));
        Assert.Equal(Path.Combine(Stubs, "bin", "saplink.exe"), line.GetProperty("SAPLINK_WINDOWS_LAUNCHER").GetString());
        // With no arguments at all, the launcher exits with code 2, which is distinct from the
        // code 1 used for refused input.
        Assert.Equal(2, Run(Saplink, Stubs, "").Code);
    }

    [Fact]
    public void WithoutTheRuntimeSaysItCouldNotStart()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        // Copies only the bin folder into a fresh root, so the launcher runs without the rest of
        // the stubs tree beside it.
        foreach (var file in Directory.GetFiles(Path.Combine(Stubs, "bin"))) File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        var (code, _, error) = Run(Path.Combine(bin, "saplink"), root, "", "sync");
        Assert.Equal(1, code);
        Assert.Contains("could not start", error);
    }

    [Fact]
    public void StartsTheServiceDetached()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(0, Run(Saplink, folder, StartupId, "--internal-service-run", "5123").Code);
        // The launcher exits with 0 before the child finishes, so the child's log in the working
        // folder is awaited rather than read at once.
        var line = JsonDocument.Parse(Log(Path.Combine(folder, "service.log"))).RootElement;
        Assert.Equal(new[] { "service", "_run", "--port", "5123" }, Arguments(line));
        Assert.Equal(StartupId, line.GetProperty("SAPLINK_STARTUP_ID").GetString());
    }

    [Fact]
    public void StartsTheUpdateInTheRunnersFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        string runner = Path.Combine(folder, "update-runner.ps1"), plan = Path.Combine(folder, "plan.json");
        // The working folder is the stubs folder, yet the log is expected in the runner's temp
        // folder. This means the child is started in the runner's folder.
        Assert.Equal(0, Run(Saplink, Stubs, "", "--internal-update-run", runner, plan).Code);
        Assert.Equal(new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", runner, "-Plan", plan },
            Log(Path.Combine(folder, "powershell.log")).Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The refused cases are ports 0, 65536 and a non-numeric port, a missing port, an empty
    /// startup ID, a relative runner path, a runner with another file name and a missing plan, and
    /// each one exits with 1.
    /// </summary>
    [Theory]
    [InlineData(StartupId, "--internal-service-run", "0")]
    [InlineData(StartupId, "--internal-service-run", "65536")]
    [InlineData(StartupId, "--internal-service-run", "port")]
    [InlineData(StartupId, "--internal-service-run")]
    [InlineData("", "--internal-service-run", "5123")]
    [InlineData("", "--internal-update-run", "update-runner.ps1", "/tmp/plan.json")]
    [InlineData("", "--internal-update-run", "/tmp/runner.ps1", "/tmp/plan.json")]
    [InlineData("", "--internal-update-run", "/tmp/update-runner.ps1")]
    public void RefusesAnythingElse(string startupId, params string[] arguments) => Assert.Equal(1, Run(Saplink, Stubs, startupId, arguments).Code);
}
