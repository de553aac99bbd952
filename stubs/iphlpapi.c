/*
 * Stand-in for SendARP of Windows' iphlpapi.dll: instead of sending an ARP request,
 * it looks the address up in the kernel's ARP table (/proc/net/arp, complete entries only).
 */
#include <stdio.h>
#include <string.h>
#include <arpa/inet.h>

#define NO_ERROR 0
#define ERROR_GEN_FAILURE 31
#define ERROR_BAD_NET_NAME 67
#define ERROR_BUFFER_OVERFLOW 111

/* DestIP is the IPv4 address in network byte order; the MAC goes to pMacAddr and its length to PhyAddrLen */
int SendARP(unsigned int DestIP, unsigned int SrcIP, unsigned char *pMacAddr, unsigned int *PhyAddrLen)
{
    char line[256], ip[64], hw[64], wanted[INET_ADDRSTRLEN];
    unsigned int type, flags, mac[6];
    struct in_addr dest = { DestIP };
    int result = ERROR_BAD_NET_NAME;
    FILE *table = fopen("/proc/net/arp", "r");

    if (table == NULL)
    {
        return ERROR_GEN_FAILURE;
    }
    inet_ntop(AF_INET, &dest, wanted, sizeof(wanted));

    /* the first line is the table's heading */
    while (fgets(line, sizeof(line), table) != NULL)
    {
        if (sscanf(line, "%63s %x %x %63s", ip, &type, &flags, hw) == 4 && (flags & 0x2) && strcmp(ip, wanted) == 0
            && sscanf(hw, "%x:%x:%x:%x:%x:%x", &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5]) == 6)
        {
            if (*PhyAddrLen < 6)
            {
                result = ERROR_BUFFER_OVERFLOW;
                break;
            }
            for (int i = 0; i < 6; i++)
            {
                pMacAddr[i] = (unsigned char)mac[i];
            }
            *PhyAddrLen = 6;
            result = NO_ERROR;
            break;
        }
    }
    fclose(table);
    return result;
}
