#!/usr/bin/python3
"""Stand-in for the ERP service behind Server.API.PriorityAPI.

A small threaded HTTP service that holds a registry of robots loaded from a
CSV file (robot_serial, robot_type, software_version as release.test,
mainboard_serial, mainboard_version) and answers PriorityAPI from it,
updating the registry in memory (the CSV file is never written).

Run:
    /usr/bin/python3 stubs/Erp/erp_server.py [--port 8090] [--registry stubs/Erp/robots.csv] [--host 127.0.0.1]

Requests (POST with a URL-encoded form, or GET with the same query string):
    /mainboard_replacement  robot_serial, robot_type, mainboard_serial, mainboard_version[, procedure]
        Unknown serial or a robot type that does not match ->
        "Replacement procedure was: Unsuccessful. <reason>"; else the new
        mainboard is recorded and the answer is the robot's software version
        parameter as a decimal uint: (release << 16) | test.
    /mainboard_version      robot_serial, robot_type, mainboard_serial, mainboard_version
        Unknown serial -> a refusal text; else the mainboard serial and
        version are recorded and a short confirmation is answered.
    /robots                 the registry as it is now, one robot per line.
Answers are text/plain UTF-8 with status 200; a malformed request gets 400,
an unknown path 404.
"""

import argparse
import csv
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

REPLACEMENT_FAILED = "Replacement procedure was: Unsuccessful"
DEFAULT_REGISTRY = os.path.join(os.path.dirname(os.path.abspath(__file__)), "robots.csv")


class Registry:
    """Robots by serial number, guarded by one lock."""

    def __init__(self, path):
        self.lock = threading.Lock()
        self.robots = {}
        with open(path, newline="", encoding="utf-8") as f:
            for row in csv.DictReader(f):
                serial = (row.get("robot_serial") or "").strip()
                if not serial:
                    continue
                release, _, test = (row.get("software_version") or "0.0").strip().partition(".")
                self.robots[serial] = {
                    "robot_type": int(row["robot_type"]),
                    "release": int(release or 0),
                    "test": int(test or 0),
                    "mainboard_serial": (row.get("mainboard_serial") or "").strip(),
                    "mainboard_version": int((row.get("mainboard_version") or "0").strip() or 0),
                }

    def replace_mainboard(self, serial, robot_type, mb_serial, mb_version):
        with self.lock:
            robot = self.robots.get(serial)
            if robot is None:
                return "%s. Robot serial %s is not registered." % (REPLACEMENT_FAILED, serial)
            if robot["robot_type"] != robot_type:
                return "%s. Robot %s is registered as type %d, not type %d." % (
                    REPLACEMENT_FAILED, serial, robot["robot_type"], robot_type)
            robot["mainboard_serial"] = mb_serial
            robot["mainboard_version"] = mb_version
            return str(((robot["release"] & 0xFFFF) << 16) | (robot["test"] & 0xFFFF))

    def update_mainboard_version(self, serial, robot_type, mb_serial, mb_version):
        with self.lock:
            robot = self.robots.get(serial)
            if robot is None:
                return "ERP update refused: robot serial %s is not registered." % serial
            robot["mainboard_serial"] = mb_serial
            robot["mainboard_version"] = mb_version
            return "ERP updated: robot %s mainboard %s version %d." % (serial, mb_serial or "-", mb_version)

    def listing(self):
        with self.lock:
            return "".join(
                "%s,%d,%d.%d,%s,%d\n" % (s, r["robot_type"], r["release"], r["test"],
                                         r["mainboard_serial"], r["mainboard_version"])
                for s, r in sorted(self.robots.items()))


class Handler(BaseHTTPRequestHandler):
    registry = None
    protocol_version = "HTTP/1.1"

    def _answer(self, status, text):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def _handle(self, form_text):
        url = urlsplit(self.path)
        fields = parse_qs(url.query)
        fields.update(parse_qs(form_text))
        values = {k: v[-1].strip() for k, v in fields.items()}
        path = url.path.rstrip("/")

        if path == "/robots":
            self._answer(200, self.registry.listing())
            return
        if path not in ("/mainboard_replacement", "/mainboard_version"):
            self._answer(404, "Unknown request %s" % url.path)
            return
        try:
            serial = values["robot_serial"]
            robot_type = int(values["robot_type"])
            mb_version = int(values["mainboard_version"])
            mb_serial = values.get("mainboard_serial", "")
        except (KeyError, ValueError) as e:
            prefix = REPLACEMENT_FAILED + ". " if path == "/mainboard_replacement" else ""
            self._answer(400, "%sMalformed request: missing or invalid field %s" % (prefix, e))
            return
        if path == "/mainboard_replacement":
            text = self.registry.replace_mainboard(serial, robot_type, mb_serial, mb_version)
        else:
            text = self.registry.update_mainboard_version(serial, robot_type, mb_serial, mb_version)
        self._answer(200, text)

    def do_GET(self):
        self._handle("")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace") if length > 0 else ""
        self._handle(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("erp_server: %s %s\n" % (self.address_string(), fmt % args))


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the ERP service of PriorityAPI.")
    parser.add_argument("--port", type=int, default=8090)
    parser.add_argument("--host", default="127.0.0.1", help="address to listen on (127.0.0.1 or 0.0.0.0)")
    parser.add_argument("--registry", default=DEFAULT_REGISTRY, help="CSV file of robots")
    args = parser.parse_args()

    Handler.registry = Registry(args.registry)
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    sys.stderr.write("erp_server: %d robots from %s, listening on %s:%d\n" % (
        len(Handler.registry.robots), args.registry, args.host, args.port))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
