#!/usr/bin/env python3
"""Stand-in for SQL Server, for running and testing the service and the manager here.

NOT SQL Server: a small TDS 7.4 listener that hands the SQL it receives on to SQLite
(python3's standard sqlite3), one SQLite file per database in a data folder. It does only what
the project's code asks of System.Data.SqlClient: SQL logins, SQL batches, the RPCs
sp_executesql and sp_MShasdbaccess, and the few T-SQL functions the code uses (GETDATE, NEWID,
ISNULL). No TLS, no transactions, no MARS.

Usage:
  python3 tds_server.py --port 14330 --data DIR --user sa --password SECRET \
      [--create lgpd=../../Beltaro.LGPD.Service.Repository/sql/schema.sql]
"""
import argparse
import datetime
import os
import re
import socketserver
import sqlite3
import struct
import uuid

PACKET_SIZE = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
EPOCH = datetime.datetime(1900, 1, 1)
DATE_FORMATS = ('%Y-%m-%d %H:%M:%S.%f', '%Y-%m-%d %H:%M:%S', '%Y-%m-%dT%H:%M:%S', '%Y-%m-%d',
                '%m/%d/%Y %H:%M:%S', '%m/%d/%Y %I:%M:%S %p', '%m/%d/%Y', '%d/%m/%Y %H:%M:%S')


class Bit(int):
    pass


class Guid(uuid.UUID):
    pass


def to_bit(raw):
    return Bit(raw.strip().lower() in (b'1', b'true'))


def to_datetime(raw):
    text = raw.decode('utf-8').strip()
    if not text:
        return EPOCH  # '' into DATETIME is 1900-01-01 00:00, as in SQL Server
    for fmt in DATE_FORMATS:
        try:
            return datetime.datetime.strptime(text, fmt)
        except ValueError:
            pass
    raise ValueError('Conversion failed when converting date and/or time from character string: ' + text)


def bit_value(value):
    if value is None or isinstance(value, int):
        return None if value is None else int(bool(value))
    if str(value).strip().lower() in ('1', 'true', '0', 'false'):
        return int(str(value).strip().lower() in ('1', 'true'))
    raise ValueError("Conversion failed when converting the varchar value '%s' to data type bit." % value)


def datetime_value(value):
    return None if value is None else to_datetime(str(value).encode('utf-8')).strftime('%Y-%m-%d %H:%M:%S.%f')[:-3]


# Result values are typed by the declared type of the schema's columns.
sqlite3.register_converter('BIT', to_bit)
sqlite3.register_converter('DATETIME', to_datetime)
sqlite3.register_converter('UNIQUEIDENTIFIER', lambda raw: Guid(raw.decode('utf-8')))
for _name in ('VARCHAR', 'NVARCHAR', 'CHAR', 'NCHAR', 'TEXT'):
    sqlite3.register_converter(_name, lambda raw: raw.decode('utf-8'))


class SqlError(Exception):
    def __init__(self, number, message, severity=16):
        Exception.__init__(self, message)
        self.number, self.severity = number, severity


def split_statements(sql):
    """Splits a batch on ';' and on GO lines, outside quotes."""
    parts, current, quote = [], [], None
    for ch in sql:
        if quote:
            quote = None if ch == quote else quote
        elif ch in "'\"[":
            quote = ']' if ch == '[' else ch
        elif ch == ';':
            parts.append(''.join(current))
            current = []
            continue
        current.append(ch)
    parts.append(''.join(current))
    result = []
    for part in parts:
        result.extend(re.split(r'(?im)^\s*GO\s*$', part))
    return [p for p in result if p.strip()]


def translate(sql):
    """The T-SQL that the code uses and SQLite reads otherwise."""
    sql = re.sub(r'(?i)\(\s*MAX\s*\)', '', sql)  # VARCHAR(MAX)
    return re.sub(r'(?i)\bISNULL\s*\(', 'IFNULL(', sql)


# ---------------------------------------------------------------- encoding helpers

def b_varchar(text):
    data = text.encode('utf-16-le')
    return bytes([len(text)]) + data


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def env_change(kind, new, old=b''):
    body = bytes([kind]) + new + old
    return b'\xE3' + struct.pack('<H', len(body)) + body


def done(token=0xFD, status=0, curcmd=0, count=0):
    return bytes([token]) + struct.pack('<HHQ', status, curcmd, count)


def error_token(number, message, severity, server='stub'):
    body = (struct.pack('<iBB', number, 1, severity) + us_varchar(message) + b_varchar(server)
            + b_varchar('') + struct.pack('<i', 1))
    return b'\xAA' + struct.pack('<H', len(body)) + body


def column_kind(values):
    sample = next((v for v in values if v is not None), None)
    if isinstance(sample, Bit):
        return 'bit'
    if isinstance(sample, datetime.datetime):
        return 'datetime'
    if isinstance(sample, uuid.UUID):
        return 'guid'
    if isinstance(sample, int):
        return 'bigint' if any(v is not None and not -2**31 <= v < 2**31 for v in values) else 'int'
    return 'nvarchar'


TYPE_INFO = {
    'int': b'\x26\x04', 'bigint': b'\x26\x08', 'bit': b'\x68\x01', 'datetime': b'\x6F\x08',
    'guid': b'\x24\x10',
    'nvarchar': b'\xE7\xFF\xFF' + COLLATION,
}


def col_metadata(names, kinds):
    out = b'\x81' + struct.pack('<H', len(names))
    for name, kind in zip(names, kinds):
        out += struct.pack('<IH', 0, 0x0009) + TYPE_INFO[kind] + b_varchar(name)  # nullable, updatable unknown
    return out


def plp(data):
    if data is None:
        return b'\xFF' * 8
    out = struct.pack('<Q', len(data))
    if data:
        out += struct.pack('<I', len(data)) + data
    return out + b'\x00\x00\x00\x00'


def encode_value(kind, value):
    if kind == 'nvarchar':
        return plp(None if value is None else str(value).encode('utf-16-le'))
    if value is None:
        return b'\x00'
    if kind == 'int':
        return b'\x04' + struct.pack('<i', int(value))
    if kind == 'bigint':
        return b'\x08' + struct.pack('<q', int(value))
    if kind == 'bit':
        return b'\x01' + bytes([1 if value else 0])
    if kind == 'guid':
        return b'\x10' + value.bytes_le
    delta = value - EPOCH
    ticks = round((delta.seconds + delta.microseconds / 1e6) * 300)
    return b'\x08' + struct.pack('<iI', delta.days, ticks)


def result_set(names, rows):
    kinds = [column_kind([row[i] for row in rows]) for i in range(len(names))]
    out = col_metadata(names, kinds)
    for row in rows:
        out += b'\xD1' + b''.join(encode_value(k, v) for k, v in zip(kinds, row))
    return out


# ---------------------------------------------------------------- request decoding

class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def u8(self):
        return self.take(1)[0]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def b_varchar(self):
        return self.take(self.u8() * 2).decode('utf-16-le')

    def plp(self):
        total = self.unpack('<Q')
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b''
        while True:
            size = self.unpack('<I')
            if size == 0:
                return out
            out += self.take(size)


def read_type_value(r):
    """Reads a parameter's TYPE_INFO and value: nvarchar, int, bit and datetime, as SqlClient sends them."""
    t = r.u8()
    if t in (0x26, 0x68, 0x6F):  # INTN BITN DATETIMN
        r.u8()
        size = r.u8()
        raw = r.take(size)
        if size == 0:
            return None
        if t == 0x26:
            return int.from_bytes(raw, 'little', signed=True)
        if t == 0x68:
            return 1 if raw[0] else 0
        days, ticks = struct.unpack('<iI', raw)
        value = EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
        return value.strftime('%Y-%m-%d %H:%M:%S.%f')[:-3]
    if t == 0xE7:  # NVARCHAR
        maxlen = r.unpack('<H')
        r.take(5)
        if maxlen == 0xFFFF:
            raw = r.plp()
        else:
            size = r.unpack('<H')
            raw = None if size == 0xFFFF else r.take(size)
        return None if raw is None else raw.decode('utf-16-le')
    raise SqlError(8009, 'Tipo de parâmetro não suportado pelo stand-in: 0x%02X' % t)


# ---------------------------------------------------------------- server

class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True

    def __init__(self, address, options):
        socketserver.ThreadingTCPServer.__init__(self, address, Session)
        self.options = options
        os.makedirs(options.data, exist_ok=True)
        self.connect('master').close()
        for spec in options.create or []:
            name, script = spec.split('=', 1)
            if not os.path.exists(self.path(name)):
                with open(script, encoding='utf-8') as f:
                    statements = split_statements(f.read())
                db = self.connect(name)
                try:
                    for statement in statements:
                        db.execute(translate(statement))
                    self.add_conversions(db)
                except Exception:
                    db.close()
                    os.remove(self.path(name))
                    raise
                db.close()

    @staticmethod
    def add_conversions(db):
        """Triggers that convert what is written into BIT and DATETIME columns as SQL Server does."""
        tables = [r[0] for r in db.execute("select name from sqlite_master where type = 'table'")]
        for table in tables:
            sets = ['[%s] = TSQL_%s([%s])' % (c[1], c[2].upper(), c[1]) for c in db.execute('pragma table_info([%s])' % table)
                    if c[2].upper() in ('BIT', 'DATETIME')]
            for event in ('INSERT', 'UPDATE') if sets else ():
                db.execute('CREATE TRIGGER [%s_%s] AFTER %s ON [%s] BEGIN UPDATE [%s] SET %s WHERE rowid = NEW.rowid; END'
                           % (table, event, event, table, table, ', '.join(sets)))

    def path(self, name):
        return os.path.join(self.options.data, name.lower() + '.db')

    def databases(self):
        return sorted(f[:-3] for f in os.listdir(self.options.data) if f.endswith('.db'))

    def connect(self, name):
        db = sqlite3.connect(self.path(name), detect_types=sqlite3.PARSE_DECLTYPES,
                             check_same_thread=False, timeout=30, isolation_level=None)
        db.create_function('GETDATE', 0, lambda: datetime.datetime.now().strftime('%Y-%m-%d %H:%M:%S.%f')[:-3])
        db.create_function('NEWID', 0, lambda: str(uuid.uuid4()).upper())
        db.create_function('TSQL_BIT', 1, bit_value)
        db.create_function('TSQL_DATETIME', 1, datetime_value)
        return db


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.db = None
        try:
            while True:
                kind, data = self.receive()
                if kind is None:
                    return
                if kind == 0x12:
                    self.send(self.prelogin())
                elif kind == 0x10:
                    reply, ok = self.login(data)
                    self.send(reply)
                    if not ok:
                        return
                elif kind == 0x01:
                    self.send(self.run_batch(data))
                elif kind == 0x03:
                    self.send(self.run_rpc(data))
                elif kind == 0x06:
                    self.send(done(status=0x20))
                else:
                    self.send(error_token(40000, 'Pacote TDS não suportado: %d' % kind, 16) + done(status=2))
        except (ConnectionError, OSError):
            pass
        finally:
            if self.db:
                self.db.close()

    def receive(self):
        message, kind = b'', None
        while True:
            header = self.read_exact(8)
            if header is None:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack('>H', header[2:4])[0]
            message += self.read_exact(length - 8) or b''
            if status & 0x01:
                return kind, message

    def read_exact(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def send(self, payload):
        size = PACKET_SIZE - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        for number, chunk in enumerate(chunks, 1):
            last = number == len(chunks)
            header = struct.pack('>BBHHBB', 0x04, 1 if last else 0, len(chunk) + 8, 0, number % 256, 0)
            self.request.sendall(header + chunk)

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'),
                   (0x03, b''), (0x04, b'\x00')]
        offset = len(options) * 5 + 1
        head, body = b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xFF' + body

    def login(self, data):
        def field(pos):
            offset, length = struct.unpack('<HH', data[pos:pos + 4])
            return data[offset:offset + length * 2]
        user = field(40).decode('utf-16-le')
        password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44)).decode('utf-16-le')
        database = field(68).decode('utf-16-le') or 'master'
        options = self.server.options
        if user != options.user or password != options.password:
            return error_token(18456, "Login failed for user '%s'." % user, 14) + done(status=2), False
        if database.lower() not in self.server.databases():
            message = 'Cannot open database "%s" requested by the login. The login failed.' % database
            return error_token(4060, message, 11) + done(status=2), False
        self.db = self.server.connect(database)
        reply = (env_change(1, b_varchar(database), b_varchar('master'))
                 + env_change(7, bytes([5]) + COLLATION, b'\x00')
                 + env_change(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE))))
        ack = b'\x01' + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar('Microsoft SQL Server') + bytes([15, 0, 7, 0xD0])
        reply += b'\xAD' + struct.pack('<H', len(ack)) + ack
        return reply + done(), True

    def execute(self, sql, params={}, token=0xFD, final=True):
        """Runs each statement of the text; answers result sets and DONE tokens."""
        out = b''
        statements = split_statements(sql)
        try:
            for index, statement in enumerate(statements):
                more = 0x01 if (index + 1 < len(statements) or not final) else 0
                statement = translate(statement)
                cursor = self.db.execute(statement, {k.lstrip('@'): v for k, v in params.items()})
                if cursor.description:
                    rows = cursor.fetchall()
                    out += result_set([d[0] for d in cursor.description], rows)
                    out += done(token, 0x10 | more, 0xC1, len(rows))
                else:
                    out += done(token, 0x10 | more, 0xC3, max(cursor.rowcount, 0))
        except (sqlite3.Error, ValueError, SqlError) as ex:
            number = getattr(ex, 'number', 50000)
            out += error_token(number, str(ex), 16) + done(token, 0x02 | (0 if final else 1))
        return out or done(token)

    def run_batch(self, data):
        skip = struct.unpack('<I', data[:4])[0]
        return self.execute(data[skip:].decode('utf-16-le'))

    def run_rpc(self, data):
        r = Reader(data, struct.unpack('<I', data[:4])[0])
        size = r.unpack('<H')
        name = str(r.unpack('<H')) if size == 0xFFFF else r.take(size * 2).decode('utf-16-le')
        r.take(2)
        params = []
        try:
            while r.pos < len(r.data):
                param = r.b_varchar()
                r.u8()
                params.append((param, read_type_value(r)))
        except SqlError as ex:
            return error_token(ex.number, str(ex), 16) + done(0xFE, 0x02)
        status = struct.pack('<i', 0)
        if name.lower().endswith('sp_mshasdbaccess'):
            out = result_set(['dbname', 'owner'], [(db, 'dbo') for db in self.server.databases()])
            return out + done(0xFF, 0x11, 0xC1, len(self.server.databases())) + b'\x79' + status + done(0xFE)
        if name == '10' or name.lower().endswith('sp_executesql'):
            values = dict(params[2:]) if len(params) > 2 else {}
            return self.execute(params[0][1], values, 0xFF, final=False) + b'\x79' + status + done(0xFE)
        return error_token(2812, "Could not find stored procedure '%s'." % name, 16) + done(0xFE, 0x02)


def main():
    parser = argparse.ArgumentParser(description='SQL Server stand-in over SQLite')
    parser.add_argument('--port', type=int, default=14330)
    parser.add_argument('--data', required=True, help='folder of the SQLite databases')
    parser.add_argument('--user', default='sa')
    parser.add_argument('--password', required=True)
    parser.add_argument('--create', action='append', metavar='DB=SCRIPT.sql',
                        help='creates DB from the T-SQL script when it does not exist yet')
    options = parser.parse_args()
    server = Server(('127.0.0.1', options.port), options)
    print('SQL Server stand-in listening on 127.0.0.1,%d' % options.port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
