#!/usr/bin/env python3
"""Stand-in for the banner service behind BeldevexGIF Studio's banner panel (not the real ad service).

A small HTTP server on 127.0.0.1 that answers what LoadGBanners asks:
  GET /admin-api/v1/gifstudio/banner?slot=N  ->  {"banner": {"image_url": ..., "click_url": ...}} for N = 1, 2, 3,
                                                 {"banner": null} for any other slot
  GET /image?slot=N                          ->  a 300 x 250 PNG that this server draws for the slot
  GET /click?slot=N                          ->  the page a click on banner N opens
Start:  python3 stubs/banner_service.py [PORT]     (default 8765)
Point the program at it:  BELDEVEX_BANNER_SERVICE=http://127.0.0.1:PORT
"""
import json
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

SLOT_COLOURS = {1: (220, 60, 60), 2: (60, 160, 90), 3: (60, 100, 220)}


def banner_png(colour, width=300, height=250):
    """A PNG of the slot's colour with a lighter band across the middle."""
    light = tuple(min(255, c + 80) for c in colour)
    rows = b"".join(b"\0" + bytes((light if height // 3 <= y < 2 * height // 3 else colour) * width) for y in range(height))

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))

    header = struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", header) + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b"")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        try:
            slot = int(parse_qs(url.query).get("slot", ["0"])[0])
        except ValueError:
            slot = 0
        base = f"http://127.0.0.1:{self.server.server_port}"
        if url.path == "/admin-api/v1/gifstudio/banner":
            banner = {"image_url": f"{base}/image?slot={slot}", "click_url": f"{base}/click?slot={slot}"} if slot in SLOT_COLOURS else None
            self.answer("application/json", json.dumps({"banner": banner}).encode())
        elif url.path == "/image" and slot in SLOT_COLOURS:
            self.answer("image/png", banner_png(SLOT_COLOURS[slot]))
        elif url.path == "/click" and slot in SLOT_COLOURS:
            self.answer("text/html", f"<h1>Banner {slot}</h1>".encode())
        else:
            self.send_error(404)

    def answer(self, content_type, body):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
