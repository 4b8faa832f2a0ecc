#!/usr/bin/env python3
"""STAND-IN licence server, not the real one: it listens on 127.0.0.1, reads each POST /check
({"code": ...}) and always refuses. Usage: license-server.py PORT"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            code = json.loads(body or b"{}").get("code", "")
        except ValueError:
            code = ""
        if self.path != "/check":
            self.send_error(404)
            return
        answer = json.dumps({"valid": False, "message": "This licence code is not valid.", "expires": None}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)
        print(f"check of a {len(code)}-character code: refused", flush=True)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
