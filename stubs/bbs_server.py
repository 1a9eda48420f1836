#!/usr/bin/env python3
"""Stand-in for a 2ch-style board server, which can't be had here.

Serves a folder (board/subject.txt, board/dat/NUMBER.dat) on 127.0.0.1 with Python's
http.server, and answers "Range: bytes=N-" with 206 and the rest of the file, or with 416
when nothing lies past N.

    python3 stubs/bbs_server.py PORT [FOLDER]
"""
import functools
import http.server
import os
import re
import sys


class Handler(http.server.SimpleHTTPRequestHandler):
    def send_head(self):
        match = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        path = self.translate_path(self.path)
        if not match or not os.path.isfile(path):
            return super().send_head()
        with open(path, "rb") as f:
            data = f.read()[int(match.group(1)):]
        if not data:
            self.send_error(416)
            return None
        self.send_response(206)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        return None


if __name__ == "__main__":
    port = int(sys.argv[1])
    folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "bbs")
    handler = functools.partial(Handler, directory=folder)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
