#!/usr/bin/env python3
"""Stand-in for the launcher's web site and for rocketleague.tracker.network, which this machine
can't reach: serves FOLDER's files on 127.0.0.1:PORT, over HTTPS with --tls (a self-signed
certificate made at start with openssl). A missing file gets FOLDER/404.html with status 404.
Usage: python3 stubs/serve.py FOLDER PORT [--tls]"""
import functools, http.server, os, ssl, subprocess, sys, tempfile

folder, port = sys.argv[1], int(sys.argv[2])


class Handler(http.server.SimpleHTTPRequestHandler):
    extensions_map = {"": "text/html; charset=utf-8"}  # tracker pages have no extension

    def send_error(self, code, message=None, explain=None):
        page = os.path.join(folder, "404.html")
        if code != 404 or not os.path.isfile(page):
            return super().send_error(code, message, explain)
        body = open(page, "rb").read()
        self.send_response(404)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
if "--tls" in sys.argv[3:]:
    d = tempfile.mkdtemp()
    key, cert = os.path.join(d, "key.pem"), os.path.join(d, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
server.serve_forever()
