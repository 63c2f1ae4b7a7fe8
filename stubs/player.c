/* Stand-in for the kiosk player, CortexPlayer: runs until it is killed and answers every HTTP
   request on 127.0.0.1:8000 with update.json from its own folder, read anew each time
   (404 when there is none). Built as Cortex/Player/CortexPlayer.exe. */
#include <arpa/inet.h>
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(void)
{
	char path[4096] = { 0 }, body[65536], head[128], request[4096];
	if (readlink("/proc/self/exe", path, sizeof(path) - 32) < 0) return 1;
	strcat(dirname(path), "/update.json");

	int server = socket(AF_INET, SOCK_STREAM, 0), on = 1;
	setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &on, sizeof(on));
	struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(8000) };
	address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	if (bind(server, (struct sockaddr *)&address, sizeof(address)) || listen(server, 8)) {
		perror("CortexPlayer");
		return 1;
	}
	for (;;) {
		int client = accept(server, NULL, NULL);
		if (client < 0) continue;
		if (read(client, request, sizeof(request)) < 0) request[0] = 0;
		FILE *f = fopen(path, "rb");
		size_t length = f ? fread(body, 1, sizeof(body), f) : 0;
		if (f) fclose(f);
		int n = snprintf(head, sizeof(head), "HTTP/1.0 %s\r\nContent-Type: application/json\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n",
			f ? "200 OK" : "404 Not Found", length);
		if (write(client, head, n) == n) (void)!write(client, body, length);
		close(client);
	}
}
