#!/usr/bin/env python3
"""Stand-in for the maker's two servers, for tests and tries (python3 stdlib, 127.0.0.1 only).

- Update server: GET /download/latest.json answers the manifest file given with --manifest,
  re-read on every request (point SKOLSKA_NAPLATA_UPDATE_URL at http://127.0.0.1:PORT/download/latest.json).
- Trial licence server: every POST under /api/trial answers 403 with a JSON "message": it always
  refuses (point SKOLSKA_NAPLATA_TRIAL_URL at http://127.0.0.1:PORT/api/trial).

Usage: python3 stubs/servers.py --port 0 --manifest FILE   (0 = a free port; the bound port is
printed on the first line of stdout.)
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TRIAL_REFUSAL = "Probni period trenutno nije moguće aktivirati. Obratite se prodavcu za licencu."


class Handler(BaseHTTPRequestHandler):
    manifest = ""

    def answer(self, status, body):
        if isinstance(body, str):
            body = json.dumps({"message": body}, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path != "/download/latest.json":
            return self.answer(404, "Nije pronađeno.")
        with open(self.manifest, "rb") as f:
            self.answer(200, f.read())

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/api/trial" and not self.path.startswith("/api/trial/"):
            return self.answer(404, "Nije pronađeno.")
        self.answer(403, TRIAL_REFUSAL)

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description="Stand-in update and trial licence servers.")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--manifest", required=True)
    args = parser.parse_args()
    Handler.manifest = args.manifest
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
