#!/usr/bin/env python3
"""Stand-in for the OpenPLZ API (openplzapi.org), the public web service ModernPos asks for the
city of a zip (Services/OpenPlzService.cs).

Serves the one endpoint the program calls, with the public API's field names, from the localities
in openplz_localities.json beside this file:

    GET /ch/Localities?postalCode=3011  ->  [{"postalCode": "3011", "name": "Bern", "commune": {...}, ...}]

postalCode is a regular expression as in the public API ("^80" finds 8000, 8001, ...); no match
gives []. Listens on 127.0.0.1:8780, or the port given:

    python3 stubs/openplz.py [port]
    python3 stubs/local_settings.py OpenPlzApiUrl=http://127.0.0.1:8780/
"""
import json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "openplz_localities.json"), encoding="utf-8") as f:
    LOCALITIES = json.load(f)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive, as the program's shared HttpClient expects; every reply sends its Content-Length

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.rstrip("/").lower() != "/ch/localities":
            return self.reply(404, {"title": "Not Found", "status": 404})
        try:
            pattern = re.compile(parse_qs(url.query).get("postalCode", [""])[0])
        except re.error as e:
            return self.reply(400, {"title": "Bad Request", "status": 400, "detail": str(e)})
        self.reply(200, [l for l in LOCALITIES if pattern.search(l["postalCode"])])

    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8780
    print(f"OpenPLZ stand-in on http://127.0.0.1:{port}/ch/Localities", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
