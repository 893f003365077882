#!/usr/bin/env python3
"""Stand-in for Bing's image archive, for running BingDailyImage where Bing can't be reached.

It answers only what the program asks for:
  GET /HPImageArchive.aspx?format=js&idx=N&n=1&mkt=en-US  the image of today minus N days, as JSON
  HEAD and GET {urlbase}_{W}x{H}.jpg                      that image, made on request as a PNG

The images come from images.json beside this file, repeating across the days. The archive holds
the last 16 days; for days before that the answer is null, as Bing's is.

Start: python3 stubs/bing/server.py [port]   (default 8765, on 127.0.0.1)
"""
import datetime
import json
import os
import re
import struct
import sys
import urllib.parse
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ARCHIVE_DAYS = 16

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "images.json"), encoding="utf-8") as f:
    IMAGES = json.load(f)


def image_for(day):
    return IMAGES[day.toordinal() % len(IMAGES)]


def png(width, height, rgb):
    """A PNG of one colour, that fades to half its brightness from top to bottom."""
    rows = b"".join(b"\0" + bytes(c * (2 * height - y) // (2 * height) for c in rgb) * width for y in range(height))

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))

    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    def answer(self, body, content_type, send_body):
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if send_body:
            self.wfile.write(body)

    def archive(self):
        query = urllib.parse.parse_qs(urllib.parse.urlparse(self.path).query)
        days_back = int(query.get("idx", ["0"])[0])
        if days_back >= ARCHIVE_DAYS:
            return b"null"
        day = datetime.date.today() - datetime.timedelta(days=days_back)
        image = image_for(day)
        entry = {
            "startdate": day.strftime("%Y%m%d"),
            "urlbase": image["urlbase"],
            "copyright": image["copyright"],
            "hs": [{"desc": desc} for desc in image["hs"]],
        }
        return json.dumps({"images": [entry]}).encode("utf-8")

    def picture(self):
        match = re.fullmatch(r"(.*)_(\d+)x(\d+)\.jpg", self.path)
        for image in IMAGES:
            if match and image["urlbase"] == match.group(1) and f"{match.group(2)}x{match.group(3)}" in image["sizes"]:
                return png(int(match.group(2)), int(match.group(3)), image["color"])
        return None

    def reply(self, send_body):
        if urllib.parse.urlparse(self.path).path == "/HPImageArchive.aspx":
            self.answer(self.archive(), "application/json; charset=utf-8", send_body)
        else:
            self.answer(self.picture(), "image/png", send_body)

    def do_GET(self):
        self.reply(True)

    def do_HEAD(self):
        self.reply(False)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
