/*
 * Stand-in for the native backend (backend.dll) of vToken. It is not the real backend: it only
 * exports the functions that the frontend imports, so that the program can start, log and find
 * the WebSign service.
 *  - LogRaw appends each line to the file named by VTOKEN_LOG, or backend.log in the working folder.
 *  - StartBackend returns 0 (App.Result.Success) at once; StopBackend does nothing.
 *  - GetWebsignRootUri returns WEBSIGN_ROOT_URI when set, else the default, which points at the
 *    WebSign stand-in (stubs/websign) on this machine.
 * Linux: gcc -shared -fPIC -o backend.dll backend.c
 * Windows: cl /LD backend.c /Fe:backend.dll
 */
#include <stdio.h>
#include <stdlib.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#define CALL __stdcall
#else
#define EXPORT __attribute__((visibility("default")))
#define CALL
#endif

static const char *websign_root_uri_default = "https://localhost:5443/";

EXPORT void CALL LogRaw(const char *message)
{
    const char *path = getenv("VTOKEN_LOG");
    FILE *file = fopen(path && *path ? path : "backend.log", "a");
    if (file == NULL)
    {
        return;
    }
    fprintf(file, "%s\n", message);
    fclose(file);
}

EXPORT int CALL StartBackend(void)
{
    return 0;
}

EXPORT void CALL StopBackend(void)
{
}

EXPORT const char *CALL GetWebsignRootUriDefault(void)
{
    return websign_root_uri_default;
}

EXPORT const char *CALL GetWebsignRootUri(void)
{
    const char *uri = getenv("WEBSIGN_ROOT_URI");
    return uri && *uri ? uri : websign_root_uri_default;
}
