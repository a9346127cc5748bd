/* Stand-in for the network discovery library hpzjcd01: the search by MAC address looks the MAC up
 * in the neighbour table named by SDI_NEIGHBOR_TABLE (default /proc/net/arp; that file's format,
 * IPv6 lines allowed). Every address with that hardware address belongs to the one device found. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The codes of DiscoverDevice.SDIERR that this library returns. */
enum
{
  SDI_SUCCESS = 0,
  SDI_SYNTAX_ERROR = 2,
  SDI_GENERAL_ERROR = 3,
  SDI_INVALID_INDEX = 5,
  SDI_NOT_ENOUGH_CHAR_SPACE = 17,
  SDI_INVALID_IP = 31,
  SDI_NO_V6_ADDRESSES = 33
};

static char ipv4[64];
static char ipv6[4096];
static unsigned int ipv6Count;

/* The hex digits of a MAC address in lower case, without ':' or '-'. */
static void normalise(const char *mac, char *out, size_t size)
{
  size_t n = 0;
  for (; *mac && n + 1 < size; mac++)
  {
    if (*mac != ':' && *mac != '-')
    {
      out[n++] = (char)tolower((unsigned char)*mac);
    }
  }
  out[n] = '\0';
}

/* Copies text into the caller's buffer when it fits; size always receives the size it needs. */
static int give(const char *text, char *buffer, unsigned int bufSize, unsigned int *size)
{
  *size = (unsigned int)strlen(text) + 1;
  if (buffer == NULL)
  {
    return SDI_SUCCESS;
  }
  if (bufSize < *size)
  {
    return SDI_NOT_ENOUGH_CHAR_SPACE;
  }
  memcpy(buffer, text, *size);
  return SDI_SUCCESS;
}

int SDI_discoverMAC(const char *addr, const char *modelFilter, void *callback, void *privateData)
{
  char wanted[64], found[64], line[512], ip[64], hw[64];
  const char *path = getenv("SDI_NEIGHBOR_TABLE");
  FILE *table;
  ipv4[0] = ipv6[0] = '\0';
  ipv6Count = 0;
  if (addr == NULL)
  {
    return SDI_SYNTAX_ERROR;
  }
  normalise(addr, wanted, sizeof wanted);
  if (strlen(wanted) != 12)
  {
    return SDI_SYNTAX_ERROR;
  }
  table = fopen(path != NULL ? path : "/proc/net/arp", "r");
  if (table == NULL)
  {
    return SDI_GENERAL_ERROR;
  }
  while (fgets(line, sizeof line, table) != NULL)
  {
    if (sscanf(line, "%63s %*s %*s %63s", ip, hw) != 2)
    {
      continue;
    }
    normalise(hw, found, sizeof found);
    if (strcmp(found, wanted) != 0)
    {
      continue;
    }
    if (strchr(ip, ':') == NULL)
    {
      if (ipv4[0] == '\0')
      {
        strcpy(ipv4, ip);
      }
    }
    else if (strlen(ipv6) + strlen(ip) + 2 < sizeof ipv6)
    {
      if (ipv6Count++ > 0)
      {
        strcat(ipv6, " ");
      }
      strcat(ipv6, ip);
    }
  }
  fclose(table);
  return SDI_SUCCESS;
}

int SDI_getNumDiscoveredDevices(int *numDevices)
{
  *numDevices = (ipv4[0] != '\0' || ipv6Count > 0) ? 1 : 0;
  return SDI_SUCCESS;
}

/* The device's first IPv4 address. */
int SDI_getIPAddress(int deviceIndex, char *addr, unsigned int bufSize, unsigned int *sizeCopied)
{
  *sizeCopied = 0;
  if (deviceIndex != 0 || (ipv4[0] == '\0' && ipv6Count == 0))
  {
    return SDI_INVALID_INDEX;
  }
  if (ipv4[0] == '\0')
  {
    return SDI_INVALID_IP;
  }
  return give(ipv4, addr, bufSize, sizeCopied);
}

/* The device's IPv6 addresses, joined by spaces. */
int SDI_getIPv6Addresses(int deviceIndex, char *addrList, unsigned int bufSize, unsigned int *numAddresses, unsigned int *numCopied)
{
  *numAddresses = 0;
  *numCopied = 0;
  if (deviceIndex != 0 || (ipv4[0] == '\0' && ipv6Count == 0))
  {
    return SDI_INVALID_INDEX;
  }
  if (ipv6Count == 0)
  {
    return SDI_NO_V6_ADDRESSES;
  }
  *numAddresses = ipv6Count;
  return give(ipv6, addrList, bufSize, numCopied);
}
