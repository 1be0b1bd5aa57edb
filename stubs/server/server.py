"""Stand-in for the update server and the licence server, for tries and tests on this machine.

One HTTPS server on 127.0.0.1:443 (start.sh makes its certificate and points the names at it):
- updates.example serves the files of the folder given as the first argument (paversion.json,
  the setup file);
- licensing.example and license.example always refuse: {"valid": false, "error": ...}.
"""
import http.server, json, os, ssl, sys

FOLDER = os.path.abspath(sys.argv[1])
CERT, KEY = sys.argv[2], sys.argv[3]


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=FOLDER, **kwargs)

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        if host in ("licensing.example", "license.example"):
            body = json.dumps({"valid": False, "error": "Invalid or inactive license key"}).encode()
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)
            return
        super().do_GET()


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
