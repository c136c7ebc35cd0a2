#!/usr/bin/env python3
"""Stand-in for the FRITZ!Box call monitor (TCP port 1012, what FritzBoxService reads).

Listens on 127.0.0.1:1012 and sends every connected client the monitor's RING line
    dd.mm.yy HH:MM:SS;RING;<connection id>;<caller>;<called>;SIP0;
for each caller number read from standard input (one number a line; an empty line rings
with no caller, as a suppressed number does).

    python3 stubs/fritzbox_callmonitor.py [own number]      then type 0791234567 + Enter
"""
import datetime, socket, sys, threading

own = sys.argv[1] if len(sys.argv) > 1 else "0301234567"
clients, lock = [], threading.Lock()


def accept(server):
    while True:
        conn, addr = server.accept()
        with lock:
            clients.append(conn)
        print(f"client {addr[0]}:{addr[1]} connected", flush=True)


server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server.bind(("127.0.0.1", 1012))
server.listen()
threading.Thread(target=accept, args=(server,), daemon=True).start()
print("FritzBox call monitor on 127.0.0.1:1012; type a caller number to ring", flush=True)

for conn_id, line in enumerate(sys.stdin):
    stamp = datetime.datetime.now().strftime("%d.%m.%y %H:%M:%S")
    ring = f"{stamp};RING;{conn_id};{line.strip()};{own};SIP0;\r\n".encode()
    with lock:
        for conn in clients[:]:
            try:
                conn.sendall(ring)
            except OSError:
                clients.remove(conn)
        print(f"RING {line.strip() or '(ohne Nummer)'} -> {len(clients)} client(s)", flush=True)
