# Stand-in for SQL Server, for running this library here: a small TDS server that hands each
# statement to one shared in-memory SQLite database. Usage: python3 stubs/sqlserver.py [port]
import re, socketserver, sqlite3, struct, sys, threading

db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
lock = threading.Lock()
sequences = {}
COLLATION = bytes([0x09, 0x04, 0xd0, 0x00, 0x34])

def bvar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')

def done(token, status, count=0, cmd=0):
    return struct.pack('<BHHQ', token, status, cmd, count)

def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body

def sequence(name):
    return name.replace('[', '').replace(']', '').lower().split('.')[-1]

def next_value(m):
    name = sequence(m.group(1))
    if name not in sequences:
        raise sqlite3.OperationalError('no such sequence: ' + name)
    sequences[name] += 1
    return str(sequences[name] - 1)

def column(values):
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, int) for v in present):
        n = 4 if all(-2**31 <= v < 2**31 for v in present) else 8
        return b'\x26' + bytes([n]), lambda v: b'\0' if v is None else bytes([n]) + v.to_bytes(n, 'little', signed=True)
    if present and all(isinstance(v, (int, float)) for v in present):
        return b'\x6d\x08', lambda v: b'\0' if v is None else b'\x08' + struct.pack('<d', v)
    text = lambda b: struct.pack('<H', len(b)) + b
    return b'\xe7\x40\x1f' + COLLATION, lambda v: b'\xff\xff' if v is None else text(str(v).encode('utf-16-le'))

def run(sql, params, scope):
    """One statement's tokens, row count (None: no count) and DONE curcmd."""
    create = re.match(r'\s*create\s+sequence\s+([\w.\[\]]+)(?:\s+start\s+with\s+(-?\d+))?\s*;?\s*$', sql, re.I)
    if create:
        sequences[sequence(create.group(1))] = int(create.group(2) or -2**63)
        return b'', None, 0
    sql = re.sub(r'(?i)next\s+value\s+for\s+([\w.\[\]]+)', next_value, sql)
    sql = re.sub(r'(?i)getdate\s*\(\s*\)', "datetime('now','localtime')", sql)
    sql = re.sub(r'(?i)scope_identity\s*\(\s*\)', scope[0], sql)
    sql = re.sub(r'(?i)\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)(\s+primary\s+key)?', 'integer primary key', sql)
    cur = db.execute(sql, params)
    if re.match(r'\s*insert\b', sql, re.I):
        scope[0] = str(cur.lastrowid)
    if cur.description is None:
        return b'', None if cur.rowcount < 0 else cur.rowcount, 0
    rows = cur.fetchall()
    cols = [column([r[i] for r in rows]) for i in range(len(cur.description))]
    out = struct.pack('<BH', 0x81, len(cols))
    for (info, _), d in zip(cols, cur.description):
        out += struct.pack('<IH', 0, 1) + info + bvar(d[0][:128])
    for r in rows:
        out += b'\xd1' + b''.join(enc(v) for (_, enc), v in zip(cols, r))
    return out, len(rows), 0xc1

def answer(text, params, rpc):
    """Splits a batch into statements and answers each: rows, then DONE, or an ERROR that ends it."""
    statements, part = [], ''
    for piece in text.split(';'):
        part += piece + ';'
        if sqlite3.complete_statement(part):
            statements, part = statements + [part], ''
    statements = [s for s in statements + [part] if s.strip(' \t\r\n;')]
    end, out, scope = (0xff if rpc else 0xfd), b'', ['null']
    with lock:
        for i, sql in enumerate(statements):
            more = 1 if rpc or i < len(statements) - 1 else 0
            try:
                tokens, count, cmd = run(sql, params, scope)
            except sqlite3.Error as e:
                msg = struct.pack('<iBBH', 50000, 1, 16, len(str(e))) + str(e).encode('utf-16-le') + bvar('stub') + bvar('')
                out += token(0xaa, msg + b'\1\0\0\0') + done(end, 2 | rpc)
                break
            out += tokens + done(end, more | (0 if count is None else 0x10), count or 0, cmd)
    return out + done(0xfe, 0) if rpc else out or done(0xfd, 0)

def call(data, pos):
    """The statement and the named values of an sp_executesql call."""
    n = struct.unpack_from('<H', data, pos)[0]
    pos += (4 if n == 0xffff else 2 + 2 * n) + 2
    values = []
    while pos < len(data):
        n = data[pos]
        name = data[pos + 1:pos + 1 + 2 * n].decode('utf-16-le')
        pos += 2 + 2 * n
        if data[pos] == 0xe7:
            n = struct.unpack_from('<H', data, pos + 8)[0]
            value = None if n == 0xffff else data[pos + 10:pos + 10 + n].decode('utf-16-le')
            pos += 10 + (0 if value is None else n)
        elif data[pos] == 0x26:
            n = data[pos + 2]
            value = int.from_bytes(data[pos + 3:pos + 3 + n], 'little', signed=True) if n else None
            pos += 3 + n
        else:
            raise ValueError('parameter type %d' % data[pos])
        values.append((name, value))
    return values[0][1], {name[1:]: value for name, value in values[2:]}

PRELOGIN = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xff) + bytes([16, 0, 0, 0, 0, 0, 2])
LOGIN = token(0xad, b'\1\x74\0\0\4' + bvar('stub') + b'\x10\0\0\0') + token(0xe3, b'\7\5' + COLLATION + b'\0') + done(0xfd, 0)

class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        data = b''
        while True:
            head = self.rfile.read(8)
            if len(head) < 8:
                return
            kind, status, length = struct.unpack('>BBH', head[:4])
            data += self.rfile.read(length - 8)
            if not status & 1:
                continue
            if kind == 0x12:
                reply = PRELOGIN
            elif kind == 0x10:
                reply = LOGIN
            elif kind == 0x01:
                reply = answer(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {}, False)
            else:
                reply = answer(*call(data, struct.unpack_from('<I', data)[0]), True)
            data = b''
            for i in range(0, len(reply), 4088):
                chunk = reply[i:i + 4088]
                self.wfile.write(struct.pack('>BBHI', 4, i + 4088 >= len(reply), len(chunk) + 8, 0) + chunk)

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = daemon_threads = True

if __name__ == '__main__':
    Server(('127.0.0.1', int((sys.argv + [1433])[1])), Handler).serve_forever()
