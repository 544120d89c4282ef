#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which can't be had on Linux here: Python 3, standard library only.

    python3 stubs/sqlserver.py PORT DBFILE [SQLFILE...]

runs each SQLFILE, then serves TDS on 127.0.0.1:PORT until SIGTERM or SIGINT. All data stays in the
SQLite file DBFILE, one database for whatever catalog the client names; any login is accepted. It
speaks TDS as Mono's SqlClient does (see ../shared/TDS-NOTES.md) and runs the T-SQL that ZenlaTor and
Database.sql send, by rewriting it to SQLite outside string literals: IF [NOT] EXISTS, BEGIN ... END,
TRY/CATCH, CREATE TABLE, INSERT, UPDATE, SELECT, N'...', [names], sys.tables, sys.objects, OBJECT_ID().
An error outside TRY ends that statement and reaches the client as an ERROR token; the batch goes on.
"""
import re
import signal
import socketserver
import sqlite3
import struct
import sys
import threading

TOKEN = re.compile(r"\s+|--[^\n]*|(N?'(?:[^']|'')*')|(\[(?:[^\]]|\]\])*\])|(\d+(?:\.\d+)?|[\w@#$]+)|(<>|<=|>=|!=|.)", re.S)
STARTS = {"IF", "BEGIN", "END", "ELSE", "CREATE", "INSERT", "UPDATE", "DELETE", "SELECT", "DROP", ";"}
SYS_VIEWS = {
    "TABLES": "(select name collate nocase as name from sqlite_master where type = 'table')",
    "OBJECTS": "(select name collate nocase as name, name collate nocase as object_id, 'U' as type from sqlite_master where type = 'table')",
}


class SqlError(Exception):
    pass


def tokenize(sql):
    """Splits T-SQL into (kind, text, upper-cased text): kinds str, name ([...]), word, op."""
    tokens = []
    for m in TOKEN.finditer(sql):
        for kind, text in zip(("str", "name", "word", "op"), m.groups()):
            if text is not None:
                tokens.append((kind, text, text.upper()))
    return tokens


def parse_block(tokens, i, until):
    """Parses statements from tokens[i] until the word `until` (None: the end); returns (statements, next index)."""
    statements = []
    while i < len(tokens):
        if tokens[i][2] == ";":
            i += 1
        elif until and tokens[i][2] == "END":
            if until != "END" and tokens[i + 1][2] != until:
                raise SqlError("Incorrect syntax near 'END'.")
            return statements, i + (1 if until == "END" else 2)
        else:
            statement, i = parse_statement(tokens, i)
            statements.append(statement)
    if until:
        raise SqlError("Incorrect syntax: END %s is missing." % until)
    return statements, i


def parse_statement(tokens, i):
    word = tokens[i][2]
    if word == "IF":
        negate = tokens[i + 1][2] == "NOT"
        i += 2 if negate else 1
        if tokens[i][2] != "EXISTS" or tokens[i + 1][2] != "(":
            raise SqlError("Only IF [NOT] EXISTS (query) is supported.")
        end = closing(tokens, i + 1)
        query = tokens[i + 2:end]
        then, i = parse_statement(tokens, end + 1)
        otherwise, j = None, i + 1 if i < len(tokens) and tokens[i][2] == ";" else i
        if j < len(tokens) and tokens[j][2] == "ELSE":
            otherwise, i = parse_statement(tokens, j + 1)
        return ("if", negate, query, then, otherwise), i
    if word == "BEGIN":
        if i + 1 < len(tokens) and tokens[i + 1][2] == "TRY":
            body, i = parse_block(tokens, i + 2, "TRY")
            if tokens[i][2] != "BEGIN" or tokens[i + 1][2] != "CATCH":
                raise SqlError("BEGIN CATCH must follow END TRY.")
            catch, i = parse_block(tokens, i + 2, "CATCH")
            return ("try", body, catch), i
        body, i = parse_block(tokens, i + 1, "END")
        return ("block", body), i
    start, depth, select_continues = i, 0, word == "INSERT"
    i += 1
    while i < len(tokens):
        upper = tokens[i][2]
        if upper == "(":
            depth += 1
        elif upper == ")":
            depth -= 1
        elif depth == 0 and upper == "VALUES":
            select_continues = False
        elif depth == 0 and upper in STARTS:
            if not (upper == "SELECT" and select_continues):
                break
            select_continues = False
        i += 1
    return ("sql", tokens[start:i]), i


def closing(tokens, i):
    """Index of the parenthesis that closes the one at tokens[i]."""
    depth = 0
    for j in range(i, len(tokens)):
        depth += {"(": 1, ")": -1}.get(tokens[j][2], 0)
        if depth == 0:
            return j
    raise SqlError("Incorrect syntax: ')' is missing.")


def to_sqlite(tokens):
    """Rewrites one statement's tokens to SQLite; string literals keep their text."""
    out, i = [], 0
    while i < len(tokens):
        kind, text, upper = tokens[i]
        following = [t[2] for t in tokens[i + 1:i + 3]]
        if kind == "str":
            out.append(text[1:] if upper.startswith("N") else text)
        elif upper in ("DBO", "[DBO]") and following[:1] == ["."]:
            i += 1
        elif upper == "SYS" and following[:1] == ["."] and following[1:] and following[1].strip("[]") in SYS_VIEWS:
            out.append(SYS_VIEWS[following[1].strip("[]")])
            i += 2
        elif upper == "(" and following == ["MAX", ")"]:
            i += 2
        elif upper in ("CLUSTERED", "NONCLUSTERED"):
            pass
        elif upper == "WITH" and following[:1] == ["("]:
            i = closing(tokens, i + 1)
        elif upper in ("ON", "TEXTIMAGE_ON") and following[:1] == ["[PRIMARY]"]:
            i += 1
        elif kind == "name":
            out.append('"' + text[1:-1].replace("]]", "]").replace('"', '""') + '"')
        else:
            out.append(text)
        i += 1
    return " ".join(out)


def object_id(name):
    return None if name is None else name.split(".")[-1].strip("[]")


class Database:
    """One SQLite database shared by every connection; batches run one at a time."""

    def __init__(self, path):
        self.lock = threading.Lock()
        self.db = sqlite3.connect(path, isolation_level=None, check_same_thread=False)
        self.db.create_function("OBJECT_ID", 1, object_id)

    def run_batch(self, sql):
        """Runs a T-SQL batch; returns its results: ("rows", columns, rows) or ("error", message)."""
        results = []
        with self.lock:
            try:
                statements = parse_block(tokenize(sql), 0, None)[0]
            except (SqlError, IndexError) as e:
                return [("error", str(e) or "Incorrect syntax.")]
            for statement in statements:
                self.run(statement, results, False)
        return results

    def run(self, statement, results, in_try):
        try:
            if statement[0] == "if":
                _, negate, query, then, otherwise = statement
                found = self.execute("select exists (" + to_sqlite(query) + ")").fetchone()[0]
                branch = then if bool(found) != negate else otherwise
                if branch:
                    self.run(branch, results, in_try)
            elif statement[0] == "block":
                for inner in statement[1]:
                    self.run(inner, results, in_try)
            elif statement[0] == "try":
                try:
                    for inner in statement[1]:
                        self.run(inner, results, True)
                except SqlError:
                    for inner in statement[2]:
                        self.run(inner, results, in_try)
            else:
                cursor = self.execute(to_sqlite(statement[1]))
                if statement[1][0][2] == "SELECT" and cursor.description:
                    results.append(("rows", [d[0] for d in cursor.description], cursor.fetchall()))
        except SqlError as e:
            if in_try:
                raise
            results.append(("error", str(e)))

    def execute(self, sql):
        try:
            return self.db.execute(sql)
        except sqlite3.Error as e:
            raise SqlError(str(e))


# TDS: packets, tokens and replies, as ../shared/TDS-NOTES.md describes them


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def done(status, count=0):
    return struct.pack("<BHHQ", 0xFD, status, 0xC1, count)


def error_token(message):
    body = struct.pack("<IBBH", 50000, 1, 16, len(message)) + message.encode("utf-16-le") + b_varchar("ZENLATOR-SQL") + b_varchar("") + struct.pack("<I", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def plp(value):
    if value is None:
        return b"\xff" * 8
    data = str(value).encode("utf-16-le")
    return struct.pack("<Q", len(data)) + (struct.pack("<I", len(data)) + data if data else b"") + b"\0\0\0\0"


def result_tokens(results):
    out = []
    for n, result in enumerate(results):
        more = 0x01 if n < len(results) - 1 else 0
        if result[0] == "error":
            out.append(error_token(result[1]) + done(more | 0x02))
            continue
        _, columns, rows = result
        meta = struct.pack("<BH", 0x81, len(columns)) + b"".join(
            struct.pack("<IHBH", 0, 1, 0xE7, 0xFFFF) + bytes([0x09, 0x04, 0xD0, 0x00, 0x34]) + b_varchar(c) for c in columns)
        out.append(meta + b"".join(b"\xd1" + b"".join(plp(v) for v in row) for row in rows) + done(more | 0x10, len(rows)))
    return b"".join(out) or done(0)


PROGRAM_NAME = b_varchar("ZenlaTor SQL stand-in")
LOGIN_ACK = struct.pack("<BHB", 0xAD, 1 + 4 + len(PROGRAM_NAME) + 4, 0x01) + bytes([0x74, 0, 0, 0x04]) + PROGRAM_NAME + bytes([15, 0, 0x07, 0xD0]) + done(0)
PRELOGIN = bytes([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02])


class TdsHandler(socketserver.BaseRequestHandler):
    def receive(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def send(self, payload):
        chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b""]
        for n, chunk in enumerate(chunks):
            status = 0x01 if n == len(chunks) - 1 else 0
            self.request.sendall(struct.pack(">BBHHBB", 0x04, status, len(chunk) + 8, 0, (n + 1) % 256, 0) + chunk)

    def handle(self):
        try:
            while True:
                message, status = b"", 0
                while not status & 0x01:
                    kind, status, length = struct.unpack(">BBH", self.receive(4))
                    self.receive(4)
                    message += self.receive(length - 8)
                if kind == 0x12:
                    self.send(PRELOGIN)
                elif kind == 0x10:
                    self.send(LOGIN_ACK)
                elif kind == 0x01:
                    headers = struct.unpack("<I", message[:4])[0]
                    self.send(result_tokens(self.server.database.run_batch(message[headers:].decode("utf-16-le"))))
                else:
                    self.send(error_token("TDS message type %d is not supported." % kind) + done(0x02))
        except (EOFError, ConnectionError):
            pass


class TdsServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main(port, dbfile, *sqlfiles):
    database = Database(dbfile)
    for sqlfile in sqlfiles:
        with open(sqlfile, encoding="utf-8-sig") as f:
            for result in database.run_batch(f.read()):
                if result[0] == "error":
                    print("%s: %s" % (sqlfile, result[1]), file=sys.stderr)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    server = TdsServer(("127.0.0.1", int(port)), TdsHandler)
    server.database = database
    print("SQL Server stand-in on 127.0.0.1:%s, data in %s" % (port, dbfile), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    if len(sys.argv) < 3:
        sys.exit(__doc__)
    main(*sys.argv[1:])
