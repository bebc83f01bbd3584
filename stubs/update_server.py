#!/usr/bin/env python3
"""Stand-in for the update server on the VPS, which can't be had here.

Usage: python3 stubs/update_server.py FOLDER PORT

GET /list answers a JSON array of the .zip and .exe files in FOLDER as they are at that
moment: name, type (from the extension), size, remarks (from NAME.txt beside the file,
else empty) and url. GET of that url answers the file's bytes; anything else is 404.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote

FOLDER = sys.argv[1]
PORT = int(sys.argv[2])


def packages(host):
    result = []
    for name in sorted(os.listdir(FOLDER)):
        path = os.path.join(FOLDER, name)
        kind = os.path.splitext(name)[1].lower()[1:]
        if kind not in ("zip", "exe") or not os.path.isfile(path):
            continue
        notes = path + ".txt"
        remarks = ""
        if os.path.isfile(notes):
            with open(notes, encoding="utf-8") as f:
                remarks = f.read()
        result.append({"Name": name, "Type": kind, "Size": os.path.getsize(path),
                       "Remarks": remarks, "Url": f"http://{host}/files/{quote(name)}"})
    return result


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        host = self.headers.get("Host", f"127.0.0.1:{PORT}")
        listed = packages(host)
        name = unquote(self.path[len("/files/"):])
        if self.path == "/list":
            body, kind = json.dumps(listed).encode("utf-8"), "application/json; charset=utf-8"
        elif self.path.startswith("/files/") and name in [p["Name"] for p in listed]:
            with open(os.path.join(FOLDER, name), "rb") as f:
                body, kind = f.read(), "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
