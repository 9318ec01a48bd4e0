/*
 * Stands in for iphlpapi.dll (libiphlpapi.so): SendARP, which asks for the hardware address of an
 * IPv4 address on the local network. As Windows does, it answers from the neighbour (ARP) table and,
 * when the address is not there, has the system resolve it with ARP requests only (no ping, no other
 * packet): a netlink neighbour request with NTF_USE on the adapter whose subnet holds the address,
 * then the kernel's table (/proc/net/arp) is watched until the address resolves or the kernel gives up
 * (its 3 solicitations a second apart). The answer lands in the table, where arp -a shows it.
 */
#include "sm_state.h"
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <linux/neighbour.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <net/if.h>
#include <netpacket/packet.h>
#include <sys/socket.h>
#include <time.h>

#define ERROR_GEN_FAILURE 31
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_NOT_FOUND 1168

/* a complete entry of /proc/net/arp for ip: copies the address into mac, 1; else 0 */
static int arp_table(uint32_t ip, uint8_t mac[6])
{
    char line[512], addr[64], hw[64], want[INET_ADDRSTRLEN];
    unsigned type, flags, m[6];
    int found = 0, k;
    FILE *f = fopen("/proc/net/arp", "r");
    if (!f) return 0;
    inet_ntop(AF_INET, &ip, want, sizeof want);
    while (!found && fgets(line, sizeof line, f))
        if (sscanf(line, "%63s 0x%x 0x%x %63s", addr, &type, &flags, hw) == 4 && !strcmp(addr, want)
            && (flags & 0x2) && sscanf(hw, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 6) {
            for (k = 0; k < 6; k++) mac[k] = (uint8_t)m[k];
            found = 1;
        }
    fclose(f);
    return found;
}

/* the adapter whose IPv4 subnet holds ip: its index and own address; 0 when none */
static int adapter_for(uint32_t ip, uint32_t src, int *index, uint32_t *own, uint8_t ownmac[6], int *src_ok)
{
    struct ifaddrs *all, *a, *b;
    int found = 0;
    *src_ok = src == 0;
    if (getifaddrs(&all) != 0) return 0;
    for (a = all; a; a = a->ifa_next) {
        uint32_t addr, mask;
        if (!a->ifa_addr || a->ifa_addr->sa_family != AF_INET || !a->ifa_netmask || (a->ifa_flags & IFF_LOOPBACK)
            || !(a->ifa_flags & IFF_UP)) continue;
        addr = ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr;
        mask = ((struct sockaddr_in *)a->ifa_netmask)->sin_addr.s_addr;
        if (addr == src) *src_ok = 1;
        if (found || (addr & mask) != (ip & mask)) continue;
        *index = (int)if_nametoindex(a->ifa_name);
        *own = addr;
        memset(ownmac, 0, 6);
        for (b = all; b; b = b->ifa_next)
            if (b->ifa_addr && b->ifa_addr->sa_family == AF_PACKET && !strcmp(b->ifa_name, a->ifa_name))
                memcpy(ownmac, ((struct sockaddr_ll *)b->ifa_addr)->sll_addr, 6);
        found = *index > 0;
    }
    freeifaddrs(all);
    return found;
}

/* asks the kernel to resolve ip on the adapter (RTM_NEWNEIGH with NTF_USE); 0 or -1 */
static int resolve(uint32_t ip, int index)
{
    struct {
        struct nlmsghdr h;
        struct ndmsg nd;
        struct rtattr a;
        uint32_t dst;
    } req;
    struct sockaddr_nl sa = { .nl_family = AF_NETLINK };
    char ack[1024];
    ssize_t n;
    int fd = socket(AF_NETLINK, SOCK_RAW | SOCK_CLOEXEC, NETLINK_ROUTE), rc = -1;
    struct timeval tv = { 1, 0 };
    if (fd < 0) return -1;
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    memset(&req, 0, sizeof req);
    req.h.nlmsg_len = sizeof req;
    req.h.nlmsg_type = RTM_NEWNEIGH;
    req.h.nlmsg_flags = NLM_F_REQUEST | NLM_F_CREATE | NLM_F_ACK;
    req.nd.ndm_family = AF_INET;
    req.nd.ndm_ifindex = index;
    req.nd.ndm_flags = NTF_USE;
    req.a.rta_type = NDA_DST;
    req.a.rta_len = RTA_LENGTH(sizeof(uint32_t));
    req.dst = ip;
    if (sendto(fd, &req, sizeof req, 0, (struct sockaddr *)&sa, sizeof sa) == (ssize_t)sizeof req
        && (n = recv(fd, ack, sizeof ack, 0)) >= (ssize_t)(sizeof(struct nlmsghdr) + sizeof(int))) {
        struct nlmsghdr *h = (struct nlmsghdr *)ack;
        if (h->nlmsg_type == NLMSG_ERROR && ((struct nlmsgerr *)NLMSG_DATA(h))->error == 0) rc = 0;
    }
    close(fd);
    return rc;
}

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

uint32_t SendARP(uint32_t dest, uint32_t src, void *macaddr, uint32_t *len)
{
    char d[INET_ADDRSTRLEN], s[INET_ADDRSTRLEN];
    uint8_t mac[6], ownmac[6];
    uint32_t own = 0;
    int index = 0, src_ok, found = 0;
    long until;
    inet_ntop(AF_INET, &dest, d, sizeof d);
    inet_ntop(AF_INET, &src, s, sizeof s);
    sm_log("SendARP %s %s", d, s);
    if (!macaddr || !len || dest == 0 || dest == 0xFFFFFFFFu) return ERROR_INVALID_PARAMETER;
    if (*len < 6) { *len = 6; return ERROR_BUFFER_OVERFLOW; }
    if (!adapter_for(dest, src, &index, &own, ownmac, &src_ok)) {
        if (!src_ok) return ERROR_NOT_FOUND;
        return ERROR_BAD_NET_NAME;           /* not on a local subnet: no ARP reply can come */
    }
    if (!src_ok) return ERROR_NOT_FOUND;
    if (dest == own) { memcpy(mac, ownmac, 6); found = 1; }
    else if (!(found = arp_table(dest, mac))) {
        if (resolve(dest, index) != 0) return ERROR_GEN_FAILURE;
        for (until = now_ms() + 3200; !found && now_ms() < until; ) {
            struct timespec nap = { 0, 50 * 1000000L };
            nanosleep(&nap, NULL);
            found = arp_table(dest, mac);
        }
    }
    if (!found) return ERROR_BAD_NET_NAME;
    memcpy(macaddr, mac, 6);
    *len = 6;
    return 0;
}
