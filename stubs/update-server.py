#!/usr/bin/env python3
"""Stand-in for the maker's update service, which can't be had here. It answers Image Tool's update
check on 127.0.0.1 from the version it is started with:
    python3 stubs/update-server.py VERSION [PORT]
then start Image Tool with PDFTOOL_UPDATE_URL=http://127.0.0.1:PORT/latest. Every GET gets
{"version": VERSION, "page": "https://downloads.example/image-tool/VERSION"}."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

version = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = json.dumps({"version": version, "page": f"https://downloads.example/image-tool/{version}"}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(("127.0.0.1", port), Handler)
print(f"update stand-in: version {version} on http://127.0.0.1:{server.server_port}/latest", flush=True)
server.serve_forever()
