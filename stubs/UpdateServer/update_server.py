#!/usr/bin/env python3
# Stand-in for the update server that UpdateForm downloads the update archive from (its URL is the
# hidden string 692). Serves, on 127.0.0.1 only, a zip holding the given installer for any GET,
# and prints "ready" once it listens, then one line for each request.
# Start: python3 stubs/UpdateServer/update_server.py PORT INSTALLER.exe
import io, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, HTTPServer

port, installer = int(sys.argv[1]), sys.argv[2]
buf = io.BytesIO()
with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
    z.write(installer, os.path.basename(installer))
archive = buf.getvalue()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(len(archive)))
        self.end_headers()
        self.wfile.write(archive)

    def log_message(self, fmt, *args):
        print("served " + self.path + " (" + str(len(archive)) + " bytes)", flush=True)


server = HTTPServer(("127.0.0.1", port), Handler)
print("ready", flush=True)
server.serve_forever()
