/*
 * Stand-in for the Windows sign-in under Mono: not Windows' advapi32, but a small library that
 * Mono loads in its place (built as libadvapi32.so, and as libkernel32.so for CloseHandle, by
 * dotnet build through src/AutoUpdate.csproj; found in the current folder or on
 * LD_LIBRARY_PATH). LogonUser checks the user name and password against this machine's own
 * accounts (shadow file, crypt); the domain is not checked. Reading the shadow file needs root.
 */
#include <crypt.h>
#include <shadow.h>
#include <stdint.h>
#include <string.h>

int LogonUser(const char *user, const char *domain, const char *password,
              int logonType, int logonProvider, intptr_t *token)
{
    struct spwd *account;
    const char *hashed;

    (void)domain;
    (void)logonType;
    (void)logonProvider;
    *token = 0;
    if (user == NULL || password == NULL || (account = getspnam(user)) == NULL)
        return 0;
    hashed = crypt(password, account->sp_pwdp);
    if (hashed == NULL || strcmp(hashed, account->sp_pwdp) != 0)
        return 0;
    *token = 1;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return handle != 0;
}
