#!/usr/bin/env python3
"""Stand-in for the RENLEVEX compliance/HWM server, for local runs and tests only.

BridaVio Futures' compliance manager (RenlevexComplianceManager) asks it for this machine's
compliance status (GET /status?machine_id=...) and pairs the machine with a portal code
(POST /pair). This stand-in confirms nothing: every request is refused with 403 and a JSON error,
so pairing fails, no compliance status exists and no automated position is allowed.
Point the program at it with BRIDAVIO_COMPLIANCE_URL=http://localhost:PORT . Python 3 standard
library only.

usage: compliance_server.py [PORT]   (default 8790)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({"error": "refused", "message": "This machine is not paired or authorized."}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = _refuse


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8790
    HTTPServer(("127.0.0.1", port), Refuse).serve_forever()
