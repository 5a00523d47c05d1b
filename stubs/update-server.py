#!/usr/bin/env python3
"""Stand-in for the Everglen download server (https://downloads.example/telecharger/).

Usage: update-server.py DIST_FOLDER [PORT=8780]. Binds 127.0.0.1 only. At start it zips
DIST_FOLDER as the single top entry of Everglen-Launcher.zip, writes launcher-update.json with
the version of DIST_FOLDER/data/update-channel.json, and serves both."""
import io, json, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

dist = os.path.abspath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8780
with open(os.path.join(dist, "data", "update-channel.json"), encoding="utf-8") as f:
    version = json.load(f)["version"]
buf = io.BytesIO()
with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
    top = os.path.basename(dist)
    for folder, _, names in os.walk(dist):
        for name in names:
            path = os.path.join(folder, name)
            z.write(path, os.path.join(top, os.path.relpath(path, dist)))
files = {
    "/Everglen-Launcher.zip": (buf.getvalue(), "application/zip"),
    "/launcher-update.json": (json.dumps({"version": version, "zip": "Everglen-Launcher.zip"}).encode(), "application/json"),
}

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body, kind = files.get(self.path, (None, None))
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass

ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
