#!/usr/bin/env python3
"""
Stand-in for the program's licence server. IT ALWAYS REFUSES: every activation, validation
and deactivation request (and any other request) is answered with HTTP 403 and the JSON body
{"ok": false, "error": "<message>"} that the program's LicenseServerClient reads. It confirms no key
and grants no licence.

Usage: python3 licenseserver.py PORT
Listens on 127.0.0.1:PORT; PORT 0 picks a free port. The chosen port is printed as the first line
on stdout. Python 3 standard library only.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MESSAGE = "License server stand-in: this server refuses every license request."


class RefusingHandler(BaseHTTPRequestHandler):
    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({"ok": False, "error": MESSAGE}).encode("utf-8")
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_POST = _refuse
    do_GET = _refuse
    do_PUT = _refuse
    do_DELETE = _refuse

    def log_message(self, format, *args):
        sys.stderr.write("licenseserver: " + (format % args) + "\n")


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 0
    server = ThreadingHTTPServer(("127.0.0.1", port), RefusingHandler)
    print(server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
