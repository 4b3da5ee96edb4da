# Stand-in for Microsoft SQL Server, which cannot run here: a small TDS 7.4 listener on 127.0.0.1
# that runs each request on a SQLite file. It takes any login, keeps CREATE PROCEDURE bodies in the
# file and runs them by name. Start: python3 stubs/sqlserver.py DATABASE_FILE PORT
import re, socketserver, sqlite3, struct, sys

COLLATION = bytes([9, 4, 0xD0, 0, 0x34])
PROC = re.compile(r'\s*CREATE\s+PROC(?:EDURE)?\s+(\S+)(.*?)\bAS\b(.*)', re.I | re.S)

def text(s, size=1):  # B_VARCHAR or US_VARCHAR
    return (len(s)).to_bytes(size, 'little') + s.encode('utf-16-le')

def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body

def done(status, cmd=0, count=0):
    return struct.pack('<BHHQ', 0xFD, status, cmd, count)

def statements(sql):  # split on ; outside quotes
    parts = re.findall(r"(?:'[^']*'|\"[^\"]*\"|[^;'\"])+", sql)
    return [p for p in parts if p.strip()]

class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(sys.argv[1], isolation_level=None)
        self.db.execute('CREATE TABLE IF NOT EXISTS procedures (name TEXT PRIMARY KEY, params TEXT, body TEXT)')
        while True:
            kind, data = self.receive()
            if kind is None:
                break
            if kind in (1, 3, 0x0E):  # skip ALL_HEADERS
                data = data[struct.unpack('<I', data[:4])[0]:]
            if kind == 0x12:  # PRELOGIN: VERSION, ENCRYPTION not supported
                self.send(4, b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + bytes([16, 0, 0, 0, 0, 0]) + b'\x02')
            elif kind == 0x10:  # LOGIN7
                self.send(4, token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
                          + token(0xAD, b'\x01\x74\x00\x00\x04' + text('SQL Server') + bytes([16, 0, 0, 0]))
                          + done(0))
            elif kind == 1:  # SQL batch
                self.send(4, self.run(data.decode('utf-16-le'), {}))
            elif kind == 3:  # RPC
                self.send(4, self.rpc(data))
            elif kind == 0x0E:  # transaction manager request
                request = struct.unpack('<H', data[:2])[0]
                if request == 5:
                    self.db.execute('BEGIN')
                    change = b'\x08\x08' + struct.pack('<Q', id(self)) + b'\x00'
                else:
                    if self.db.in_transaction:
                        self.db.execute('COMMIT' if request == 7 else 'ROLLBACK')
                    change = bytes([9 if request == 7 else 10]) + b'\x00\x08' + struct.pack('<Q', id(self))
                self.send(4, token(0xE3, change) + done(0))

    def receive(self):
        data, last = b'', False
        while not last:
            header = self.read(8)
            if header is None:
                return None, None
            body = self.read(struct.unpack('>H', header[2:4])[0] - 8)
            data, last = data + body, header[1] & 1
        return header[0], data

    def read(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, kind, data):
        for i, start in enumerate(range(0, len(data), 4088)):
            part = data[start:start + 4088]
            last = start + 4088 >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', kind, last, len(part) + 8, 0, (i + 1) % 256, 0) + part)

    def rpc(self, data):
        if data[:2] == b'\xff\xff':  # sp_executesql by ProcID
            name, pos = None, 6
        else:
            size = struct.unpack('<H', data[:2])[0]
            name, pos = data[2:2 + 2 * size].decode('utf-16-le'), 4 + 2 * size
        values = []
        while pos < len(data):
            size = data[pos]
            key = data[pos + 1:pos + 1 + 2 * size].decode('utf-16-le').lstrip('@')
            kind = data[pos + 2 + 2 * size]
            pos += 2 + 2 * size + 1 + 2 + 5
            length = struct.unpack('<H', data[pos:pos + 2])[0]
            value = None if length == 0xFFFF else data[pos + 2:pos + 2 + length]
            pos += 2 + (0 if value is None else length)
            if value is not None:
                value = value.decode('utf-16-le' if kind == 0xE7 else 'cp1252')
            values.append((key, value))
        if name is None:  # statement, declarations, then the parameters
            return self.run(values[0][1], dict(values[2:]))
        row = self.db.execute('SELECT params, body FROM procedures WHERE name = ?', (name,)).fetchone()
        if row is None:
            return self.error('Could not find stored procedure ' + name)
        if not {key for key, _ in values} <= set(re.findall(r'@(\w+)', row[0])):
            return self.error(name + ' has too many arguments specified')
        return self.run(row[1], dict(values))

    def run(self, sql, params):
        procedure = PROC.match(sql)
        if procedure:
            self.db.execute('INSERT OR REPLACE INTO procedures VALUES (?, ?, ?)', procedure.groups())
            return done(0)
        out = b''
        for statement in statements(sql):
            try:
                cursor = self.db.execute(statement, params)
                rows = cursor.fetchall()
            except sqlite3.Error as e:
                return out + self.error(str(e))
            if cursor.description is None:
                out += done(1 | (0x10 if cursor.rowcount >= 0 else 0), 0xC3, max(cursor.rowcount, 0))
                continue
            out += b'\x81' + struct.pack('<H', len(cursor.description))
            for column in cursor.description:
                out += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + text(column[0])
            for row in rows:
                out += b'\xD1'
                for value in row:
                    value = None if value is None else str(value).encode('utf-16-le')
                    out += b'\xff\xff' if value is None else struct.pack('<H', len(value)) + value
            out += done(0x11, 0xC1, len(rows))
        # the last DONE ends the reply: clear its DONE_MORE bit
        return out[:-12] + bytes([out[-12] & 0xFE]) + out[-11:] if out else done(0)

    def error(self, message):
        return token(0xAA, struct.pack('<iBB', 50000, 1, 16) + text(message, 2) + text('') + text('')
                     + struct.pack('<i', 1)) + done(2)

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = daemon_threads = True

if __name__ == '__main__':
    server = Server(('127.0.0.1', int(sys.argv[2])), Handler)
    print('listening', flush=True)
    server.serve_forever()
