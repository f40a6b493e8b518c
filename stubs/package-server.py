#!/usr/bin/env python3
"""Stand-in for BelnoVo's download server, which can't be had here.

Builds BelnoVo.zip holding a placeholder BelnoVo.exe and serves it at /download/BelnoVo.zip
on 127.0.0.1. Usage: python3 stubs/package-server.py PORT
"""
import io
import sys
import zipfile
from http.server import BaseHTTPRequestHandler, HTTPServer

buffer = io.BytesIO()
with zipfile.ZipFile(buffer, "w") as archive:
    archive.writestr("BelnoVo.exe", "Placeholder for BelnoVo.exe, served by stubs/package-server.py.\n")
PACKAGE = buffer.getvalue()


class PackageHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/download/BelnoVo.zip":
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(len(PACKAGE)))
        self.end_headers()
        self.wfile.write(PACKAGE)


HTTPServer(("127.0.0.1", int(sys.argv[1])), PackageHandler).serve_forever()
