# Stand-in piece of the StaffCom database: passes PostgreSQL's wire protocol from 127.0.0.1:LISTEN
# to PostgreSQL at 127.0.0.1:PORT, rewriting SQL Anywhere's "select top N ..." into
# "select ... limit N" in Query ('Q') and Parse ('P') messages. Usage: proxy.py LISTEN PORT
import re, socket, struct, sys, threading

TOP = re.compile(r'^(\s*select\s+)top\s+(\d+)\s+(.*?)[\s;]*$', re.I | re.S)


def rewrite(sql):
    m = TOP.match(sql.decode())
    return (m.group(1) + m.group(3) + ' limit ' + m.group(2)).encode() if m else sql


def recv(sock, n):
    data = b''
    while len(data) < n:
        chunk = sock.recv(n - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def client_to_server(client, server):
    # Startup messages have no type byte; an SSL or GSS request is answered and followed by another.
    while True:
        head = recv(client, 4)
        body = recv(client, struct.unpack('!i', head)[0] - 4)
        server.sendall(head + body)
        if struct.unpack('!i', body[:4])[0] not in (80877103, 80877104):
            break
    while True:
        kind = recv(client, 1)
        body = recv(client, struct.unpack('!i', recv(client, 4))[0] - 4)
        if kind == b'Q':
            body = rewrite(body[:-1]) + b'\0'
        elif kind == b'P':
            name, sql, rest = body.split(b'\0', 2)
            body = name + b'\0' + rewrite(sql) + b'\0' + rest
        server.sendall(kind + struct.pack('!i', len(body) + 4) + body)


def server_to_client(server, client):
    try:
        while True:
            data = server.recv(65536)
            if not data:
                break
            client.sendall(data)
    except OSError:
        pass
    client.close()


def serve(client, port):
    server = socket.create_connection(('127.0.0.1', port))
    threading.Thread(target=server_to_client, args=(server, client), daemon=True).start()
    try:
        client_to_server(client, server)
    except (EOFError, OSError):
        pass
    server.close()


listener = socket.create_server(('127.0.0.1', int(sys.argv[1])))
while True:
    client = listener.accept()[0]
    threading.Thread(target=serve, args=(client, int(sys.argv[2])), daemon=True).start()
