#!/usr/bin/env python3
"""Stand-in for the store's SQL Server: not SQL Server, but a small TDS server on 127.0.0.1 that
lets System.Data.SqlClient talk to an SQLite database built from a data script, so the project's
own SQL runs unchanged. It answers PRELOGIN without encryption, accepts any LOGIN7, and runs each
SQL batch and each sp_executesql call (with its NVARCHAR and INT parameters) on the database,
returning the real rows with their column names; an SQLite error comes back as an SQL error.

    python3 stubs/tdsserver.py <port> <data.sql>
"""
import socketserver, sqlite3, struct, sys, threading

LOCK = threading.Lock()
DATABASE = None
COLLATION = b"\x09\x04\xd0\x00\x34"


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def done(token, status, count=0, command=0xC1):
    return struct.pack("<BHHQ", token, status, command, count)


def error(message):
    body = struct.pack("<iBB", 50000, 1, 16) + struct.pack("<H", len(message)) + message.encode("utf-16-le")
    body += b_varchar("tdsserver") + b_varchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def result(columns, rows):
    """COLMETADATA and ROW tokens: whole numbers as INT(8), everything else as NVARCHAR."""
    numeric = [all(isinstance(r[i], int) for r in rows if r[i] is not None) and any(r[i] is not None for r in rows)
               for i in range(len(columns))]
    out = struct.pack("<BH", 0x81, len(columns))
    for name, isint in zip(columns, numeric):
        out += struct.pack("<IH", 0, 1) + (b"\x26\x08" if isint else b"\xe7" + struct.pack("<H", 8000) + COLLATION)
        out += b_varchar(name)
    for row in rows:
        out += b"\xd1"
        for value, isint in zip(row, numeric):
            if value is None:
                out += b"\x00" if isint else b"\xff\xff"
            elif isint:
                out += b"\x08" + struct.pack("<q", value)
            else:
                data = str(value).encode("utf-16-le")
                out += struct.pack("<H", len(data)) + data
    return out


def execute(sql, parameters, in_procedure):
    """Runs the SQL on the database; the tokens of its result, ended by DONE or DONEINPROC."""
    token = 0xFF if in_procedure else 0xFD
    try:
        with LOCK:
            cursor = DATABASE.execute(sql, parameters)
            rows = cursor.fetchall()
            DATABASE.commit()
        if cursor.description is None:
            return done(token, 0x10, max(cursor.rowcount, 0), 0)
        return result([d[0] for d in cursor.description], rows) + done(token, 0x10, len(rows))
    except sqlite3.Error as ex:
        return error(str(ex)) + done(token, 0x02)


def skip_all_headers(data):
    return struct.unpack_from("<I", data, 0)[0]


def read_parameter(data, pos):
    name_length = data[pos]
    name = data[pos + 1:pos + 1 + 2 * name_length].decode("utf-16-le")
    pos += 1 + 2 * name_length + 1
    kind = data[pos]
    if kind in (0xE7, 0xEF):
        max_length = struct.unpack_from("<H", data, pos + 1)[0]
        pos += 3 + 5
        if max_length == 0xFFFF:
            total = struct.unpack_from("<Q", data, pos)[0]
            pos += 8
            chunks = b""
            while total != 0xFFFFFFFFFFFFFFFF:
                size = struct.unpack_from("<I", data, pos)[0]
                pos += 4
                if size == 0:
                    break
                chunks += data[pos:pos + size]
                pos += size
            return name, (None if total == 0xFFFFFFFFFFFFFFFF else chunks.decode("utf-16-le")), pos
        size = struct.unpack_from("<H", data, pos)[0]
        pos += 2
        if size == 0xFFFF:
            return name, None, pos
        return name, data[pos:pos + size].decode("utf-16-le"), pos + size
    if kind == 0x26:
        size = data[pos + 2]
        value = int.from_bytes(data[pos + 3:pos + 3 + size], "little", signed=True) if size else None
        return name, value, pos + 3 + size
    raise ValueError("parameter type 0x%02X not supported" % kind)


def rpc(data):
    pos = skip_all_headers(data)
    if struct.unpack_from("<H", data, pos)[0] == 0xFFFF:
        procedure = struct.unpack_from("<H", data, pos + 2)[0]
        pos += 4
    else:
        length = struct.unpack_from("<H", data, pos)[0]
        procedure = data[pos + 2:pos + 2 + 2 * length].decode("utf-16-le").lower()
        pos += 2 + 2 * length
    pos += 2
    values = []
    while pos < len(data):
        name, value, pos = read_parameter(data, pos)
        values.append((name, value))
    if procedure not in (10, "sp_executesql"):
        body = error("only sp_executesql is supported") + done(0xFF, 0x02)
    else:
        parameters = {name.lstrip("@"): value for name, value in values[2:]}
        body = execute(values[0][1], parameters, True)
    return body + struct.pack("<Bi", 0x79, 0) + done(0xFE, 0)


def prelogin():
    options = [(0x00, b"\x0f\x00\x07\xd0\x00\x00"), (0x01, b"\x02"), (0x02, b"\x00"), (0x03, b""), (0x04, b"\x00")]
    offset = 5 * len(options) + 1
    head, body = b"", b""
    for token, value in options:
        head += struct.pack(">BHH", token, offset + len(body), len(value))
        body += value
    return head + b"\xff" + body


def login_ack():
    ack = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("tdsserver") + b"\x0f\x00\x07\xd0"
    changes = b""
    for change in (b"\x01" + b_varchar("Openstore") + b_varchar("master"), b"\x07\x05" + COLLATION + b"\x00"):
        changes += struct.pack("<BH", 0xE3, len(change)) + change
    return changes + struct.pack("<BH", 0xAD, len(ack)) + ack + done(0xFD, 0)


class Handler(socketserver.BaseRequestHandler):
    def receive(self):
        message, kind = b"", None
        while True:
            header = self.read(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            message += self.read(length - 8) or b""
            if status & 0x01:
                return kind, message

    def read(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        packet_id = 1
        for start in range(0, max(len(payload), 1), 4088):
            chunk = payload[start:start + 4088]
            last = start + 4088 >= len(payload)
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(chunk) + 8, 0, packet_id % 256, 0) + chunk)
            packet_id += 1

    def handle(self):
        while True:
            kind, message = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                self.send(prelogin())
            elif kind == 0x10:
                self.send(login_ack())
            elif kind == 0x01:
                self.send(execute(message[skip_all_headers(message):].decode("utf-16-le"), {}, False))
            elif kind == 0x03:
                self.send(rpc(message))
            elif kind == 0x06:
                self.send(done(0xFD, 0x20))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    DATABASE = sqlite3.connect(":memory:", check_same_thread=False)
    with open(sys.argv[2]) as script:
        DATABASE.executescript(script.read())
    with Server(("127.0.0.1", int(sys.argv[1])), Handler) as server:
        print("tdsserver listening on 127.0.0.1:%s" % sys.argv[1], flush=True)
        server.serve_forever()
