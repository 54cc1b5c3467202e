#!/usr/bin/env python3
"""SQL Server stand-in: no SQL Server, just enough TDS 7.4 (unencrypted, on 127.0.0.1) for
System.Data.SqlClient to call the procedures of sql/TerritorySearch.sql, run with stubs/northwind.sql
on an in-memory SQLite database. Alone it serves and prints the connection string; with CMD ARGS it
serves while CMD runs with it in NORTHWIND_CONNECTION, and exits with CMD's code."""
import datetime, os, re, socketserver, sqlite3, struct, subprocess, sys, threading

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EPOCH = datetime.datetime(1900, 1, 1)
COLLATION = bytes.fromhex('0904d00034')
NVARCHAR, INTN, DATETIMN, TVP = 0xE7, 0x26, 0x6F, 0xF3
sqlite3.register_converter('datetime', lambda b: datetime.datetime.fromisoformat(b.decode()))
db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None, detect_types=sqlite3.PARSE_DECLTYPES)
db.create_function('CONCAT', -1, lambda *a: ''.join('' if v is None else str(v) for v in a))
lock = threading.Lock()
types, procs = {}, {}  # table type name -> column list; procedure name -> ({parameter: type}, body)


def load(path):
    with open(os.path.join(ROOT, path)) as f:
        for batch in re.split(r'^\s*GO\s*$', f.read(), flags=re.M | re.I):
            t = re.search(r'^CREATE\s+TYPE\s+(\w+)\s+AS\s+TABLE\s*(\(.*\))', batch, re.M | re.I | re.S)
            p = re.search(r'^CREATE\s+PROC(?:EDURE)?\s+(\w+)(.*?)\bAS\b(.*)', batch, re.M | re.I | re.S)
            if t:
                types[t[1].lower()] = t[2]
            elif p:
                procs[p[1].lower()] = (dict(re.findall(r'@(\w+)\s+(\w+)', p[2])), p[3])
            else:
                db.executescript(batch)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize('<' + fmt)))[0]

    def text(self, chars):
        return self.take(2 * chars).decode('utf-16-le')

    def type_info(self):
        kind = self.unpack('B')
        if kind == NVARCHAR:
            size = self.unpack('H')
            self.take(5)  # collation
            return kind, size
        return kind, 0 if kind == TVP else self.unpack('B')

    def value(self, kind, size):
        if kind == TVP:  # an empty three-part type name, then per column its TYPE_INFO, then the rows
            self.take(3)
            columns = []
            for _ in range(self.unpack('H')):
                self.take(6)  # user type, flags
                columns.append(self.type_info())
                self.take(1)  # empty column name
            self.take(1)  # end of metadata
            rows = []
            while self.unpack('B') == 1:
                rows.append([self.value(*c) for c in columns])
            return rows
        if kind == NVARCHAR and size < 0xFFFF:
            n = self.unpack('H')
            return None if n == 0xFFFF else self.text(n // 2)
        if kind == NVARCHAR:  # PLP: total length, then chunks up to an empty one
            if self.unpack('Q') == 2 ** 64 - 1:
                return None
            raw = b''
            while n := self.unpack('I'):
                raw += self.take(n)
            return raw.decode('utf-16-le')
        raw = self.take(self.unpack('B'))
        if not raw:
            return None
        if kind == DATETIMN:
            days, ticks = struct.unpack('<iI', raw)
            return str(EPOCH + datetime.timedelta(days=days, seconds=ticks / 300))
        return int.from_bytes(raw, 'little', signed=True)


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def done(token, status, count=0):
    return struct.pack('<BHHQ', token, status, 0, count)


def error(message):
    body = struct.pack('<iBBH', 50000, 1, 16, len(message)) + message.encode('utf-16-le')
    body += b_varchar('stand-in') + b_varchar('') + struct.pack('<i', 0)
    return struct.pack('<BH', 0xAA, len(body)) + body


# PRELOGIN: VERSION, then ENCRYPTION = 2 (not supported). LOGIN7: the collation, LOGINACK for TDS 7.4, DONE.
PRELOGIN = bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2])
ENV = b'\x07\x05' + COLLATION + b'\x00'
ACK = b'\x01' + bytes.fromhex('74000004') + b_varchar('stand-in') + bytes([16, 0, 0, 0])
LOGIN = struct.pack('<BH', 0xE3, len(ENV)) + ENV + struct.pack('<BH', 0xAD, len(ACK)) + ACK + done(0xFD, 0)


def encode(kind, v):
    if v is None:
        return b'\xff\xff' if kind == NVARCHAR else b'\0'
    if kind == INTN:
        return struct.pack('<Bi', 4, v)
    if kind == DATETIMN:
        d = v - EPOCH
        return struct.pack('<BiI', 8, d.days, round(d.seconds * 300 + d.microseconds * 3 / 10000))
    raw = str(v).encode('utf-16-le')
    return struct.pack('<H', len(raw)) + raw


def result_set(cursor):
    rows = cursor.fetchall()
    out = struct.pack('<BH', 0x81, len(cursor.description))
    kinds = []
    for i, column in enumerate(cursor.description):
        v = next((row[i] for row in rows if row[i] is not None), '')
        kind = INTN if isinstance(v, int) else DATETIMN if isinstance(v, datetime.datetime) else NVARCHAR
        info = struct.pack('<H', 8000) + COLLATION if kind == NVARCHAR else bytes([4 if kind == INTN else 8])
        out += struct.pack('<IHB', 0, 9, kind) + info + b_varchar(column[0])
        kinds.append(kind)
    for row in rows:
        out += b'\xd1' + b''.join(encode(k, v) for k, v in zip(kinds, row))
    return out + done(0xFF, 0x11, len(rows))


def call(data):
    r = Reader(data)
    r.take(r.unpack('I') - 4)  # ALL_HEADERS
    name = r.text(r.unpack('H'))
    r.take(2)  # option flags
    args = {}
    while r.pos < len(data):
        parameter = r.text(r.unpack('B'))[1:]
        r.take(1)  # status
        args[parameter] = r.value(*r.type_info())
    if name.lower() not in procs:
        raise LookupError(f"Could not find stored procedure '{name}'.")
    parameters, body = procs[name.lower()]
    tables = [p for p, t in parameters.items() if t.lower() in types]
    try:
        for p in tables:  # a table-valued parameter becomes a temporary table of its type's columns
            db.execute(f'CREATE TEMP TABLE {p} {types[parameters[p].lower()]}')
            for row in args.get(p, []):
                db.execute(f'INSERT INTO {p} VALUES ({", ".join("?" * len(row))})', row)
            body = re.sub(rf'@{p}\b', p, body)
        out = b''
        for statement in filter(str.strip, body.split(';')):
            cursor = db.execute(statement, args)
            if cursor.description:
                out += result_set(cursor)
        return out
    finally:
        for p in tables:
            db.execute(f'DROP TABLE temp.{p}')


def rpc(data):
    with lock:
        try:
            return call(data) + done(0xFE, 0)
        except Exception as e:
            return error(str(e)) + done(0xFE, 2)


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            kind, status, data = 0, 0, b''
            while not status & 1:  # read packets until end of message
                head = self.rfile.read(8)
                if len(head) < 8:
                    return
                kind, status, size = struct.unpack('>BBH', head[:4])
                data += self.rfile.read(size - 8)
            reply = rpc(data) if kind == 3 else {0x12: PRELOGIN, 0x10: LOGIN}[kind]
            for i in range(0, len(reply), 4088):
                chunk = reply[i:i + 4088]
                self.wfile.write(struct.pack('>BBHHBB', 4, i + 4088 >= len(reply), len(chunk) + 8, 0, 1, 0) + chunk)


if __name__ == '__main__':
    load('stubs/northwind.sql')
    load('sql/TerritorySearch.sql')
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', 0), Handler)
    connection = (f'Data Source=127.0.0.1,{server.server_address[1]};Initial Catalog=Northwind;'
                  'User ID=northwind;Password=northwind')
    if len(sys.argv) < 2:
        print(connection, flush=True)
        server.serve_forever()
    threading.Thread(target=server.serve_forever, daemon=True).start()
    sys.exit(subprocess.call(sys.argv[1:], env=dict(os.environ, NORTHWIND_CONNECTION=connection)))
