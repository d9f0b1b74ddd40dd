#!/usr/bin/python3
"""Stand-ins for the MelroVio update server and the game server, which can't be had here.
Usage: servers.py FOLDER [UPDATE_PORT]
Serves FOLDER over HTTP on 127.0.0.1:UPDATE_PORT (8765) with manifest.txt computed from its files at
each request (a line a file: SHA-256, a space, the path), so copying a file into FOLDER publishes it;
and accepts and holds TCP sessions on 127.0.0.1:4333 like the game server."""
import functools
import hashlib
import http.server
import os
import socketserver
import sys
import threading

folder = os.path.abspath(sys.argv[1])


class Updates(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/manifest.txt":
            return super().do_GET()
        lines = []
        for parent, _, names in os.walk(folder):
            for name in sorted(names):
                path = os.path.join(parent, name)
                with open(path, "rb") as f:
                    digest = hashlib.sha256(f.read()).hexdigest()
                lines.append(digest + " " + os.path.relpath(path, folder).replace(os.sep, "/") + "\n")
        body = "".join(lines).encode()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        while self.request.recv(4096):
            pass


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
game = socketserver.ThreadingTCPServer(("127.0.0.1", 4333), Session)
threading.Thread(target=game.serve_forever, daemon=True).start()
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Updates, directory=folder)).serve_forever()
