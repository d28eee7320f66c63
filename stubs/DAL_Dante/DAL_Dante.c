/*
 * Stand-in for the maker's native Dante access library (DAL_Dante.dll), which cannot be had here.
 * Exports and structure layouts follow src/DALDanteAPI.cs. Built by the test project with gcc into
 * its output as DAL_Dante.dll.so, the name .NET looks for on Linux. A failing call returns false
 * and leaves the library's code in errno, which .NET reads as the last Win32 error.
 *
 * Adapters are this machine's own (getifaddrs): name, IPv4 and IPv6 address, MAC, up. The current
 * adapter is the one last chosen by MAC with SetNetworkInterface, kept across DeInit and Init;
 * choosing another calls back DCM_INTERFACE_CHANGED.
 *
 * Units are the discovery records in the text file named by the environment variable
 * DAL_DANTE_DEVICES, one record a line ('#' starts a comment line), fields separated by '|':
 *
 *   source|name|manufacturer|model|model id|Dante model|product fw|Dante fw|Dante sw|IP address|MAC|complete|Tx names|Tx labels|Rx names|TXT
 *
 *   source      0 for a Dante record, 1 for an mDNS record
 *   model id    16 hex digits (8 bytes), may be empty
 *   MAC         six hex bytes separated by ':'
 *   complete    1 or 0
 *   Tx names, Tx labels, Rx names: lists separated by ','; an empty label is passed as ""
 *   TXT         key=value strings separated by ';', passed to the program one a line
 *
 * After AddDnsSdBrowse a thread reads the file every 200 ms and calls back DCM_NETWORK_CHANGED
 * with the number of records when records come or go (or on the first read that finds any), and
 * DCM_CHANNELS_CHANGED with the index of a record whose line changed.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <netpacket/packet.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_DEVICES 32
#define MAX_CHANNELS 64
#define MAX_NETWORKS 32
#define MAX_LINE 4096
#define FIELDS 16

#define DCM_NETWORK_CHANGED 1
#define DCM_CHANNELS_CHANGED 2
#define DCM_INTERFACE_CHANGED 3
#define E_INVALID_INDEX 1413
#define ERROR_NO_NETWORK 1222
#define NETWORK_INTERFACE_CURRENT 0xFFFFFFFFu

typedef struct {
    uint32_t DiscoverySource;
    char Name[33];
    uint8_t MfgId[8];
    char MfgName[33];
    uint8_t ModelId[8];
    char ModelName[33];
    uint8_t DanteModelId[8];
    char DanteModelName[33];
    char ProdFwVersion[16];
    char ProdSwVersion[16];
    char DanteFwVersion[16];
    char DanteSwVersion[16];
    uint32_t NumRxChannels;
    uint32_t NumTxChannels;
    char *RxChannelName[MAX_CHANNELS];
    char *TxChannelName[MAX_CHANNELS];
    char *TxChannelLabel[MAX_CHANNELS];
    char Service[64];
    char TxtStrings[512];
    char IpAddress[22];
    uint8_t MACAddress[6];
    uint8_t IsComplete;
} DeviceInfo;

typedef struct {
    uint8_t adapterName[256];
    uint16_t description[128];
    uint16_t friendlyName[256];
    uint32_t physicalAddressLength;
    uint8_t physicalAddress[8];
    int32_t hasIp4Address;
    uint8_t ip4Address[4];
    int32_t hasIp6Address;
    uint8_t ip6Address[16];
    uint64_t interfaceType;
    int32_t isUp;
} NetworkInfo;

typedef uint32_t (*DanteCallBack)(void *Context, uint32_t Message, uint32_t Param);

static pthread_mutex_t Lock = PTHREAD_MUTEX_INITIALIZER;
static int ContextToken;
static DanteCallBack Callback;
static pthread_t Browser;
static volatile int Browsing;
static int Count;
static char Lines[MAX_DEVICES][MAX_LINE];
static DeviceInfo Devices[MAX_DEVICES];
static uint8_t CurrentMac[6];
static int HasCurrent;

static void Copy(char *Target, const char *Source, size_t Size)
{
    strncpy(Target, Source, Size - 1);
    Target[Size - 1] = 0;
}

/* Channel names stay allocated: the program reads them after GetDeviceInfo has returned. */
static uint32_t SplitList(char *Text, char **Out)
{
    uint32_t n = 0;
    if (!*Text)
        return 0;
    while (Text && n < MAX_CHANNELS)
        Out[n++] = strdup(strsep(&Text, ","));
    return n;
}

static void ReadHex(uint8_t *Out, const char *Text, int Size, const char *Separators)
{
    for (int i = 0; i < Size && *Text; i++) {
        char Byte[3] = { Text[0], Text[1] ? Text[1] : 0, 0 };
        Out[i] = (uint8_t)strtoul(Byte, NULL, 16);
        Text += Text[1] ? 2 : 1;
        while (*Text && strchr(Separators, *Text))
            Text++;
    }
}

static void ParseRecord(const char *Line, DeviceInfo *Info)
{
    char Buffer[MAX_LINE];
    char *Rest = Buffer, *Field[FIELDS];
    int n = 0;
    Copy(Buffer, Line, sizeof Buffer);
    while (n < FIELDS && Rest)
        Field[n++] = strsep(&Rest, "|");
    while (n < FIELDS)
        Field[n++] = "";

    memset(Info, 0, sizeof *Info);
    Info->DiscoverySource = (uint32_t)atoi(Field[0]);
    Copy(Info->Name, Field[1], sizeof Info->Name);
    Copy(Info->MfgName, Field[2], sizeof Info->MfgName);
    Copy(Info->ModelName, Field[3], sizeof Info->ModelName);
    ReadHex(Info->ModelId, Field[4], 8, "");
    Copy(Info->DanteModelName, Field[5], sizeof Info->DanteModelName);
    Copy(Info->ProdFwVersion, Field[6], sizeof Info->ProdFwVersion);
    Copy(Info->DanteFwVersion, Field[7], sizeof Info->DanteFwVersion);
    Copy(Info->DanteSwVersion, Field[8], sizeof Info->DanteSwVersion);
    Copy(Info->IpAddress, Field[9], sizeof Info->IpAddress);
    ReadHex(Info->MACAddress, Field[10], 6, ":-");
    Info->IsComplete = atoi(Field[11]) != 0;
    Info->NumTxChannels = SplitList(Field[12], Info->TxChannelName);
    for (uint32_t i = SplitList(Field[13], Info->TxChannelLabel); i < Info->NumTxChannels; i++)
        Info->TxChannelLabel[i] = "";
    Info->NumRxChannels = SplitList(Field[14], Info->RxChannelName);
    Copy(Info->TxtStrings, Field[15], sizeof Info->TxtStrings);
    for (char *c = Info->TxtStrings; *c; c++)
        if (*c == ';')
            *c = '\n';
}

/* The key of a record: its source and name. */
static int SameUnit(const char *a, const char *b)
{
    const char *EndA = strchr(a, '|'), *EndB = strchr(b, '|');
    EndA = EndA ? strchr(EndA + 1, '|') : NULL;
    EndB = EndB ? strchr(EndB + 1, '|') : NULL;
    if (!EndA || !EndB)
        return strcmp(a, b) == 0;
    return EndA - a == EndB - b && strncmp(a, b, EndA - a) == 0;
}

static void Notify(uint32_t Message, uint32_t Param)
{
    DanteCallBack Target = Callback;
    if (Target)
        Target(&ContextToken, Message, Param);
}

static void ReadRecords(int First)
{
    static char Read[MAX_DEVICES][MAX_LINE];
    int n = 0, Changed[MAX_DEVICES], NumChanged = 0, NetworkChanged;
    const char *Path = getenv("DAL_DANTE_DEVICES");
    FILE *File = Path ? fopen(Path, "r") : NULL;
    if (File) {
        char Line[MAX_LINE];
        while (n < MAX_DEVICES && fgets(Line, sizeof Line, File)) {
            Line[strcspn(Line, "\r\n")] = 0;
            if (Line[0] && Line[0] != '#')
                Copy(Read[n++], Line, MAX_LINE);
        }
        fclose(File);
    }

    pthread_mutex_lock(&Lock);
    NetworkChanged = n != Count || (First && n > 0);
    for (int i = 0; i < n && !NetworkChanged; i++) {
        if (!SameUnit(Read[i], Lines[i]))
            NetworkChanged = 1;
        else if (strcmp(Read[i], Lines[i]) != 0)
            Changed[NumChanged++] = i;
    }
    if (NetworkChanged) {
        NumChanged = n;
        for (int i = 0; i < n; i++)
            Changed[i] = i;
    }
    for (int i = 0; i < NumChanged; i++) {
        Copy(Lines[Changed[i]], Read[Changed[i]], MAX_LINE);
        ParseRecord(Lines[Changed[i]], &Devices[Changed[i]]);
    }
    Count = n;
    pthread_mutex_unlock(&Lock);

    if (NetworkChanged)
        Notify(DCM_NETWORK_CHANGED, (uint32_t)n);
    else
        for (int i = 0; i < NumChanged; i++)
            Notify(DCM_CHANNELS_CHANGED, (uint32_t)Changed[i]);
}

static void *Browse(void *Unused)
{
    (void)Unused;
    for (int First = 1; Browsing; First = 0) {
        ReadRecords(First);
        usleep(200000);
    }
    return NULL;
}

/* This machine's adapters, in the order getifaddrs first names them. */
static int ListNetworks(NetworkInfo *Networks)
{
    struct ifaddrs *List, *a;
    int n = 0;
    if (getifaddrs(&List) != 0)
        return -1;
    memset(Networks, 0, sizeof(NetworkInfo) * MAX_NETWORKS);
    for (a = List; a; a = a->ifa_next) {
        int i;
        for (i = 0; i < n && strcmp((char *)Networks[i].adapterName, a->ifa_name) != 0; i++)
            ;
        if (i == n) {
            if (n == MAX_NETWORKS)
                continue;
            n++;
            Copy((char *)Networks[i].adapterName, a->ifa_name, sizeof Networks[i].adapterName);
            for (int c = 0; a->ifa_name[c] && c < 127; c++)
                Networks[i].description[c] = Networks[i].friendlyName[c] = (uint16_t)a->ifa_name[c];
            Networks[i].isUp = (a->ifa_flags & IFF_UP) != 0;
            Networks[i].interfaceType = (a->ifa_flags & IFF_LOOPBACK) ? 24 : 6;
        }
        if (!a->ifa_addr)
            continue;
        if (a->ifa_addr->sa_family == AF_INET && !Networks[i].hasIp4Address) {
            Networks[i].hasIp4Address = 1;
            memcpy(Networks[i].ip4Address, &((struct sockaddr_in *)a->ifa_addr)->sin_addr, 4);
        } else if (a->ifa_addr->sa_family == AF_INET6 && !Networks[i].hasIp6Address) {
            Networks[i].hasIp6Address = 1;
            memcpy(Networks[i].ip6Address, &((struct sockaddr_in6 *)a->ifa_addr)->sin6_addr, 16);
        } else if (a->ifa_addr->sa_family == AF_PACKET) {
            struct sockaddr_ll *Link = (struct sockaddr_ll *)a->ifa_addr;
            Networks[i].physicalAddressLength = Link->sll_halen < 8 ? Link->sll_halen : 8;
            memcpy(Networks[i].physicalAddress, Link->sll_addr, Networks[i].physicalAddressLength);
        }
    }
    freeifaddrs(List);
    return n;
}

static int FindNetwork(NetworkInfo *Networks, int n, const uint8_t *Mac)
{
    for (int i = 0; i < n; i++)
        if (Networks[i].physicalAddressLength == 6 && memcmp(Networks[i].physicalAddress, Mac, 6) == 0)
            return i;
    return -1;
}

static int Fail(int Code)
{
    errno = Code;
    return 0;
}

int Init(void **ReturnedContext, const char *ClientName, const char *DomainServer, const char *DomainUsername, const char *DomainPassword)
{
    (void)ClientName; (void)DomainServer; (void)DomainUsername; (void)DomainPassword;
    *ReturnedContext = &ContextToken;
    return 1;
}

int DeInit(void *Context)
{
    (void)Context;
    Callback = NULL;
    if (Browsing) {
        Browsing = 0;
        pthread_join(Browser, NULL);
    }
    pthread_mutex_lock(&Lock);
    Count = 0;
    pthread_mutex_unlock(&Lock);
    return 1;
}

int RegisterMessageCallback(void *Context, DanteCallBack Target)
{
    (void)Context;
    Callback = Target;
    return 1;
}

int AddDnsSdBrowse(void *Context, const char *Service, const char *Domain)
{
    (void)Context; (void)Service; (void)Domain;
    if (!Browsing) {
        Browsing = 1;
        if (pthread_create(&Browser, NULL, Browse, NULL) != 0) {
            Browsing = 0;
            return Fail(ERROR_NO_NETWORK);
        }
    }
    return 1;
}

int GetNumDevices(void *Context, uint32_t *NumDevices)
{
    (void)Context;
    pthread_mutex_lock(&Lock);
    *NumDevices = (uint32_t)Count;
    pthread_mutex_unlock(&Lock);
    return 1;
}

int GetDeviceInfo(void *Context, DeviceInfo *Info, uint32_t Index)
{
    int Found;
    (void)Context;
    pthread_mutex_lock(&Lock);
    Found = Index < (uint32_t)Count;
    if (Found)
        *Info = Devices[Index];
    pthread_mutex_unlock(&Lock);
    return Found ? 1 : Fail(E_INVALID_INDEX);
}

int GetNumNetworks(void *Context, uint32_t *NumNetworks)
{
    NetworkInfo Networks[MAX_NETWORKS];
    int n = ListNetworks(Networks);
    (void)Context;
    if (n < 0)
        return Fail(ERROR_NO_NETWORK);
    *NumNetworks = (uint32_t)n;
    return 1;
}

int GetNetworkInfo(void *Context, NetworkInfo *Network, uint32_t Index)
{
    NetworkInfo Networks[MAX_NETWORKS];
    int n = ListNetworks(Networks);
    (void)Context;
    if (Index == NETWORK_INTERFACE_CURRENT) {
        int i = HasCurrent ? FindNetwork(Networks, n, CurrentMac) : -1;
        if (i < 0)
            return Fail(ERROR_NO_NETWORK);
        Index = (uint32_t)i;
    }
    if (n < 0 || Index >= (uint32_t)n)
        return Fail(E_INVALID_INDEX);
    *Network = Networks[Index];
    return 1;
}

int SetNetworkInterface(void *Context, const uint8_t *PrimaryMac, const uint8_t *RedundantMac)
{
    NetworkInfo Networks[MAX_NETWORKS];
    int n = ListNetworks(Networks), Changed;
    (void)Context; (void)RedundantMac;
    if (!PrimaryMac || FindNetwork(Networks, n, PrimaryMac) < 0)
        return Fail(ERROR_NO_NETWORK);
    Changed = !HasCurrent || memcmp(CurrentMac, PrimaryMac, 6) != 0;
    memcpy(CurrentMac, PrimaryMac, 6);
    HasCurrent = 1;
    if (Changed)
        Notify(DCM_INTERFACE_CHANGED, 0);
    return 1;
}
