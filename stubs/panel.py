#!/usr/bin/env python3
"""Stand-in for the FENVONIX panel server (Config.ApiUrl), for runs and tests on this machine.

Usage: python3 stubs/panel.py PORT [PROTOCOL]   -> listens on http://127.0.0.1:PORT/ac
  POST .../challenge  {Version, Protocol}  -> {Session, Nonce, Key, Ttl}; 426 when Protocol is not PROTOCOL (2)
  POST .../heartbeat  the signed scan      -> 200 and one printed line; 401 for an unknown or
                                              expired session or a bad signature
  GET  .../blacklist                       -> blacklist.json beside this file
"""
import hashlib
import hmac
import json
import os
import secrets
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PROTOCOL = int(sys.argv[2]) if len(sys.argv) > 2 else 2
TTL = 120
HERE = os.path.dirname(os.path.abspath(__file__))
sessions = {}  # session id -> [nonce, key, expires]


class Panel(BaseHTTPRequestHandler):
    def answer(self, code, body=None):
        data = json.dumps(body if body is not None else {}).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if not self.path.endswith("/blacklist"):
            return self.answer(404)
        with open(os.path.join(HERE, "blacklist.json"), encoding="utf-8") as f:
            self.answer(200, json.load(f))

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if self.path.endswith("/challenge"):
            if body.get("Protocol") != PROTOCOL:
                return self.answer(426, {"Error": "protocol %d required" % PROTOCOL})
            sid, nonce, key = secrets.token_hex(16), secrets.token_hex(16), secrets.token_hex(32)
            sessions[sid] = [nonce, key, time.time() + TTL]
            return self.answer(200, {"Session": sid, "Nonce": nonce, "Key": key, "Ttl": TTL})
        if self.path.endswith("/heartbeat"):
            s = sessions.get(body.get("Session"))
            if s is None or s[2] < time.time():
                return self.answer(401, {"Error": "unknown or expired session"})
            data = "|".join([body["Session"], s[0], str(body.get("Timestamp")), body.get("StatusText", ""),
                             body.get("Reason", ""), str(body.get("EvidenceCount")), body.get("Evidence", ""),
                             "1" if body.get("GameRunning") else "0"])
            good = hmac.new(s[1].encode(), data.encode("utf-8"), hashlib.sha256).hexdigest()
            if not hmac.compare_digest(good, str(body.get("Signature"))):
                return self.answer(401, {"Error": "bad signature"})
            s[2] = time.time() + TTL
            print("heartbeat %s: %s %s [%s]" % (body["Session"][:8], body.get("StatusText"), body.get("Reason"),
                                                body.get("Evidence")), flush=True)
            return self.answer(200)
        self.answer(404)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Panel).serve_forever()
