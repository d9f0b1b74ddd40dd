/* Stand-in for the native Windows client MelroVioClient.exe, which can't run here. start.sh builds it
 * as MelroVioClient and registers it with binfmt_misc for files that begin with "MZ", so the process
 * that the launcher starts carries the client's name. It opens a session to the game server's
 * stand-in on 127.0.0.1:4333 at start and a new one every few seconds, and ends on SIGTERM, which is
 * what Process.CloseMainWindow sends under Mono. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <unistd.h>

int main(void)
{
    struct sockaddr_in server = { .sin_family = AF_INET, .sin_port = htons(4333) };
    inet_pton(AF_INET, "127.0.0.1", &server.sin_addr);
    int session = -1;
    for (;;) {
        int fresh = socket(AF_INET, SOCK_STREAM, 0);
        if (connect(fresh, (struct sockaddr *)&server, sizeof server) == 0) {
            if (session >= 0) close(session);
            session = fresh;
        } else {
            close(fresh);
        }
        sleep(8);
    }
}
