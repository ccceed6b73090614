/*
 * Stand-in for the Windows functions that InjectProcess and SessionChangedHandler import from
 * kernel32, advapi32 and wtsapi32. Built into libkernel32.so, libadvapi32.so and libwtsapi32.so.
 * Session N is the Unix user whose uid is N, in the domain named by this machine's host name.
 * A process handle is the pid of a child process; the service's token is its own pid.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pwd.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define STILL_ACTIVE 259
#define WTS_USER_NAME 5
#define WTS_DOMAIN_NAME 7
#define CURRENT_PROCESS ((intptr_t)-1)

extern char **environ;

typedef struct
{
    intptr_t hProcess;
    intptr_t hThread;
    int dwProcessId;
    int dwThreadId;
} PROCESS_INFORMATION;

intptr_t GetCurrentProcess(void)
{
    return CURRENT_PROCESS;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}

/* The token calls succeed only for the service's own token; anything else is refused. */
static int owned(intptr_t handle, intptr_t own)
{
    if (handle != own)
    {
        errno = EPERM;
        return 0;
    }
    return 1;
}

int OpenProcessToken(intptr_t process, unsigned access, intptr_t *token)
{
    *token = getpid();
    return owned(process, CURRENT_PROCESS);
}

int DuplicateTokenEx(intptr_t token, unsigned access, void *attributes, int level, int type, intptr_t *newToken)
{
    *newToken = token;
    return owned(token, getpid());
}

int SetTokenInformation(intptr_t token, int infoClass, void *info, int length)
{
    return owned(token, getpid());
}

/* Runs the command line's first word, relative to the working directory, with the rest as its
   arguments. Words are split as a Windows program's C runtime splits them: at spaces outside
   double quotes, which are dropped. */
int CreateProcessAsUser(intptr_t token, const char *application, const char *commandLine, void *processAttributes,
                        void *threadAttributes, int inheritHandles, unsigned flags, void *environment,
                        const char *directory, void *startupInfo, PROCESS_INFORMATION *information)
{
    char *line = strdup(commandLine), *out = line;
    char *argv[64];
    int argc = 0, inWord = 0, quoted = 0;
    for (const char *in = line; *in != '\0'; in++)
    {
        if (*in == ' ' && !quoted)
        {
            *out++ = '\0';
            inWord = 0;
            continue;
        }
        if (!inWord && argc < 63)
        {
            argv[argc++] = out;
        }
        inWord = 1;
        if (*in == '"')
        {
            quoted = !quoted;
        }
        else
        {
            *out++ = *in;
        }
    }
    *out = '\0';
    argv[argc] = NULL;
    pid_t pid;
    int error = owned(token, getpid()) && argc > 0 ? posix_spawn(&pid, argv[0], NULL, NULL, argv, environ) : EPERM;
    free(line);
    if (error != 0)
    {
        errno = error;
        return 0;
    }
    information->hProcess = information->hThread = pid;
    information->dwProcessId = information->dwThreadId = pid;
    return 1;
}

/* WNOWAIT leaves an ended child unreaped, so its exit code can be read again. */
int GetExitCodeProcess(intptr_t process, unsigned *exitCode)
{
    siginfo_t info = { 0 };
    if (process <= 0 || waitid(P_PID, (id_t)process, &info, WEXITED | WNOHANG | WNOWAIT) != 0)
    {
        return 0;
    }
    *exitCode = info.si_pid == 0 ? STILL_ACTIVE : (unsigned)info.si_status;
    return 1;
}

int TerminateProcess(intptr_t process, unsigned exitCode)
{
    return process > 0 && kill((pid_t)process, SIGTERM) == 0;
}

int WTSQuerySessionInformation(intptr_t server, int sessionId, int infoClass, char **buffer, int *bytesReturned)
{
    char host[256];
    struct passwd *user = getpwuid((uid_t)sessionId);
    if (user == NULL || (infoClass != WTS_USER_NAME && infoClass != WTS_DOMAIN_NAME))
    {
        errno = ENOENT;
        return 0;
    }
    if (infoClass == WTS_DOMAIN_NAME)
    {
        gethostname(host, sizeof host);
        host[sizeof host - 1] = '\0';
    }
    *buffer = strdup(infoClass == WTS_USER_NAME ? user->pw_name : host);
    *bytesReturned = (int)strlen(*buffer) + 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}
