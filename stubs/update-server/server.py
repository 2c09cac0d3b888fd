#!/usr/bin/env python3
"""STAND-IN for TorveFen's update / news / support web server (not the real service).

Listens on 127.0.0.1 only, Python 3 standard library plus the openssl command:
  https://localhost:PORT          (the manifest must come over https, as UpdateService requires)
  http://127.0.0.1:HTTP_PORT      (same routes, plain; handy for TorveFen.ini SupportReportEndpoint)
Routes:
  GET  /update/<name>    the file <name> from the --files folder (latest.txt, news.txt, installers), else 404
  POST /support/report   stores the JSON body as one line of <state>/reports.jsonl and answers
                         {"ref":"<n>"}; with --reports-down it answers 503 (the program keeps the report queued)
At start it makes a throw-away CA and a certificate for "localhost" in <state> (openssl). Mono checks
the chain, so trust that CA for the program's user only (see the README).
"""
import argparse
import json
import os
import subprocess
import tempfile
import threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
import ssl

HOST = "127.0.0.1"


def make_certs(state):
    ca_key, ca_crt = os.path.join(state, "stub-ca.key"), os.path.join(state, "stub-ca.crt")
    key, csr, crt = (os.path.join(state, n) for n in ("localhost.key", "localhost.csr", "localhost.crt"))
    ext = os.path.join(state, "localhost.ext")
    if not os.path.exists(crt):
        run = lambda *a: subprocess.run(["openssl", *a], check=True, capture_output=True)
        run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=TorveFen stub CA",
            "-keyout", ca_key, "-out", ca_crt)
        run("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=localhost", "-keyout", key, "-out", csr)
        with open(ext, "w") as f:   # Mono's TLS accepts the DNS name, not a bare IP, in the SAN
            f.write("subjectAltName=DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
        run("x509", "-req", "-in", csr, "-CA", ca_crt, "-CAkey", ca_key, "-CAcreateserial", "-days", "30",
            "-extfile", ext, "-out", crt)
    return ca_crt, crt, key


class Handler(BaseHTTPRequestHandler):
    files = state = None
    reports_down = False
    lock = threading.Lock()

    def reply(self, code, body, ctype="text/plain"):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        name = self.path.split("?")[0][len("/update/"):] if self.path.startswith("/update/") else ""
        p = os.path.join(self.files, name)
        # a bare file name only: nothing outside the folder is served
        if not name or "/" in name or "\\" in name or name.startswith(".") or not os.path.isfile(p):
            return self.reply(404, "not found\n")
        with open(p, "rb") as f:
            self.reply(200, f.read(), "application/octet-stream")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/support/report":
            return self.reply(404, "not found\n")
        if Handler.reports_down:
            return self.reply(503, "reports are down\n")
        try:
            json.loads(body.decode("utf-8"))
        except ValueError:
            return self.reply(400, "not json\n")
        with Handler.lock:
            path = os.path.join(self.state, "reports.jsonl")
            n = sum(1 for _ in open(path, encoding="utf-8")) if os.path.exists(path) else 0
            with open(path, "a", encoding="utf-8") as f:
                f.write(body.decode("utf-8").replace("\n", " ") + "\n")
        self.reply(200, json.dumps({"ref": str(1001 + n)}), "application/json")


def main():
    ap = argparse.ArgumentParser(description="TorveFen update/news/support stand-in (127.0.0.1 only)")
    ap.add_argument("--port", type=int, default=8443, help="https port")
    ap.add_argument("--http-port", type=int, default=8080, help="plain http port (0 = none)")
    base = os.path.join(tempfile.gettempdir(), "torvefen-update-server")
    ap.add_argument("--files", default=os.path.join(base, "files"), help="folder served under /update/")
    ap.add_argument("--state", default=os.path.join(base, "state"), help="folder for the certificates and reports.jsonl")
    ap.add_argument("--reports-down", action="store_true", help="answer 503 to every report")
    a = ap.parse_args()
    os.makedirs(a.files, exist_ok=True)
    os.makedirs(a.state, exist_ok=True)
    Handler.files, Handler.state = os.path.abspath(a.files), os.path.abspath(a.state)
    Handler.reports_down = a.reports_down
    ca_crt, crt, key = make_certs(a.state)

    tls = ThreadingHTTPServer((HOST, a.port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(crt, key)
    tls.socket = ctx.wrap_socket(tls.socket, server_side=True)
    servers = [tls] + ([ThreadingHTTPServer((HOST, a.http_port), Handler)] if a.http_port else [])
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    print("https://localhost:%d/update/latest.txt  (CA: %s)" % (a.port, ca_crt), flush=True)
    if a.http_port:
        print("http://127.0.0.1:%d/support/report" % a.http_port, flush=True)
    try:
        tls.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
