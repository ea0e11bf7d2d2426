/* Stand-in for the native disk-utility library the services load as HP.DiskUtils.dll and
 * IXVEVO.DiskUtils.dll (one library under two names; GallaTo.exe.config maps both to this file).
 * CreateBigFile makes the file at its full size for real. GetDiskPort stands in for the disk-bay
 * device: a device path ending in a number (\\?\PhysicalDrive2, /dev/sdb2 ...) sits in the bay of
 * that number; any other path is in no bay (-1). */
#include <errno.h>
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Returns 0 on success, else the error number (also left in errno for the caller's last error). */
int CreateBigFile(const char *fileName, const char *fileSize)
{
    char *end;
    long long size;
    int fd, err = 0;

    errno = 0;
    size = strtoll(fileSize ? fileSize : "", &end, 10);
    if (errno != 0 || end == fileSize || *end != '\0' || size < 0)
        return errno = EINVAL;
    fd = open(fileName, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    if (fd < 0)
        return errno;
    if (ftruncate(fd, (off_t)size) != 0)
        err = errno;
    if (close(fd) != 0 && err == 0)
        err = errno;
    return errno = err;
}

int GetDiskPort(const char *driveName)
{
    size_t n = driveName ? strlen(driveName) : 0;

    if (n == 0 || driveName[n - 1] < '0' || driveName[n - 1] > '9')
        return -1;
    while (n > 0 && driveName[n - 1] >= '0' && driveName[n - 1] <= '9')
        n--;
    return atoi(driveName + n);
}
