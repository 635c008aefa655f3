#!/usr/bin/env python3
"""Stand-in for the ERP server's two Busylight endpoints, so the agent's own code can pair and poll.

Not the ERP server: it serves only
  POST /api/busylight/register.php  {"pairingCode":…,"agentName":…} -> {"ok":true,"token":…}
  GET  /api/busylight/state.php?token=…  -> {"ok":true,"color":…}, HTTP 401 for an unknown token
on 127.0.0.1. Each pairing code given at the start is accepted once. The colour is read on every
request from STATE_FILE, which holds a JSON colour such as
  {"r":255,"g":0,"b":0,"blink":false,"blinkSpeed":5}
or null (light off); a missing file counts as null.

Usage: erp_server.py PORT STATE_FILE CODE [CODE ...]
"""
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

port, state_file, codes = int(sys.argv[1]), sys.argv[2], set(sys.argv[3:])
tokens = set()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if urlparse(self.path).path != "/api/busylight/register.php":
            return self.answer(404, {"ok": False, "message": "Unbekannter Endpoint."})
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        code = request.get("pairingCode")
        if code not in codes:
            return self.answer(200, {"ok": False, "message": "Pairing-Code ungültig oder bereits verwendet."})
        codes.discard(code)
        token = secrets.token_hex(16)
        tokens.add(token)
        print(f"gepaart: {request.get('agentName')}", flush=True)
        self.answer(200, {"ok": True, "token": token})

    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/api/busylight/state.php":
            return self.answer(404, {"ok": False, "message": "Unbekannter Endpoint."})
        if parse_qs(url.query).get("token", [""])[0] not in tokens:
            return self.answer(401, {"ok": False, "message": "Token unbekannt."})
        try:
            with open(state_file, encoding="utf-8") as f:
                color = json.load(f)
        except FileNotFoundError:
            color = None
        self.answer(200, {"ok": True, "color": color})


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
