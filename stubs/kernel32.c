/* Stand-in for the two kernel32.dll calls the launcher makes, for machines without Windows:
   CreateProcess splits the command line by the Windows rules and starts the program in a session
   of its own with no console; CloseHandle has nothing to release. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

extern char **environ;

typedef struct { intptr_t process, thread; int32_t process_id, thread_id; } ProcessInfo;

/* A new UTF-8 copy of a UTF-16 string. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    size_t in = length * 2, out = length * 3;
    char *result = calloc(out + 1, 1), *from = (char *)text, *to = result;
    iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
    iconv(convert, &from, &in, &to, &out);
    iconv_close(convert);
    return result;
}

/* The arguments of a Windows command line, ending in NULL; one block holds them all. */
static char **split(const char *line)
{
    size_t length = strlen(line);
    char **argv = calloc(1, (length / 2 + 2) * sizeof *argv + length + 1), *out = (char *)(argv + length / 2 + 2);
    int count = 0, quoted = 0;
    for (;;)
    {
        line += strspn(line, " \t");
        if (!*line) return argv;
        argv[count++] = out;
        while (*line && (quoted || (*line != ' ' && *line != '\t')))
        {
            size_t slashes = strspn(line, "\\");
            line += slashes;
            if (*line == '"')
            {
                memset(out, '\\', slashes / 2);
                out += slashes / 2;
                if (slashes % 2) *out++ = '"'; else quoted = !quoted;
                line++;
            }
            else if (slashes) { memset(out, '\\', slashes); out += slashes; }
            else *out++ = *line++;
        }
        *out++ = 0;
    }
}

int CreateProcess(const uint16_t *application, const uint16_t *command, void *process_attributes, void *thread_attributes,
    int inherit_handles, uint32_t flags, void *environment, const uint16_t *directory, void *startup, ProcessInfo *process)
{
    char *path = utf8(application), *line = utf8(command), *folder = utf8(directory), real[PATH_MAX];
    for (char *c = path; *c; c++) if (*c == '\\') *c = '/';
    pid_t id;
    int started = 0;
    if (realpath(path, real))
    {
        posix_spawn_file_actions_t actions;
        posix_spawnattr_t attributes;
        posix_spawn_file_actions_init(&actions);
        posix_spawn_file_actions_addchdir_np(&actions, folder);
        for (int fd = 0; fd < 3; fd++) posix_spawn_file_actions_addopen(&actions, fd, "/dev/null", fd ? O_WRONLY : O_RDONLY, 0);
        posix_spawnattr_init(&attributes);
        posix_spawnattr_setflags(&attributes, POSIX_SPAWN_SETSID);
        char **argv = split(line);
        started = posix_spawn(&id, real, &actions, &attributes, argv, environ) == 0;
        if (started) process->process_id = id;
        free(argv);
        posix_spawnattr_destroy(&attributes);
        posix_spawn_file_actions_destroy(&actions);
    }
    free(path);
    free(line);
    free(folder);
    return started;
}

int CloseHandle(void *handle)
{
    return 1;
}
