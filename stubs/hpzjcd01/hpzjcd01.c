/*
 * Stand-in for hpzjcd01.dll, the native discovery library that RBacabodMarshaller calls.
 * It does not probe the network: SDI_discoverMAC looks the MAC up in a neighbour table as
 * `ip neigh` prints it ("<address> dev <if> lladdr <mac> <state>"), read from the file that
 * HPZJCD01_NEIGHBOURS names, else from `ip neigh`. All the addresses of that MAC make one device.
 * Built as libhpzjcd01.so beside ToolboxProxy.exe, where Mono finds "hpzjcd01.dll".
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The values of Com.HP.App.Device.Discovery.SDIERR that are answered here. */
enum
{
    SDI_SUCCESS = 0,
    SDI_SYNTAX_ERROR = 2,
    SDI_INVALID_INDEX = 5,
    SDI_NOT_ENOUGH_CHAR_SPACE = 17
};

static int s_numDevices;
static char s_ipv4[64];
static char s_ipv6[4096];
static unsigned int s_numIPv6;

int SDI_startup(unsigned char openFwApplicationException)
{
    return SDI_SUCCESS;
}

int SDI_shutdown(unsigned char closeFwApplicationException)
{
    return SDI_SUCCESS;
}

/* Keeps the hex digits of a MAC, upper-cased: "00:1b:2c:3d:4e:5f" gives "001B2C3D4E5F". */
static void HexDigitsOf(const char *mac, char *digits, size_t size)
{
    size_t n = 0;
    for (; *mac != '\0' && n + 1 < size; mac++)
    {
        if (isxdigit((unsigned char)*mac))
        {
            digits[n++] = (char)toupper((unsigned char)*mac);
        }
    }
    digits[n] = '\0';
}

int SDI_discoverMAC(const char *addr, const char *modelFilter, void *pDiscoveryCallback, void *pPrivateData)
{
    char wanted[32];
    char line[512];
    const char *tableFile = getenv("HPZJCD01_NEIGHBOURS");
    FILE *table;

    s_numDevices = 0;
    s_ipv4[0] = '\0';
    s_ipv6[0] = '\0';
    s_numIPv6 = 0;
    if (addr == NULL)
    {
        return SDI_SYNTAX_ERROR;
    }
    HexDigitsOf(addr, wanted, sizeof(wanted));

    table = (tableFile != NULL) ? fopen(tableFile, "r") : popen("ip neigh 2>/dev/null", "r");
    if (table == NULL)
    {
        return SDI_SUCCESS;
    }
    while (fgets(line, sizeof(line), table) != NULL)
    {
        char *address = strtok(line, " \t\r\n");
        char *word;
        char *mac = NULL;
        char digits[32];
        while ((word = strtok(NULL, " \t\r\n")) != NULL)
        {
            if (strcmp(word, "lladdr") == 0)
            {
                mac = strtok(NULL, " \t\r\n");
                break;
            }
        }
        if (address == NULL || mac == NULL)
        {
            continue;
        }
        HexDigitsOf(mac, digits, sizeof(digits));
        if (strcmp(digits, wanted) != 0)
        {
            continue;
        }
        s_numDevices = 1;
        if (strchr(address, ':') == NULL)
        {
            if (s_ipv4[0] == '\0' && strlen(address) < sizeof(s_ipv4))
            {
                strcpy(s_ipv4, address);
            }
        }
        else if (strlen(s_ipv6) + strlen(address) + 2 < sizeof(s_ipv6))
        {
            if (s_numIPv6 > 0)
            {
                strcat(s_ipv6, " ");
            }
            strcat(s_ipv6, address);
            s_numIPv6++;
        }
    }
    if (tableFile != NULL)
    {
        fclose(table);
    }
    else
    {
        pclose(table);
    }
    return SDI_SUCCESS;
}

int SDI_getNumDiscoveredDevices(int *numDevices)
{
    *numDevices = s_numDevices;
    return SDI_SUCCESS;
}

/* Copies text into addr; with too small a buffer gives the size needed, NUL included. */
static int CopyOut(const char *text, char *addr, unsigned int bufSize, unsigned int *sizeNeeded)
{
    unsigned int size = (unsigned int)strlen(text) + 1;
    if (addr == NULL || bufSize < size)
    {
        *sizeNeeded = size;
        return SDI_NOT_ENOUGH_CHAR_SPACE;
    }
    memcpy(addr, text, size);
    return SDI_SUCCESS;
}

int SDI_getIPAddress(int iDeviceIndex, char *addr, unsigned int bufSize, unsigned int *sizeCopied)
{
    int err;
    if (iDeviceIndex < 0 || iDeviceIndex >= s_numDevices)
    {
        return SDI_INVALID_INDEX;
    }
    err = CopyOut(s_ipv4, addr, bufSize, sizeCopied);
    if (err == SDI_SUCCESS)
    {
        *sizeCopied = (unsigned int)strlen(s_ipv4) + 1;
    }
    return err;
}

/* Gives the number of addresses and, when they all fit in addrList, the number copied; else none. */
int SDI_getIPv6Addresses(int iDeviceIndex, char *addrList, unsigned int bufSize, unsigned int *numAddresses, unsigned int *numCopied)
{
    unsigned int sizeNeeded;
    int err;
    if (iDeviceIndex < 0 || iDeviceIndex >= s_numDevices)
    {
        return SDI_INVALID_INDEX;
    }
    *numAddresses = s_numIPv6;
    err = CopyOut(s_ipv6, addrList, bufSize, &sizeNeeded);
    *numCopied = (err == SDI_SUCCESS) ? s_numIPv6 : 0;
    return err;
}
