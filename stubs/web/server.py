#!/usr/bin/env python3
"""Stand-in for the public web services that Tanuki's built-in sources read.

This is not the real MangaDex, archive.org, Project Gutenberg, Open Library or
LibriVox. It is a small local server, Python 3 standard library only, bound to
127.0.0.1, that answers the requests the sources make by computing from its own
small catalogue (stubs/web/data/*.json) and makes the files it serves (covers,
page images, archives, books, audio) with its own code.

The app reaches it when TANUKI_WEB_STANDIN=http://127.0.0.1:PORT is set: a
request for https://HOST/PATH?QUERY is sent to http://127.0.0.1:PORT/HOST/PATH?QUERY.

Start:  python3 stubs/web/server.py [PORT]      (default 8765)

Each module beside this file serves some hosts: it has HOSTS (a set of host
names) and handle(host, path, query, base) returning (status, content_type,
body bytes). `query` is a dict of lists (urllib.parse.parse_qs); `base` is
"http://127.0.0.1:PORT", for URLs that must come back through the stand-in's
own host naming (they are written as https://HOST/... like the real service).
"""
import importlib
import json
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, HERE)

MODULES = []
for name in ("mangadex", "archive", "books"):
    try:
        MODULES.append(importlib.import_module(name))
    except ModuleNotFoundError as e:
        if e.name != name:
            raise


def route(host, path, query, base):
    for m in MODULES:
        if host in m.HOSTS:
            return m.handle(host, path, query, base)
    return 404, "application/json", json.dumps({"error": "unknown host " + host}).encode()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def _serve(self, head):
        parts = urllib.parse.urlsplit(self.path)
        segs = parts.path.lstrip("/").split("/", 1)
        host = segs[0]
        path = "/" + (segs[1] if len(segs) > 1 else "")
        query = urllib.parse.parse_qs(parts.query, keep_blank_values=True)
        base = "http://%s" % self.headers.get("Host", "127.0.0.1")
        try:
            status, ctype, body = route(host, urllib.parse.unquote(path), query, base)
        except Exception as e:  # a fault of the stand-in shows as a 500, not a dropped connection
            status, ctype, body = 500, "text/plain", repr(e).encode()
        rng = self.headers.get("Range")
        if status == 200 and rng and rng.startswith("bytes="):
            start, _, end = rng[6:].partition("-")
            start = int(start or 0)
            end = int(end) if end else len(body) - 1
            total = len(body)
            body = body[start:end + 1]
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, start + len(body) - 1, total))
        else:
            self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Accept-Ranges", "bytes")
        self.end_headers()
        if not head:
            self.wfile.write(body)

    def do_GET(self):
        self._serve(False)

    def do_HEAD(self):
        self._serve(True)

    def log_message(self, fmt, *args):
        if os.environ.get("STANDIN_LOG"):
            super().log_message(fmt, *args)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    main()
