/* Stand-in for the five kernel32 file functions that LicenseCheckProvider imports (CreateFile,
 * GetFileSize, ReadFile, WriteFile, CloseHandle), over POSIX open, fstat, read, write and close.
 * Handles are 32-bit unsigned file descriptors, 0xFFFFFFFF is INVALID_HANDLE_VALUE, and BOOL results
 * are int. The build compiles it into libkernel32.so and libkernel32.dll.so. */
#include <fcntl.h>
#include <stdint.h>
#include <sys/stat.h>
#include <unistd.h>

#define GENERIC_WRITE 0x40000000u
#define CREATE_ALWAYS 2u
#define INVALID_HANDLE_VALUE 0xFFFFFFFFu

uint32_t CreateFile(const char *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                    uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
	int flags = (desiredAccess & GENERIC_WRITE) ? O_WRONLY : O_RDONLY;
	if (creationDisposition == CREATE_ALWAYS)
		flags |= O_CREAT | O_TRUNC;
	int fd = open(fileName, flags, 0644);
	return fd < 0 ? INVALID_HANDLE_VALUE : (uint32_t)fd;
}

uint32_t GetFileSize(uint32_t hFile, uint32_t *fileSizeHigh)
{
	struct stat st;
	if (fstat((int)hFile, &st) != 0)
		return 0xFFFFFFFFu;
	if (fileSizeHigh)
		*fileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
	return (uint32_t)st.st_size;
}

int ReadFile(uint32_t hFile, uint8_t *buffer, uint32_t bytesToRead, uint32_t *bytesRead, void *overlapped)
{
	*bytesRead = 0;
	while (*bytesRead < bytesToRead) {
		ssize_t n = read((int)hFile, buffer + *bytesRead, bytesToRead - *bytesRead);
		if (n < 0)
			return 0;
		if (n == 0)
			break;
		*bytesRead += (uint32_t)n;
	}
	return 1;
}

int WriteFile(uint32_t hFile, const uint8_t *buffer, uint32_t bytesToWrite, uint32_t *bytesWritten, void *overlapped)
{
	*bytesWritten = 0;
	while (*bytesWritten < bytesToWrite) {
		ssize_t n = write((int)hFile, buffer + *bytesWritten, bytesToWrite - *bytesWritten);
		if (n < 0)
			return 0;
		*bytesWritten += (uint32_t)n;
	}
	return 1;
}

int CloseHandle(uint32_t handle)
{
	return close((int)handle) == 0;
}
