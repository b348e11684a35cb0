#!/usr/bin/env python3
# Stand-in server: one local HTTP server that plays every channel manager, the SU server, the
# Beds24-style REST API and the support portal for trials and tests of the Back end programs. It
# routes by the first path segment to one module per channel (stubs/standin/<module>.py), keeps
# what it is sent under --state and serves the seeded bookings of stubs/standin/seed/.
# Start: python3 stubs/standin/standin.py --port 3000 --state <dir>
import argparse
import configparser
import importlib
import json
import os
import shutil
import socket
import sys
import threading
import time
import traceback
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, HERE)

# first path segment -> module of stubs/standin/
ROUTES = {"siteminder": "ota", "levart": "ota", "staah": "staah", "resonline": "resonline",
          "useross": "useross", "useross1": "useross1", "update247": "update247",
          "upload": "su", "api": "beds24", "portal": "portal"}


class Ctx:
    """The server state that the channel modules use."""

    def __init__(self, state):
        self.state = state
        self.lock = threading.Lock()
        self.accounts = configparser.ConfigParser(interpolation=None)
        self.accounts.read(os.path.join(HERE, "accounts.ini"))

    def account(self, channel):
        return dict(self.accounts[channel]) if self.accounts.has_section(channel) else {}

    def keep(self, channel, operation, body):
        folder = os.path.join(self.state, "received", channel)
        start = body.lstrip()[:1]
        ext = "xml" if start == "<" else "json" if start in ("{", "[") else "txt"
        with self.lock:
            os.makedirs(folder, exist_ok=True)
            seq = len([f for f in os.listdir(folder) if os.path.isfile(os.path.join(folder, f))]) + 1
            path = os.path.join(folder, "%04d-%s.%s" % (seq, operation, ext))
            with open(path, "w", encoding="utf-8", errors="surrogateescape") as f:
                f.write(body)
        return path

    def record(self, channel, kind, key, value):
        path = os.path.join(self.state, "kept", channel + "-" + kind + ".json")
        with self.lock:
            os.makedirs(os.path.dirname(path), exist_ok=True)
            data = {}
            if os.path.exists(path):
                with open(path, encoding="utf-8") as f:
                    data = json.load(f)
            data[key] = value
            with open(path, "w", encoding="utf-8") as f:
                json.dump(data, f, indent=1, sort_keys=True)

    def bookings(self, channel):
        folder = os.path.join(self.state, "bookings", channel)
        if not os.path.isdir(folder):
            return []
        return sorted((os.path.splitext(f)[0], os.path.join(folder, f)) for f in os.listdir(folder)
                      if os.path.isfile(os.path.join(folder, f)))

    def deliver(self, channel, booking_id):
        with self.lock:
            for bid, path in self.bookings(channel):
                if bid == booking_id:
                    done = os.path.join(os.path.dirname(path), "delivered")
                    os.makedirs(done, exist_ok=True)
                    shutil.move(path, os.path.join(done, os.path.basename(path)))

    def log(self, message):
        with self.lock, open(os.path.join(self.state, "standin.log"), "a", encoding="utf-8") as f:
            f.write(time.strftime("%Y-%m-%d %H:%M:%S ") + message + "\n")


MODULES = {}


def module(name):
    """The channel module, imported on first use; None while it is missing."""
    if name not in MODULES:
        importlib.invalidate_caches()
        try:
            MODULES[name] = importlib.import_module(name)
        except ModuleNotFoundError as e:
            if e.name != name:
                raise
            return None
    return MODULES[name]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.0"

    def do_GET(self):
        self.answer("GET")

    def do_POST(self):
        self.answer("POST")

    def answer(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        body = raw.decode("utf-8", "surrogateescape")
        name = ROUTES.get(urlsplit(self.path).path.strip("/").split("/")[0])
        try:
            mod = module(name) if name else None
            if mod is None:
                status, ctype, reply = 404, "text/plain", "no stand-in for " + self.path
            else:
                status, ctype, reply = mod.handle(CTX, method, self.path, self.headers, body)
        except Exception:
            CTX.log(traceback.format_exc().rstrip().replace("\n", " | "))
            status, ctype, reply = 500, "text/plain", "stand-in error"
        data = reply.encode("utf-8", "surrogateescape")
        self.send_response(status)
        self.send_header("Content-Type", ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        CTX.log("%s %s %d bytes -> %d %d bytes" % (method, self.path, len(raw), status, len(data)))

    def log_message(self, format, *args):
        pass


class Server6(ThreadingHTTPServer):
    address_family = socket.AF_INET6


def main():
    global CTX
    p = argparse.ArgumentParser(description="stand-in for the channel managers, SU, Beds24 and the portal")
    p.add_argument("--port", type=int, default=3000)
    p.add_argument("--state", default=os.path.join(HERE, "state"))
    args = p.parse_args()
    os.makedirs(args.state, exist_ok=True)
    if not os.path.exists(os.path.join(args.state, "bookings")):
        shutil.copytree(os.path.join(HERE, "seed"), os.path.join(args.state, "bookings"))
    CTX = Ctx(args.state)
    servers = [ThreadingHTTPServer(("127.0.0.1", args.port), Handler)]
    try:  # "localhost" may resolve to ::1 first
        servers.append(Server6(("::1", args.port), Handler))
    except OSError:
        pass
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    CTX.log("listening on port %d, state %s" % (args.port, args.state))
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
