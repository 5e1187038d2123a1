#!/usr/bin/env python3
"""Stand-in for the licence server Tanuki Plus talks to (EntitlementService).

Not the real service: a small local server, Python 3 standard library only,
bound to 127.0.0.1. It answers the three calls the app makes under its ApiBase,
POST /v1/customer-portal/license-keys/{activate,validate,deactivate}, by
refusing: it holds no licence keys, so every well-formed request (a JSON body
with key and organization_id) is answered 404 Not Found, and a malformed one
422. Nothing is ever granted.

The app reaches it through plus.config.json in its data folder:
  {"ApiBase": "http://127.0.0.1:8770", "OrganizationId": "stand-in"}

Start:  python3 stubs/licence/server.py [PORT]      (default 8770)
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PREFIX = "/v1/customer-portal/license-keys/"
ACTIONS = {"activate", "validate", "deactivate"}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def _send(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        action = self.path[len(PREFIX):] if self.path.startswith(PREFIX) else None
        if action not in ACTIONS:
            return self._send(404, {"error": "ResourceNotFound", "detail": "Not found"})
        try:
            req = json.loads(raw or b"{}")
            ok = isinstance(req.get("key"), str) and isinstance(req.get("organization_id"), str)
        except (ValueError, AttributeError):
            ok = False
        if not ok:
            return self._send(422, {"error": "RequestValidationError", "detail": "key and organization_id are required"})
        self._send(404, {"error": "ResourceNotFound", "detail": "License key not found"})

    def log_message(self, fmt, *args):
        if os.environ.get("STANDIN_LOG"):
            super().log_message(fmt, *args)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8770
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    main()
