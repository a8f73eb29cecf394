/* Stand-in for kernel32.dll's VirtualQuery on Linux: describes the /proc/self/maps mapping
   that contains an address, using the 64-bit MEMORY_BASIC_INFORMATION layout. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    void *BaseAddress;
    void *AllocationBase;
    uint32_t AllocationProtect;
    uint16_t PartitionId;
    size_t RegionSize;
    uint32_t State;
    uint32_t Protect;
    uint32_t Type;
} MEMORY_BASIC_INFORMATION;

#define MEM_COMMIT 0x1000
#define MEM_PRIVATE 0x20000
#define MEM_IMAGE 0x1000000

static uint32_t protect_from_perms(const char *perms)
{
    int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
    if (x) return w ? 0x40 : (r ? 0x20 : 0x10); /* EXECUTE_READWRITE / EXECUTE_READ / EXECUTE */
    if (w) return 0x04;                          /* READWRITE */
    if (r) return 0x02;                          /* READONLY */
    return 0x01;                                 /* NOACCESS */
}

size_t VirtualQuery(const void *address, MEMORY_BASIC_INFORMATION *buffer, size_t length)
{
    if (buffer == NULL || length < sizeof(MEMORY_BASIC_INFORMATION)) {
        errno = EINVAL;
        return 0;
    }

    FILE *maps = fopen("/proc/self/maps", "r");
    if (maps == NULL)
        return 0;

    uintptr_t addr = (uintptr_t)address;
    char *line = NULL;
    size_t capacity = 0;
    size_t result = 0;
    while (getline(&line, &capacity, maps) != -1) {
        unsigned long start, end;
        char perms[5];
        int pathStart = 0;
        if (sscanf(line, "%lx-%lx %4s %*s %*s %*s %n", &start, &end, perms, &pathStart) < 3)
            continue;
        if (addr < start || addr >= end)
            continue;

        uintptr_t page = (uintptr_t)sysconf(_SC_PAGESIZE);
        uintptr_t base = addr & ~(page - 1);
        uint32_t protect = protect_from_perms(perms);
        memset(buffer, 0, sizeof(*buffer));
        buffer->BaseAddress = (void *)base;
        buffer->AllocationBase = (void *)start;
        buffer->AllocationProtect = protect;
        buffer->RegionSize = end - base;
        buffer->State = MEM_COMMIT;
        buffer->Protect = protect;
        buffer->Type = (pathStart > 0 && line[pathStart] == '/') ? MEM_IMAGE : MEM_PRIVATE;
        result = sizeof(*buffer);
        break;
    }

    free(line);
    fclose(maps);
    if (result == 0)
        errno = EFAULT;
    return result;
}
