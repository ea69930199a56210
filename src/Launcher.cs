/*
 * Runs the bundled Node.js runtime on the app's CLI script under the install root, either waiting
 * for it and returning its exit code or, in two internal modes, launching a detached service or a
 * hidden PowerShell update script through Win32 CreateProcess and returning at once. Main chooses
 * the mode from the first argument, and any exception there becomes exit code 1 with a repair
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

internal static class Launcher
{
    /// <summary>
    /// Field order and types mirror the Win32 STARTUPINFOW layout, so reordering breaks
    /// CreateProcess. Size must be set to the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, ReservedSize;
        public IntPtr ReservedPointer, StdInput, StdOutput, StdError;
    }

    /// <summary>
    /// Mirrors PROCESS_INFORMATION. CreateProcess fills it with handles that the caller must close.
    /// </summary>
    private struct ProcessInfo
    {
        public IntPtr Process;
        public IntPtr Thread;
        public int ProcessId;
        public int ThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInfo process);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Follows the Windows argument-parsing rules. Backslashes are literal unless they come before
    /// a quote; there they are doubled and one more escapes the quote. A trailing run is doubled
    /// before the closing quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    internal static string Quote(string value)
    {
        var result = new StringBuilder("\"");
        var slashes = 0;
        foreach (var character in value)
        {
            if (character == '\\') { slashes++; continue; }
            result.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
            result.Append(character);
            slashes = 0;
        }
        result.Append('\\', slashes * 2);
        return result.Append('"').ToString();
    }

    /// <summary>
    /// Returns the parent of the folder holding this assembly, so &lt;root&gt;\bin\saplink.exe
    /// yields &lt;root&gt;. A missing parent throws, which Main turns into exit code 1.
    /// </summary>
    internal static string Root => Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!)!.FullName;

    internal static ProcessStartInfo Node(string[] arguments)
    {
        var root = Root;
        var command = new StringBuilder(Quote(Path.Combine(root, "app", "dist", "cli.js")));
        foreach (var argument in arguments) command.Append(' ').Append(Quote(argument));
        // UseShellExecute must stay false for the environment variable set below to reach the
        // child.
        var start = new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"), command.ToString()) { UseShellExecute = false };
        start.EnvironmentVariables["SAPLINK_WINDOWS_LAUNCHER"] = Path.Combine(root, "bin", "saplink.exe");
        return start;
    }

    private static int SpawnService(string[] arguments)
    {
        // Requires exactly one port in 1..65535 and a GUID in SAPLINK_STARTUP_ID. Anything else
        // exits 1 without launching.
        if (arguments.Length != 2 || !int.TryParse(arguments[1], out int port) || port < 1 || port > 65535
            || !Guid.TryParse(Environment.GetEnvironmentVariable("SAPLINK_STARTUP_ID"), out _)) return 1;
        var start = Node(new[] { "service", "_run", "--port", port.ToString() });
        var info = new StartupInfo { Size = Marshal.SizeOf(typeof(StartupInfo)) };
        // The command line must repeat the program as its first token. 0x200 | 0x08 are
        // CREATE_NEW_PROCESS_GROUP and DETACHED_PROCESS, so the service has no console.
        if (!CreateProcess(start.FileName, new StringBuilder(Quote(start.FileName) + " " + start.Arguments), IntPtr.Zero, IntPtr.Zero, false, 0x200 | 0x08, IntPtr.Zero, Environment.CurrentDirectory, ref info, out ProcessInfo process)) return 1;
        // Closing both handles leaves the child running, and the launcher returns 0 without
        // waiting.
        CloseHandle(process.Thread);
        CloseHandle(process.Process);
        return 0;
    }

    private static int Main(string[] arguments)
    {
        try
        {
            if (arguments.Length > 0 && arguments[0] == "--internal-service-run") return SpawnService(arguments);
            if (arguments.Length > 0 && arguments[0] == "--internal-update-run") return SpawnUpdate(arguments);
            // In the default mode, the CLI runs in this console and its exit code is returned.
            using var process = Process.Start(Node(arguments))!;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch
        {
            Console.Error.WriteLine("SapLink could not start. Repair the installation; the bundled Node.js runtime is required.");
            return 1;
        }
    }

    private static int SpawnUpdate(string[] arguments)
    {
        // Both arguments must be absolute paths whose file names are exactly update-runner.ps1 and
        // plan.json.
        if (arguments.Length != 3 || !Path.IsPathRooted(arguments[1]) || !Path.IsPathRooted(arguments[2])
            || Path.GetFileName(arguments[1]) != "update-runner.ps1" || Path.GetFileName(arguments[2]) != "plan.json") return 1;
        var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        var command = new StringBuilder(Quote(powerShell) + " -NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(arguments[1]) + " -Plan " + Quote(arguments[2]));
        // Flag 0x1 is STARTF_USESHOWWINDOW, so ShowWindow 0 (SW_HIDE) hides the new window.
        var info = new StartupInfo { Size = Marshal.SizeOf(typeof(StartupInfo)), Flags = 0x1, ShowWindow = 0 };
        // 0x10 is CREATE_NEW_CONSOLE. The script runs from its own folder and is not awaited.
        if (!CreateProcess(powerShell, command, IntPtr.Zero, IntPtr.Zero, false, 0x10 | 0x200, IntPtr.Zero, Path.GetDirectoryName(arguments[1])!, ref info, out ProcessInfo process)) return 1;
        CloseHandle(process.Thread);
        CloseHandle(process.Process);
        return 0;
    }
}
