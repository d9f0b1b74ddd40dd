/* Stand-in for Windows' iphlpapi.dll, built into libiphlpapi.so for Mono. It implements only
 * GetExtendedTcpTable for AF_INET and TCP_TABLE_OWNER_PID_ALL, read from /proc/net/tcp and the socket
 * inodes under /proc/<pid>/fd, in Windows' table layout and state numbers. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>

typedef struct { unsigned state, localAddr, localPort, remoteAddr, remotePort, pid; } Row;

/* Linux's TCP states (1 established … 11 closing) as Windows numbers them. */
static const unsigned windowsState[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

/* One pass over every process's descriptors gives each row whose socket inode it holds its pid. */
static void owners(Row *rows, const unsigned long *inodes, unsigned count)
{
    char path[600], link[64];
    unsigned long inode;
    DIR *proc = opendir("/proc");
    struct dirent *p, *f;
    while (proc && (p = readdir(proc))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        while (fds && (f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n <= 0) continue;
            link[n] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1) continue;
            for (unsigned i = 0; i < count; i++)
                if (inodes[i] == inode) rows[i].pid = (unsigned)atoi(p->d_name);
        }
        if (fds) closedir(fds);
    }
    if (proc) closedir(proc);
}

unsigned GetExtendedTcpTable(void *table, unsigned *size, int order, unsigned family, int tableClass, unsigned reserved)
{
    (void)order; (void)reserved;
    if (!size || family != AF_INET || tableClass != 5) return 87; /* ERROR_INVALID_PARAMETER */
    FILE *tcp = fopen("/proc/net/tcp", "r");
    if (!tcp) return 1; /* ERROR_INVALID_FUNCTION */
    char line[512];
    Row *rows = NULL;
    unsigned long *inodes = NULL;
    unsigned count = 0, state, localAddr, localPort, remoteAddr, remotePort;
    unsigned long inode;
    fgets(line, sizeof line, tcp);
    while (fgets(line, sizeof line, tcp)) {
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu", &localAddr, &localPort,
                   &remoteAddr, &remotePort, &state, &inode) != 6 || state > 11) continue;
        rows = realloc(rows, (count + 1) * sizeof(Row));
        inodes = realloc(inodes, (count + 1) * sizeof(unsigned long));
        inodes[count] = inode;
        rows[count++] = (Row){ windowsState[state], localAddr, htons(localPort), remoteAddr, htons(remotePort), 0 };
    }
    fclose(tcp);
    owners(rows, inodes, count);
    free(inodes);
    unsigned needed = 4 + count * sizeof(Row);
    if (!table || *size < needed) { *size = needed; free(rows); return 122; } /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(table, &count, 4);
    if (count) memcpy((char *)table + 4, rows, count * sizeof(Row));
    *size = needed;
    free(rows);
    return 0;
}
