/* Stand-in for coredll.dll, the operating system of the Windows CE device, which is not here.
   It holds only the three calls that REG /F makes. Each one prints what the device would do
   with the arguments it got, and answers success; the device itself is not rebuilt. */
#include <stdint.h>
#include <stdio.h>

int RegReplaceKey(uintptr_t hKey, uintptr_t lpSubKey, uintptr_t lpNewFile, uintptr_t lpOldFile)
{
    fprintf(stderr, "coredll: RegReplaceKey(0x%lx, 0x%lx, 0x%lx, 0x%lx): the device would restore this key from its factory hive at the next boot\n",
            (unsigned long)hKey, (unsigned long)lpSubKey, (unsigned long)lpNewFile, (unsigned long)lpOldFile);
    return 0; /* ERROR_SUCCESS */
}

int SetCurrentUser(uintptr_t lpszUserName, uintptr_t lpbUserSecret, int dwDataSize, int bCreateIfNew)
{
    fprintf(stderr, "coredll: SetCurrentUser(0x%lx, 0x%lx, %d, %d): the device would set the user whose hive loads at the next boot\n",
            (unsigned long)lpszUserName, (unsigned long)lpbUserSecret, dwDataSize, bCreateIfNew);
    return 1; /* TRUE */
}

int SetSystemPowerState(const char *psState, int StateFlags, int Options)
{
    fprintf(stderr, "coredll: SetSystemPowerState(%s, 0x%08x, 0x%08x): the device would enter this power state now\n",
            psState ? psState : "NULL", StateFlags, Options);
    return 0; /* ERROR_SUCCESS */
}
