#!/usr/bin/env python3
"""A stand-in for the update site (its /api/latest.php) on 127.0.0.1.

GET /api/latest.php?product=NAME answers the newest release of NAME from a data file
(default: releases.json beside this file, {"releases": [...]}) as the JSON that
UpdateCheck.Parse reads: version, label, file, url, size, date, kind.
An unknown or missing product gets 404. The file is read on every request, so editing it
changes the next answer.

    python3 stubs/update_site.py [--port N] [--releases FILE]

Port 0 (the default) takes a free port. The first line printed is the site's address, e.g.
http://127.0.0.1:40123 - put it in qslprint.ini as [update] host.
"""
import argparse
import json
import os
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

FIELDS = ("version", "label", "file", "url", "size", "date", "kind")


def version_key(v):
    """'v1.0.10' -> (1, 0, 10), so 1.0.10 is newer than 1.0.9."""
    return tuple(int(p) for p in v.strip().lstrip("vV").split("."))


def newest(releases_file, product):
    with open(releases_file, encoding="utf-8") as f:
        releases = [r for r in json.load(f)["releases"] if r.get("product") == product]
    if not releases:
        return None
    best = max(releases, key=lambda r: version_key(r["version"]))
    return {k: best[k] for k in FIELDS if k in best}


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the update site.")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--releases", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "releases.json"))
    args = ap.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            url = urlparse(self.path)
            product = parse_qs(url.query).get("product", [""])[0]
            release = newest(args.releases, product) if url.path == "/api/latest.php" else None
            if release is None:
                self.send_error(404, "no such product")
                return
            body = json.dumps(release).encode("utf-8")
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = HTTPServer(("127.0.0.1", args.port), Handler)
    print("http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
