#!/usr/bin/env python3
"""Stand-in for the ERP's Microsoft SQL Server (not the real server).

Speaks enough TDS 7.4 for System.Data.SqlClient: PRELOGIN (encryption NOT_SUP, so no TLS),
LOGIN7, SQL batches and RPC calls (sp_executesql and stored procedures, output parameters).
The ERP's tables live in an SQLite file; every statement received is run there, with only
what SQLite lacks rewritten (with (nolock), top N, isnull, dbo.). The stored procedures and
functions that the parcels library calls are written below over those tables; the ones that
on the real server ask the couriers (labels, protocol, point lists) serve what the tables hold.

Usage: sqlserver.py DB_FILE [PORT]   (listens on 127.0.0.1, port 1433 by default)
"""
import re
import socketserver
import sqlite3
import struct
import sys

# Polish_CI_AS: LCID 0x0415 with ignore case, kana and width; varchar travels in cp1250.
COLLATION = struct.pack('<I', 0x0415 | 0x00D00000) + b'\x00'
VARCHAR_CODEC = 'cp1250'
PLP_NULL = 0xFFFFFFFFFFFFFFFF

INTN, FLTN, BITN = 0x26, 0x6D, 0x68
NVARCHAR, NCHAR, BIGVARCHAR, BIGCHAR = 0xE7, 0xEF, 0xA7, 0xAF
BIGVARBINARY, BIGBINARY = 0xA5, 0xAD


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16le')


def us_varchar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16le')


def done(token=0xFD, status=0, rows=0, command=0xC1):
    """DONE, DONEINPROC or DONEPROC; SqlClient counts rows only of a command other than SELECT (0xC1)."""
    return struct.pack('<BHHQ', token, status, command, rows)


def plp(data):
    if data is None:
        return struct.pack('<Q', PLP_NULL)
    chunk = struct.pack('<I', len(data)) + data if data else b''
    return struct.pack('<Q', len(data)) + chunk + b'\x00\x00\x00\x00'


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        part = self.data[self.pos:self.pos + n]
        self.pos += n
        return part

    def unpack(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize('<' + fmt)))[0]

    def plp(self):
        total = self.unpack('Q')
        if total == PLP_NULL:
            return None
        out = b''
        while True:
            n = self.unpack('I')
            if n == 0:
                return out
            out += self.take(n)


class Param:
    """One RPC parameter: its TYPE_INFO is kept so that an output value goes back in it."""

    def __init__(self, r):
        self.name = r.take(r.unpack('B') * 2).decode('utf-16le')
        self.output = bool(r.unpack('B') & 0x01)
        self.type = r.unpack('B')
        if self.type in (INTN, FLTN, BITN):
            self.size = r.unpack('B')
            n = r.unpack('B')
            raw = r.take(n)
            self.value = None if n == 0 else (
                struct.unpack('<d' if n == 8 else '<f', raw)[0] if self.type == FLTN
                else int.from_bytes(raw, 'little', signed=True))
        elif self.type in (NVARCHAR, NCHAR, BIGVARCHAR, BIGCHAR, BIGVARBINARY, BIGBINARY):
            self.size = r.unpack('H')
            if self.type not in (BIGVARBINARY, BIGBINARY):
                r.take(5)
            if self.size == 0xFFFF:
                raw = r.plp()
            else:
                n = r.unpack('H')
                raw = None if n == 0xFFFF else r.take(n)
            self.value = self.decode(raw)
        else:
            raise ValueError('parameter type 0x%02X is not served' % self.type)

    def decode(self, raw):
        if raw is None or self.type in (BIGVARBINARY, BIGBINARY):
            return raw
        return raw.decode('utf-16le' if self.type in (NVARCHAR, NCHAR) else VARCHAR_CODEC)

    def return_value(self, ordinal, value):
        head = struct.pack('<BH', 0xAC, ordinal) + b_varchar(self.name) + b'\x01' + struct.pack('<IHB', 0, 0x0001, self.type)
        if self.type in (INTN, FLTN, BITN):
            if value is None:
                return head + bytes([self.size, 0])
            fmt = {INTN: {1: '<b', 2: '<h', 4: '<i', 8: '<q'}[self.size], FLTN: '<d' if self.size == 8 else '<f', BITN: '<B'}[self.type]
            return head + bytes([self.size, self.size]) + struct.pack(fmt, value)
        head += struct.pack('<H', self.size) + (b'' if self.type in (BIGVARBINARY, BIGBINARY) else COLLATION)
        if isinstance(value, str):
            value = value.encode('utf-16le' if self.type in (NVARCHAR, NCHAR) else VARCHAR_CODEC)
            if self.size != 0xFFFF:
                value = value[:self.size]
        if self.size == 0xFFFF:
            return head + plp(value)
        return head + (struct.pack('<H', 0xFFFF) if value is None else struct.pack('<H', len(value)) + value)


def result_set(names, rows):
    """COLMETADATA and ROW tokens; a column's type follows its first non-NULL value."""
    kinds = []
    meta = struct.pack('<BH', 0x81, len(names))
    for i, name in enumerate(names):
        sample = next((row[i] for row in rows if row[i] is not None), None)
        kind = {int: 'i', float: 'f', bytes: 'b'}.get(type(sample), 's')
        kinds.append(kind)
        info = {'i': bytes([INTN, 8]), 'f': bytes([FLTN, 8]), 'b': bytes([BIGVARBINARY, 0xFF, 0xFF]),
                's': bytes([NVARCHAR, 0xFF, 0xFF]) + COLLATION}[kind]
        meta += struct.pack('<IH', 0, 0x0001) + info + b_varchar(name or '')
    out = [meta]
    for row in rows:
        out.append(b'\xD1')
        for kind, v in zip(kinds, row):
            if kind in 'if':
                out.append(b'\x00' if v is None else b'\x08' + struct.pack('<q' if kind == 'i' else '<d', v))
            else:
                out.append(plp(None if v is None else v if isinstance(v, bytes) else str(v).encode('utf-16le')))
    return b''.join(out)


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + us_varchar(message) + b_varchar('PACZKI-STUB') + b_varchar('') + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def to_sqlite(sql):
    sql = re.sub(r'with\s*\(\s*nolock\s*\)', '', sql, flags=re.I)
    sql = re.sub(r'\bdbo\.', '', sql, flags=re.I)
    sql = re.sub(r'\bisnull\s*\(', 'ifnull(', sql, flags=re.I)
    top = re.search(r'\btop\s+(\d+)\s+', sql, flags=re.I)
    if top:
        sql = sql[:top.start()] + sql[top.end():].rstrip().rstrip(';') + ' limit ' + top.group(1)
    return sql


# ---- the ERP's functions and procedures, written from the parcels library's calls ----

def one(db, sql, *args):
    row = db.execute(sql, args).fetchone()
    return None if row is None else row[0]


def KS_PodajWartoscParamPaczek(db, id_firmy, kod_parametru):
    return one(db, 'select WARTOSC from AUK_PACZKA_PARAMETRY where ID_FIRMY = ? and KOD_PARAMETRU = ?', id_firmy, kod_parametru)


def AP_Func_PobierzParamKonf(db, typ, id_obiektu, kod, id_firmy):
    return one(db, 'select WARTOSC from PARAM_KONF where TYP = ? and ID_OBIEKTU = ? and KOD = ? and ID_FIRMY = ?', typ, id_obiektu, kod, id_firmy)


def RM_ZapiszParamKonf(db, p):
    db.execute('insert into PARAM_KONF (TYP, ID_OBIEKTU, KOD, WARTOSC, ID_FIRMY) values (?, ?, ?, ?, ?) '
               'on conflict (TYP, ID_OBIEKTU, KOD, ID_FIRMY) do update set WARTOSC = excluded.WARTOSC',
               (p['typ'], p['idobiektu'], p['kod'], p['wartosc'], p['id_firmy']))
    return [], {}


def KS_ListaPaczekDoPobraniaEtykiety(db, p):
    cur = db.execute('select p.ID_PACZKI, p.KOD_OPERATORA, p.KONTRAHENT, p.NR_PACZKI, p.ID_WYSLANE, p.DATA_NADANIA '
                     'from AUK_PACZKA p inner join ZAZNACZONE z on z.ID = p.ID_PACZKI and z.ID_SESJI = ? '
                     'where p.ID_OBIEKTU = ? order by p.ID_PACZKI', (p['id_uzytkownika'], p['id_obiektu']))
    return [([d[0] for d in cur.description], cur.fetchall())], {}


def AUK_PobierzEtykiete(db, p):
    """Parcel id 0 asks for one combined label of the user's marked parcels: their labels joined."""
    if p['id_paczki'] == 0:
        rows = db.execute('select p.ETYKIETA, p.FORMAT_ETYKIETY from AUK_PACZKA p inner join ZAZNACZONE z '
                          'on z.ID = p.ID_PACZKI and z.ID_SESJI = ? where p.ID_FIRMY = ? and p.ETYKIETA is not null '
                          'order by p.ID_PACZKI', (p['id_uzytkownika'], p['id_firmy'])).fetchall()
    else:
        rows = db.execute('select ETYKIETA, FORMAT_ETYKIETY from AUK_PACZKA where ID_PACZKI = ? and ID_FIRMY = ? '
                          'and ETYKIETA is not null', (p['id_paczki'], p['id_firmy'])).fetchall()
    if not rows:
        return [], {'paczka': None, 'formatetykiety': None}
    return [], {'paczka': b''.join(r[0] for r in rows), 'formatetykiety': rows[0][1]}


def AUK_PobierzProtokolOdbioru(db, p):
    protokol = one(db, 'select PROTOKOL from STUB_PROTOKOL where ID_FIRMY = ? and ID_OBIEKTU = ? '
                       "and (? = '' or KOD_OPERATORA = ?) order by DATA desc limit 1",
                   p['id_firmy'], p['id_obiektu'], p['kod_operatora'], p['kod_operatora'])
    return [], {'protokol': protokol}


def AUK_SynchronizujListePaczkomatow(db, p):
    """The courier's current point list stands in STUB_PUNKTY."""
    db.execute('delete from auk_paczkomaty where kod_operatora = ?', (p['kod_operatora'],))
    db.execute('insert into auk_paczkomaty (kod_operatora, przewoznik, kod_punktu, nazwa, ulica, kod_pocztowy, miasto, szerokosc, dlugosc, opis) '
               'select KOD_OPERATORA, KOD_OPERATORA, KOD_PUNKTU, NAZWA, ULICA, KOD_POCZTOWY, MIASTO, SZEROKOSC, DLUGOSC, OPIS '
               'from STUB_PUNKTY where KOD_OPERATORA = ?', (p['kod_operatora'],))
    return [], {}


def AUK_aPaczka_points(db, p):
    return [], {'punkty': one(db, 'select PUNKTY from STUB_APACZKA_PUNKTY where KOD_OPERATORA = ?', p['kod_operatora'])}


PROCEDURES = {f.__name__.lower(): f for f in (
    RM_ZapiszParamKonf, KS_ListaPaczekDoPobraniaEtykiety, AUK_PobierzEtykiete, AUK_PobierzProtokolOdbioru,
    AUK_SynchronizujListePaczkomatow, AUK_aPaczka_points)}


# ---- the TDS session ----

class Session(socketserver.BaseRequestHandler):
    packet_size = 4096

    def setup(self):
        self.db = sqlite3.connect(self.server.db_file, isolation_level=None, timeout=30, check_same_thread=False)
        self.db.create_function('KS_PodajWartoscParamPaczek', 2, lambda *a: KS_PodajWartoscParamPaczek(self.db, *a))
        self.db.create_function('AP_Func_PobierzParamKonf', 4, lambda *a: AP_Func_PobierzParamKonf(self.db, *a))

    def finish(self):
        self.db.close()

    def recv_exact(self, n):
        data = b''
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def read_message(self):
        kind, data = None, b''
        while True:
            kind, status, length = struct.unpack('>BBH', self.recv_exact(8)[:4])
            data += self.recv_exact(length - 8)
            if status & 0x01:
                return kind, data

    def send(self, data, kind=0x04):
        size = self.packet_size - 8
        parts = [data[i:i + size] for i in range(0, len(data), size)] or [b'']
        for i, part in enumerate(parts):
            last = i == len(parts) - 1
            self.request.sendall(struct.pack('>BBHHBB', kind, 1 if last else 0, len(part) + 8, 0, (i + 1) % 256, 0) + part)

    def handle(self):
        try:
            while True:
                kind, data = self.read_message()
                if kind == 0x12:
                    self.send(self.prelogin())
                elif kind == 0x10:
                    self.send(self.login(data))
                elif kind == 0x01:
                    self.send(self.batch(data))
                elif kind == 0x03:
                    self.send(self.rpc(data))
                elif kind == 0x06:
                    self.send(done(status=0x0020))
                else:
                    self.send(error('message type 0x%02X is not served' % kind) + done(status=0x0002))
        except (EOFError, ConnectionError):
            pass

    def prelogin(self):
        options = [(0x00, bytes([11, 0, 0, 0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'), (0x03, b''), (0x04, b'\x00')]
        offset, head, body = len(options) * 5 + 1, b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xFF' + body

    def login(self, data):
        self.packet_size = max(512, min(struct.unpack_from('<I', data, 8)[0], 32767))

        def env(kind, new, old):
            body = bytes([kind]) + new + old
            return struct.pack('<BH', 0xE3, len(body)) + body

        ack = b'\x01' + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar('Microsoft SQL Server') + bytes([11, 0, 0, 0])
        return (env(1, b_varchar('PACZKI'), b_varchar('master'))
                + env(7, b'\x05' + COLLATION, b'\x00')
                + env(4, b_varchar(str(self.packet_size)), b_varchar('4096'))
                + struct.pack('<BH', 0xAD, len(ack)) + ack + done())

    def execute(self, sql, params, token):
        """Runs one statement; returns its result set (if any) and DONE token."""
        cur = self.db.execute(to_sqlite(sql), params)
        status = 0x0010 | (0x0001 if token != 0xFD else 0)
        if cur.description:
            rows = cur.fetchall()
            return result_set([d[0] for d in cur.description], rows) + done(token, status, len(rows))
        return done(token, status, max(cur.rowcount, 0), 0xC3)

    def batch(self, data):
        sql = data[struct.unpack_from('<I', data)[0]:].decode('utf-16le')
        try:
            return self.execute(sql, {}, 0xFD)
        except Exception as e:
            return error(str(e)) + done(status=0x0002)

    def rpc(self, data):
        r = Reader(data, struct.unpack_from('<I', data)[0])
        n = r.unpack('H')
        name = 'sp_executesql' if n == 0xFFFF and r.unpack('H') == 10 else r.take(n * 2).decode('utf-16le')
        r.take(2)
        params = []
        while r.pos < len(data) and data[r.pos] not in (0x80, 0xFF):
            params.append(Param(r))
        try:
            if name.lower() == 'sp_executesql':
                named = {p.name.lstrip('@'): p.value for p in params[2:]}
                return self.execute(params[0].value, named, 0xFF) + struct.pack('<Bi', 0x79, 0) + done(0xFE)
            proc = PROCEDURES.get(name.split('.')[-1].lower())
            if proc is None:
                raise LookupError("Could not find stored procedure '%s'." % name)
            results, outputs = proc(self.db, {p.name.lstrip('@').lower(): p.value for p in params})
            out = b''.join(result_set(*rs) + done(0xFF, 0x0011, len(rs[1])) for rs in results)
            out += struct.pack('<Bi', 0x79, 0)
            for i, p in enumerate(params):
                if p.output:
                    out += p.return_value(i, outputs.get(p.name.lstrip('@').lower(), p.value))
            return out + done(0xFE)
        except Exception as e:
            return error(str(e)) + done(0xFE, 0x0002)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    server = Server(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 1433), Session)
    server.db_file = sys.argv[1]
    server.serve_forever()
