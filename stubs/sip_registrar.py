#!/usr/bin/env python3
"""Stand-in for the PBX (SIP registrar) that VoipSipService registers with.

Listens on UDP 127.0.0.1:<port>. A REGISTER without Authorization gets 401 with a digest
challenge (realm, nonce); one with Authorization is checked (MD5 digest of user, realm,
password, nonce, method and uri) and answered 200 OK, which stores its Contact, or 403 Forbidden.
Each caller number read from standard input is sent as an INVITE to every registered contact;
the client's answers (100 Trying, 180 Ringing) are printed.

    python3 stubs/sip_registrar.py [--port 5070] [--user kasse] [--password geheim]
    then type 0441234567 + Enter
"""
import argparse, hashlib, re, secrets, socket, sys, threading

args = argparse.ArgumentParser()
args.add_argument("--port", type=int, default=5070)
args.add_argument("--user", default="kasse")
args.add_argument("--password", default="geheim")
args.add_argument("--realm", default="pbx.local")
opts = args.parse_args()

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("127.0.0.1", opts.port))
nonces, contacts = set(), {}
md5 = lambda text: hashlib.md5(text.encode()).hexdigest()


def header(msg, name):
    m = re.search(rf"^{name}:\s*(.*?)\r?$", msg, re.I | re.M)
    return m.group(1) if m else ""


def reply(msg, addr, status, extra=""):
    head = "".join(f"{n}: {header(msg, n)}\r\n" for n in ("Via", "From", "To", "Call-ID", "CSeq"))
    sock.sendto(f"SIP/2.0 {status}\r\n{head}{extra}Content-Length: 0\r\n\r\n".encode(), addr)


def register(msg, addr):
    auth = header(msg, "Authorization")
    if not auth:
        nonce = secrets.token_hex(8)
        nonces.add(nonce)
        reply(msg, addr, "401 Unauthorized",
              f'WWW-Authenticate: Digest realm="{opts.realm}", nonce="{nonce}", algorithm=MD5\r\n')
        return
    p = dict(re.findall(r'(\w+)="?([^",]*)"?', auth))
    expected = md5(f"{md5(opts.user + ':' + opts.realm + ':' + opts.password)}:{p.get('nonce')}:{md5('REGISTER:' + p.get('uri', ''))}")
    if p.get("username") == opts.user and p.get("nonce") in nonces and p.get("response") == expected:
        contact = re.search(r"sip:[^@>]*@([^:;>]+):(\d+)", header(msg, "Contact"))
        if contact:
            contacts[p["username"]] = (contact.group(1), int(contact.group(2)))
        reply(msg, addr, "200 OK", f"Contact: {header(msg, 'Contact')};expires=300\r\n")
        print(f"REGISTER {p['username']} ok, contact {contacts.get(p['username'])}", flush=True)
    else:
        reply(msg, addr, "403 Forbidden")
        print(f"REGISTER {p.get('username')} abgewiesen (falsches Passwort)", flush=True)


def serve():
    while True:
        data, addr = sock.recvfrom(65535)
        msg = data.decode(errors="replace")
        if msg.startswith("REGISTER "):
            register(msg, addr)
        else:
            print(f"{addr[0]}:{addr[1]} -> {msg.splitlines()[0]}", flush=True)


def invite(caller, user, contact):
    tag, call_id = secrets.token_hex(4), secrets.token_hex(8)
    msg = (f"INVITE sip:{user}@{contact[0]}:{contact[1]} SIP/2.0\r\n"
           f"Via: SIP/2.0/UDP 127.0.0.1:{opts.port};branch=z9hG4bK{secrets.token_hex(6)}\r\n"
           f"Max-Forwards: 70\r\n"
           f'From: "{caller}" <sip:{caller}@{opts.realm}>;tag={tag}\r\n'
           f"To: <sip:{user}@{opts.realm}>\r\n"
           f"Call-ID: {call_id}@{opts.realm}\r\nCSeq: 1 INVITE\r\n"
           f"Contact: <sip:{caller}@127.0.0.1:{opts.port}>\r\nContent-Length: 0\r\n\r\n")
    sock.sendto(msg.encode(), contact)


threading.Thread(target=serve, daemon=True).start()
print(f"SIP registrar on udp 127.0.0.1:{opts.port} (user {opts.user}); type a caller number to ring", flush=True)
for line in sys.stdin:
    for user, contact in contacts.items():
        invite(line.strip(), user, contact)
        print(f"INVITE {line.strip()} -> {user} at {contact[0]}:{contact[1]}", flush=True)
    if not contacts:
        print("no registered contact", flush=True)
