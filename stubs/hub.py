#!/usr/bin/env python3
# Plain stand-in for the product's sign-in hub (a sign-in service that cannot be had here).
# It speaks only what src/HubClient.cs sends and reads: POST /api/pc/register and /api/pc/refresh.
# Start: python3 stubs/hub.py [PORT]   (default 8765, listens on 127.0.0.1 only)
# then run the program with: --hub http://127.0.0.1:PORT
# At start it prints one-time pair codes to paste into the pairing window. State is in memory
# only: after a restart earlier tokens are unknown (401), so a linked PC is asked to pair again.
import json, secrets, sys
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, HTTPServer

CODES = {secrets.token_urlsafe(9) for _ in range(5)}  # unused one-time codes (base64url, 12 chars)
TOKENS = {}                                            # pc_token -> pc_id
LIFE = timedelta(days=30)                              # how long a link lasts after register/refresh

def expires():
    # Same shape as the hub's answers the client stores verbatim in setup.ini (hub_expires).
    return (datetime.now(timezone.utc) + LIFE).isoformat(timespec="milliseconds").replace("+00:00", "Z")

class Hub(BaseHTTPRequestHandler):
    def reply(self, status, obj):
        b = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path == "/api/pc/register":
            try:
                req = json.loads(raw or b"{}")
            except ValueError:
                req = None
            if not isinstance(req, dict) or not all(isinstance(req.get(k), str) and req.get(k)
                                                    for k in ("pair_token", "pc_name", "loader_ver")):
                return self.reply(400, {"error": "bad_request"})
            if req["pair_token"] not in CODES:
                return self.reply(401, {"error": "invalid_or_used"})
            CODES.discard(req["pair_token"])  # one time only
            pc_id, tok = "pc_" + secrets.token_hex(4), secrets.token_urlsafe(32)
            TOKENS[tok] = pc_id
            print("linked %s (%s, loader %s)" % (pc_id, req["pc_name"], req["loader_ver"]), flush=True)
            return self.reply(200, {"pc_id": pc_id, "pc_token": tok, "expires_at": expires()})
        if self.path == "/api/pc/refresh":
            auth = self.headers.get("Authorization") or ""
            tok = auth[7:] if auth.startswith("Bearer ") else None
            if tok not in TOKENS:
                return self.reply(401, {"error": "unauthorized"})
            return self.reply(200, {"ok": True, "expires_at": expires()})
        self.reply(404, {"error": "not_found"})

if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    srv = HTTPServer(("127.0.0.1", port), Hub)
    print("hub stand-in on http://127.0.0.1:%d  one-time pair codes:" % port)
    for c in sorted(CODES):
        print("  LT-" + c)
    sys.stdout.flush()
    srv.serve_forever()
