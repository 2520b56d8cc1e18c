/* Stand-in for kernel32 on Linux (not the real one): serves the calls that the Core declares
   over raw disk images. CreateFile on \\.\PhysicalDriveN opens $STUB_DISKS/PhysicalDriveN for
   reading; the handle is the file descriptor, -1 (INVALID_HANDLE_VALUE) when it can't open. */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template_file)
{
    const char *dir = getenv("STUB_DISKS");
    const char *base = strrchr(name, '\\');
    char path[4096];
    if (dir == NULL)
        return -1;
    snprintf(path, sizeof path, "%s/%s", dir, base ? base + 1 : name);
    return open(path, O_RDONLY);
}

int ReadFile(intptr_t file, void *buffer, int count, int *read_count, int overlapped)
{
    ssize_t n = read((int)file, buffer, count);
    if (read_count)
        *read_count = n < 0 ? 0 : (int)n;
    return n >= 0;
}

int SetFilePointerEx(intptr_t file, int64_t distance, int64_t *new_position, uint32_t method)
{
    off_t at = lseek((int)file, distance, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
    if (new_position)
        *new_position = at;
    return at >= 0;
}

int CloseHandle(intptr_t file)
{
    return close((int)file) == 0;
}
