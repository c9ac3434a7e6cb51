#!/usr/bin/env python3
"""Stand-in for the vendor's licence server, for trying Unlock Power without it.

It always refuses: POST /api/up/activate, /api/up/trial and /api/up/check answer {"ok": false}
with a Vietnamese "msg" (and a "code" for trial and check), so no key, trial or check ever passes.
It prints each request's JSON body, so a run can see what the program sent. GET /api/public
answers the shop's contact. Bound to 127.0.0.1.

    python3 stubs/license-server.py [PORT (8765)] [ZALO]
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
ZALO = sys.argv[2] if len(sys.argv) > 2 else None

REFUSALS = {
    "/api/up/activate": {"msg": "Máy chủ thử nghiệm: key không hợp lệ."},
    "/api/up/trial": {"msg": "Máy chủ thử nghiệm: không cấp bản dùng thử.", "code": "trial_refused"},
    "/api/up/check": {"msg": "Máy chủ thử nghiệm: key không được công nhận.", "code": "key_refused"},
}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw.decode("utf-8") or "{}")
        except ValueError:
            body = None
        print("POST", self.path, json.dumps(body, ensure_ascii=False), flush=True)
        if self.path not in REFUSALS:
            return self.answer(404, {"ok": False, "msg": "Không có đường dẫn này."})
        self.answer(200, dict({"ok": False}, **REFUSALS[self.path]))

    def do_GET(self):
        if self.path != "/api/public":
            return self.answer(404, {"ok": False, "msg": "Không có đường dẫn này."})
        self.answer(200, {"shop": {"zalo": ZALO} if ZALO else {}})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
