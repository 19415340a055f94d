/* Stand-in for iphlpapi.dll's ARP table calls (Windows): GetIpNetTable reads the machine's ARP
   table from /proc/net/arp, or from the file of that format named by ARP_TABLE. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <arpa/inet.h>
#include <net/if.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_DATA 232
#define MAX_ROWS 512

typedef struct { unsigned int index, physAddrLength; unsigned char physAddr[8]; unsigned int address, type; } IPNETROW;

static int readTable(IPNETROW *rows)
{
    char line[512], ip[64], mac[64], mask[64], device[64];
    unsigned int hwType, flags;
    int count = 0;
    const char *path = getenv("ARP_TABLE");
    FILE *file = fopen(path != NULL ? path : "/proc/net/arp", "r");
    while (file != NULL && count < MAX_ROWS && fgets(line, sizeof line, file) != NULL)
    {
        IPNETROW *row = &rows[count];
        memset(row, 0, sizeof *row);
        if (sscanf(line, "%63s 0x%x 0x%x %63s %63s %63s", ip, &hwType, &flags, mac, mask, device) == 6
            && sscanf(mac, "%hhx:%hhx:%hhx:%hhx:%hhx:%hhx", &row->physAddr[0], &row->physAddr[1], &row->physAddr[2],
                &row->physAddr[3], &row->physAddr[4], &row->physAddr[5]) == 6)
        {
            row->index = if_nametoindex(device);
            row->physAddrLength = 6;
            row->address = inet_addr(ip);
            row->type = (flags & 4) ? 4 : (flags & 2) ? 3 : 2;
            count++;
        }
    }
    if (file != NULL)
    {
        fclose(file);
    }
    return count;
}

unsigned int GetIpNetTable(void *table, unsigned int *size, int order)
{
    static IPNETROW rows[MAX_ROWS];
    int count = readTable(rows);
    unsigned int needed = sizeof(unsigned int) + count * sizeof(IPNETROW);
    if (count == 0)
    {
        return ERROR_NO_DATA;
    }
    if (table == NULL || *size < needed)
    {
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    *(unsigned int *) table = count;
    memcpy((char *) table + sizeof(unsigned int), rows, count * sizeof(IPNETROW));
    return 0;
}
