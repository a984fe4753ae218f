# Stand-in for the trial activation service, a licence server that cannot be had here: it listens on
# 127.0.0.1 at the port given on its command line, reads each POST and always refuses it with 403.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        self.send_response(403)
        self.send_header("Content-Length", "0")
        self.end_headers()

HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
