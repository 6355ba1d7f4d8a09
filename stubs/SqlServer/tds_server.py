#!/usr/bin/python3
"""Stand-in for SQL Server (the named instance DMZ-SQL on port 1010 that SqlAPI reaches).

SQL Server has no Linux build here, so this is a minimal TDS listener (Python 3 standard
library only) that answers the few requests System.Data.SqlClient sends for SqlAPI:

- PRELOGIN: answered with "encryption not supported", so the client does not start TLS.
- LOGIN7: checks user name and password (the password is de-obfuscated: XOR 0xA5, then swap
  the two halves of each byte). Wrong credentials -> ERROR 18456, an unknown catalog ->
  ERROR 4060, each followed by DONE with the error status; the client then drops the link.
  The catalog named in the login (Initial Catalog) is the one served on that connection.
- SQL batch `SELECT * FROM <table> [ORDER BY col [ASC|DESC], ...]`, names bracketed or not:
  the table is read from `<data>/<catalog>/<table>.csv` and sorted on the server side.
  An unknown table -> ERROR 208 (unknown column -> 207, anything else -> 102), then DONE
  with the error status; the connection stays usable.

CSV format: the first row holds the column headers as `Name:type`, type int, bit or
nvarchar; each further row is a row of the table; an empty cell is NULL. The column order
of the file is the column order served. Files are read on every query.

Run (port 1010 is below 1024, so as root):
    /usr/bin/python3 stubs/SqlServer/tds_server.py [--port 1010] [--user U] [--password P] [--data DIR]
Defaults: port 1010, user "<REMOTE_SERVER_USER>", password "<REMOTE_SERVER_PASSWORD>", data =
the folder of this script (catalog folders SW_PRODUCT_LINE, SW_ROBOT_BIT_TESTS, SW_ROBOTOOLS).
It listens on 127.0.0.1, one thread per connection; the host name sqlserver-a.example is
mapped to 127.0.0.1 in /etc/hosts. Stop it with Ctrl+C or SIGTERM.
"""

import argparse
import csv
import os
import re
import signal
import socket
import socketserver
import struct
import sys
import threading

# Packet types
PKT_SQL_BATCH = 0x01
PKT_RPC = 0x03
PKT_REPLY = 0x04
PKT_ATTENTION = 0x06
PKT_LOGIN7 = 0x10
PKT_PRELOGIN = 0x12

STATUS_EOM = 0x01

# Tokens
TOKEN_COLMETADATA = 0x81
TOKEN_ERROR = 0xAA
TOKEN_INFO = 0xAB
TOKEN_LOGINACK = 0xAD
TOKEN_ROW = 0xD1
TOKEN_ENVCHANGE = 0xE3
TOKEN_DONE = 0xFD

DONE_FINAL = 0x0000
DONE_ERROR = 0x0002
DONE_COUNT = 0x0010
DONE_ATTN = 0x0020
CMD_SELECT = 0xC1

# Column types
TYPE_INTN = 0x26
TYPE_BITN = 0x68
TYPE_NVARCHAR = 0xE7
NVARCHAR_MAX_BYTES = 8000
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])

PACKET_SIZE = 4096          # the size the client starts with; announced again at login
TDS_VERSION = bytes([0x74, 0x00, 0x00, 0x04])   # TDS 7.4, big-endian as LOGINACK wants it
SERVER_NAME = "DMZ-SQL"
PROGRAM_NAME = "TDS stand-in"

DEFAULT_USER = "<REMOTE_SERVER_USER>"
DEFAULT_PASSWORD = "<REMOTE_SERVER_PASSWORD>"
DEFAULT_PORT = 1010


class SqlError(Exception):
    """An error to send back as an ERROR token."""

    def __init__(self, number, message, severity=16, state=1):
        super().__init__(message)
        self.number = number
        self.message = message
        self.severity = severity
        self.state = state


# ---------------------------------------------------------------- token builders

def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(text)]) + data


def us_varchar(text):
    data = text.encode("utf-16-le")
    return struct.pack("<H", len(text)) + data


def done_token(status, command=0, row_count=0):
    return struct.pack("<BHHQ", TOKEN_DONE, status, command, row_count)


def error_token(err):
    body = (struct.pack("<iBB", err.number, err.state, err.severity)
            + us_varchar(err.message)
            + b_varchar(SERVER_NAME)
            + b_varchar("")
            + struct.pack("<i", 1))
    return struct.pack("<BH", TOKEN_ERROR, len(body)) + body


def envchange_token(change_type, new_value, old_value):
    body = bytes([change_type]) + b_varchar(new_value) + b_varchar(old_value)
    return struct.pack("<BH", TOKEN_ENVCHANGE, len(body)) + body


def loginack_token():
    body = (bytes([0x01]) + TDS_VERSION + b_varchar(PROGRAM_NAME)
            + bytes([16, 0, 0, 1]))
    return struct.pack("<BH", TOKEN_LOGINACK, len(body)) + body


def colmetadata_token(columns):
    out = bytearray(struct.pack("<BH", TOKEN_COLMETADATA, len(columns)))
    for name, col_type in columns:
        out += struct.pack("<IH", 0, 0x0001)       # user type, flags: nullable
        if col_type == "int":
            out += bytes([TYPE_INTN, 4])
        elif col_type == "bit":
            out += bytes([TYPE_BITN, 1])
        else:
            out += bytes([TYPE_NVARCHAR]) + struct.pack("<H", NVARCHAR_MAX_BYTES) + COLLATION
        out += b_varchar(name)
    return bytes(out)


def row_token(columns, row):
    out = bytearray([TOKEN_ROW])
    for (name, col_type), value in zip(columns, row):
        if col_type == "int":
            out += b"\x00" if value is None else b"\x04" + struct.pack("<i", value)
        elif col_type == "bit":
            out += b"\x00" if value is None else b"\x01" + bytes([1 if value else 0])
        else:
            if value is None:
                out += b"\xff\xff"
            else:
                data = value.encode("utf-16-le")[:NVARCHAR_MAX_BYTES]
                out += struct.pack("<H", len(data)) + data
    return bytes(out)


# ---------------------------------------------------------------- tables

def find_entry(folder, name, suffix=""):
    """Returns the path of the entry of folder named name+suffix, case-insensitively."""
    try:
        entries = os.listdir(folder)
    except OSError:
        return None
    wanted = (name + suffix).lower()
    for entry in entries:
        if entry.lower() == wanted:
            return os.path.join(folder, entry)
    return None


def parse_value(text, col_type, where):
    if text == "":
        return None
    if col_type == "int":
        return int(text.strip())
    if col_type == "bit":
        low = text.strip().lower()
        if low in ("1", "true"):
            return True
        if low in ("0", "false"):
            return False
        raise ValueError("bad bit value %r in %s" % (text, where))
    return text


def load_table(path):
    """Reads a CSV table: returns (columns [(name, type)], rows [[value]])."""
    with open(path, newline="", encoding="utf-8-sig") as handle:
        reader = csv.reader(handle)
        header = next(reader)
        columns = []
        for cell in header:
            name, _, col_type = cell.rpartition(":")
            col_type = col_type.strip().lower()
            if not name or col_type not in ("int", "bit", "nvarchar"):
                raise ValueError("bad column header %r in %s" % (cell, path))
            columns.append((name, col_type))
        rows = []
        for line_number, cells in enumerate(reader, start=2):
            if not cells:
                continue
            cells = cells + [""] * (len(columns) - len(cells))
            where = "%s line %d" % (path, line_number)
            rows.append([parse_value(cells[i], columns[i][1], where) for i in range(len(columns))])
    return columns, rows


def unbracket(name):
    name = name.strip()
    if name.startswith("[") and name.endswith("]"):
        return name[1:-1].replace("]]", "]")
    return name


NAME = r"(?:\[(?:[^\]]|\]\])+\]|[^\s\[\],;.]+)"
SELECT_RE = re.compile(
    r"^\s*SELECT\s+\*\s+FROM\s+((?:" + NAME + r"\s*\.\s*)*" + NAME + r")"
    r"(?:\s+ORDER\s+BY\s+(.+?))?\s*;?\s*$",
    re.IGNORECASE | re.DOTALL)
ORDER_ITEM_RE = re.compile(r"^\s*(" + NAME + r")(?:\s+(ASC|DESC))?\s*$", re.IGNORECASE)
PART_RE = re.compile(NAME)


def split_order_by(text):
    """Splits an ORDER BY list on commas outside brackets."""
    items, current, depth = [], "", False
    for char in text:
        if char == "[":
            depth = True
        elif char == "]":
            depth = False
        if char == "," and not depth:
            items.append(current)
            current = ""
        else:
            current += char
    items.append(current)
    return items


def sort_key(value, col_type):
    # NULLs sort first, as in SQL Server
    if value is None:
        return (0, 0)
    if col_type == "nvarchar":
        return (1, value.casefold())
    return (1, int(value))


# ---------------------------------------------------------------- connection

class TdsHandler(socketserver.BaseRequestHandler):
    """One client connection."""

    def setup(self):
        self.catalog = None
        self.logged_in = False
        self.packet_size = PACKET_SIZE
        self.request.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)

    def log(self, text):
        if self.server.verbose:
            print("[%s:%d] %s" % (self.client_address[0], self.client_address[1], text), flush=True)

    def recv_exact(self, count):
        data = bytearray()
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return bytes(data)

    def read_message(self):
        """Reads packets up to the end of a message: returns (type, payload) or None."""
        payload = bytearray()
        msg_type = None
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None
            pkt_type, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            if length < 8:
                return None
            body = self.recv_exact(length - 8)
            if body is None:
                return None
            if msg_type is None:
                msg_type = pkt_type
            payload += body
            if status & STATUS_EOM:
                return msg_type, bytes(payload)

    def send_message(self, payload, pkt_type=PKT_REPLY):
        """Sends payload as one or more packets no larger than the packet size."""
        chunk_size = self.packet_size - 8
        packet_id = 1
        offset = 0
        out = bytearray()
        while True:
            chunk = payload[offset:offset + chunk_size]
            offset += len(chunk)
            last = offset >= len(payload)
            out += struct.pack(">BBHHBB", pkt_type, STATUS_EOM if last else 0x00,
                               len(chunk) + 8, 0x0034, packet_id & 0xFF, 0)
            out += chunk
            packet_id += 1
            if last:
                break
        self.request.sendall(bytes(out))

    def handle(self):
        self.log("connected")
        try:
            while True:
                message = self.read_message()
                if message is None:
                    break
                msg_type, payload = message
                if msg_type == PKT_PRELOGIN:
                    self.on_prelogin(payload)
                elif msg_type == PKT_LOGIN7:
                    if not self.on_login(payload):
                        break
                elif msg_type == PKT_SQL_BATCH and self.logged_in:
                    self.on_batch(payload)
                elif msg_type == PKT_ATTENTION:
                    self.send_message(done_token(DONE_ATTN))
                elif self.logged_in:
                    self.send_message(error_token(SqlError(
                        102, "Only SQL batches of the form SELECT * FROM <table> are supported."))
                        + done_token(DONE_ERROR))
                else:
                    break
        except (ConnectionError, OSError) as ex:
            self.log("connection error: %s" % ex)
        self.log("closed")

    def on_prelogin(self, payload):
        # Options: VERSION, ENCRYPTION (0x02 = not supported), INSTOPT, then terminator.
        options = [
            (0x00, bytes([16, 0, 0x07, 0xD0, 0, 0])),
            (0x01, bytes([0x02])),
            (0x02, bytes([0x00])),
        ]
        offset = len(options) * 5 + 1
        head, data = bytearray(), bytearray()
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(data), len(value))
            data += value
        head += b"\xff"
        self.send_message(bytes(head + data))

    def on_login(self, payload):
        def field(position, password=False):
            offset, length = struct.unpack_from("<HH", payload, position)
            raw = bytearray(payload[offset:offset + length * 2])
            if password:
                for i, value in enumerate(raw):
                    value ^= 0xA5
                    raw[i] = ((value << 4) & 0xF0) | (value >> 4)
            return raw.decode("utf-16-le", errors="replace")

        try:
            requested_size = struct.unpack_from("<I", payload, 8)[0]
            user = field(40)
            password = field(44, password=True)
            database = field(68)
        except struct.error:
            self.send_message(error_token(SqlError(18456, "Login failed.", 14, 1)) + done_token(DONE_ERROR))
            return False
        self.log("LOGIN7 user=%r catalog=%r packet size=%d" % (user, database, requested_size))

        if user != self.server.user or password != self.server.password:
            self.send_message(error_token(SqlError(
                18456, "Login failed for user '%s'." % user, 14, 1)) + done_token(DONE_ERROR))
            return False

        catalog_path = find_entry(self.server.data, database) if database else None
        if catalog_path is None or not os.path.isdir(catalog_path):
            self.send_message(
                error_token(SqlError(4060, "Cannot open database \"%s\" requested by the login. "
                                           "The login failed." % database, 11, 1))
                + error_token(SqlError(18456, "Login failed for user '%s'." % user, 14, 1))
                + done_token(DONE_ERROR))
            return False

        self.catalog = catalog_path
        self.logged_in = True
        reply = (envchange_token(1, os.path.basename(catalog_path), "master")
                 + loginack_token()
                 + envchange_token(4, str(PACKET_SIZE), str(PACKET_SIZE))
                 + done_token(DONE_FINAL))
        self.send_message(reply)
        return True

    def on_batch(self, payload):
        # Skip ALL_HEADERS (its first 4 bytes are its total length), the rest is UTF-16 text.
        if len(payload) >= 4:
            headers_length = struct.unpack_from("<I", payload, 0)[0]
            if 4 <= headers_length <= len(payload):
                payload = payload[headers_length:]
        text = payload.decode("utf-16-le", errors="replace")
        self.log("SQL %r" % text)
        try:
            columns, rows = self.run_select(text)
        except SqlError as err:
            self.send_message(error_token(err) + done_token(DONE_ERROR))
            return
        out = bytearray(colmetadata_token(columns))
        for row in rows:
            out += row_token(columns, row)
        out += done_token(DONE_COUNT, CMD_SELECT, len(rows))
        self.send_message(bytes(out))

    def run_select(self, text):
        match = SELECT_RE.match(text)
        if not match:
            raise SqlError(102, "Incorrect syntax: only SELECT * FROM <table> [ORDER BY ...] is supported.", 15)
        parts = [unbracket(p) for p in PART_RE.findall(match.group(1))]
        table_name = parts[-1]
        # A leading catalog must be the current one; a schema (dbo) is accepted.
        if len(parts) == 3 and parts[0].lower() != os.path.basename(self.catalog).lower():
            raise SqlError(208, "Invalid object name '%s'." % match.group(1).strip())
        path = find_entry(self.catalog, table_name, ".csv")
        if path is None or len(parts) > 3:
            raise SqlError(208, "Invalid object name '%s'." % match.group(1).strip())
        try:
            columns, rows = load_table(path)
        except (OSError, ValueError, StopIteration) as ex:
            raise SqlError(50000, "Cannot read table '%s': %s" % (table_name, ex))

        if match.group(2):
            keys = []
            for item in split_order_by(match.group(2)):
                item_match = ORDER_ITEM_RE.match(item)
                if not item_match:
                    raise SqlError(102, "Incorrect syntax near '%s'." % item.strip(), 15)
                name = unbracket(item_match.group(1))
                index = next((i for i, (col, _) in enumerate(columns) if col.lower() == name.lower()), None)
                if index is None:
                    raise SqlError(207, "Invalid column name '%s'." % name)
                descending = (item_match.group(2) or "").upper() == "DESC"
                keys.append((index, descending))
            # Stable sorts from the last key to the first give the combined order.
            for index, descending in reversed(keys):
                col_type = columns[index][1]
                rows.sort(key=lambda row: sort_key(row[index], col_type), reverse=descending)
        return columns, rows


class TdsServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description="Minimal TDS listener serving tables from CSV files.")
    parser.add_argument("--port", type=int, default=DEFAULT_PORT)
    parser.add_argument("--user", default=DEFAULT_USER)
    parser.add_argument("--password", default=DEFAULT_PASSWORD)
    parser.add_argument("--data", default=os.path.dirname(os.path.abspath(__file__)),
                        help="folder holding one folder of CSV files per catalog")
    parser.add_argument("--quiet", action="store_true", help="do not log connections and queries")
    args = parser.parse_args()

    server = TdsServer(("127.0.0.1", args.port), TdsHandler)
    server.user = args.user
    server.password = args.password
    server.data = os.path.abspath(args.data)
    server.verbose = not args.quiet

    def stop(signum, frame):
        threading.Thread(target=server.shutdown, daemon=True).start()

    signal.signal(signal.SIGTERM, stop)
    print("TDS stand-in listening on 127.0.0.1:%d, data %s" % (args.port, server.data), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
