/*
 * Stand-in for the Windows logon API that Impersonator calls (advapi32.dll: LogonUser,
 * DuplicateToken, RevertToSelf; kernel32.dll: CloseHandle), which does not exist on Linux.
 * It is built as libadvapi32.so and libkernel32.so next to the program, where Mono finds it.
 *
 * LogonUser looks the user name up in the machine's user database and gives the user's id as
 * the token, which Mono's WindowsIdentity takes as a user id. The password is not checked: this
 * stand-in signs in any local user. An unknown user fails with ERROR_LOGON_FAILURE (1326).
 * Mono binds the CharSet.Auto import to LogonUserA (UTF-8) and the CharSet.Unicode one to
 * LogonUserW (UTF-16).
 */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <unistd.h>

#define ERROR_LOGON_FAILURE 1326

static int logon(const char *userName, intptr_t *token)
{
    struct passwd *pw = userName ? getpwnam(userName) : NULL;
    if (pw == NULL)
    {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = (intptr_t)pw->pw_uid;
    return 1;
}

int LogonUserA(const char *userName, const char *domain, const char *password,
               int logonType, int logonProvider, intptr_t *token)
{
    return logon(userName, token);
}

int LogonUserW(const uint16_t *userName, const uint16_t *domain, const uint16_t *password,
               int logonType, int logonProvider, intptr_t *token)
{
    char name[256];
    size_t i = 0;
    if (userName == NULL)
        return logon(NULL, token);
    /* User names are ASCII; anything else cannot name a local user. */
    for (; userName[i] != 0 && i < sizeof(name) - 1; i++)
        name[i] = userName[i] < 128 ? (char)userName[i] : '?';
    name[i] = 0;
    return logon(name, token);
}

int DuplicateToken(intptr_t token, int impersonationLevel, intptr_t *newToken)
{
    *newToken = token;
    return 1;
}

int RevertToSelf(void)
{
    return seteuid(getuid()) == 0;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
