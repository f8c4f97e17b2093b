/* Stand-in for Npcap's wpcap.dll (and kernel32's SetDllDirectory) on Linux under Mono.
 * It hands every call on to Debian's libpcap; only three things differ from Npcap and are bridged:
 * - pcap_next_ex hands back the header in Npcap's layout (32-bit seconds and microseconds, so
 *   caplen sits at offset 8);
 * - pcap_next_ex returns 0 once the timeout given to pcap_open_live has passed without a packet
 *   (libpcap on Linux may wait for the next packet instead);
 * - pcap_findalldevs gives an interface without description its Linux alias
 *   (/sys/class/net/<name>/ifalias), e.g. the bridge made by stubs/plcsim-adapter.
 * pcap_sendpacket, pcap_close and pcap_freealldevs are libpcap's own.
 * Build: gcc -shared -fPIC -o libwpcap.so wpcap.c -lpcap -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <poll.h>
#include <pcap/pcap.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct npcap_pkthdr { int32_t sec, usec; uint32_t caplen, len; };

/* libpcap's own function of this name (ours shadow it inside this library) */
static void *libpcap(const char *name)
{
    static void *lib;
    Dl_info i;
    if (!lib && dladdr((void *)pcap_lib_version, &i)) lib = dlopen(i.dli_fname, RTLD_LAZY | RTLD_NOLOAD);
    return lib ? dlsym(lib, name) : NULL;
}

/* Npcap lets the caller choose where wpcap.dll is found; here there is nothing to choose. */
int SetDllDirectory(const void *path) { (void)path; return 1; }

/* timeout of the last pcap_open_live (the capture is non-blocking then); one adapter is open */
static int timeout_ms;

pcap_t *pcap_open_live(const char *dev, int snaplen, int promisc, int to_ms, char *errbuf)
{
    pcap_t *(*real)(const char *, int, int, int, char *) =
        (pcap_t *(*)(const char *, int, int, int, char *))libpcap("pcap_open_live");
    pcap_t *p = real(dev, snaplen, promisc, to_ms, errbuf);
    if (p && pcap_setnonblock(p, 1, errbuf) == 0) timeout_ms = to_ms;
    return p;
}

int pcap_findalldevs(pcap_if_t **alldevs, char *errbuf)
{
    int (*real)(pcap_if_t **, char *) = (int (*)(pcap_if_t **, char *))libpcap("pcap_findalldevs");
    int r = real(alldevs, errbuf);
    if (r != 0) return r;
    for (pcap_if_t *d = *alldevs; d; d = d->next) {
        if (d->description) continue;
        char path[300], alias[256];
        snprintf(path, sizeof path, "/sys/class/net/%s/ifalias", d->name);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        if (fgets(alias, sizeof alias, f)) {
            alias[strcspn(alias, "\n")] = 0;
            if (alias[0]) d->description = strdup(alias);   /* freed by pcap_freealldevs */
        }
        fclose(f);
    }
    return 0;
}

/* libpcap's prototype, but *header points to the header in Npcap's layout */
int pcap_next_ex(pcap_t *p, struct pcap_pkthdr **header, const u_char **data)
{
    static __thread struct npcap_pkthdr h;
    static int (*real)(pcap_t *, struct pcap_pkthdr **, const u_char **);   /* looked up once */
    if (!real) real = (int (*)(pcap_t *, struct pcap_pkthdr **, const u_char **))libpcap("pcap_next_ex");
    struct pcap_pkthdr *lh;
    int r = real(p, &lh, data);
    if (r == 0 && timeout_ms > 0) {
        struct pollfd fd = { pcap_get_selectable_fd(p), POLLIN, 0 };
        poll(&fd, 1, timeout_ms);
        r = real(p, &lh, data);
    }
    if (r == 1) {
        h.sec = (int32_t)lh->ts.tv_sec;
        h.usec = (int32_t)lh->ts.tv_usec;
        h.caplen = lh->caplen;
        h.len = lh->len;
        *header = (struct pcap_pkthdr *)&h;
    }
    return r;
}
