/*
 * Stand-in for kernel32.dll's RtlMoveMemory, which this machine lacks; built into libkernel32.so
 * beside the assemblies that call it. The count is 32 bits, as UnmanagedMemoryUtils declares it.
 */
#include <stdint.h>
#include <string.h>

void RtlMoveMemory(void *dest, const void *src, uint32_t count)
{
    memmove(dest, src, count);
}
