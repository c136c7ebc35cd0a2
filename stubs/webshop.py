#!/usr/bin/env python3
"""Stand-in for the restaurant's web shop (online orders, chat, pickup/delivery switches, table
reservations and the menu) as ModernPos's OnlineOrderService, ReservationService and
MenuSyncService call it.

State is kept in memory, loaded at start from a data file (default stubs/webshop.json); nothing is
written back. Shop endpoints (orders, availability, menu) need "Authorization: Bearer <shop_token>",
the reservation endpoints their own <reservation_token>; a wrong token gets HTTP 401.

    python3 stubs/webshop.py [--port 8765] [--data stubs/webshop.json]

Base URL for the program: http://127.0.0.1:8765/api/ . While it runs, the operator (guests, the
shop's own side) uses the admin endpoints, no token, JSON body, every field optional:

    curl -d '{"customer_name":"Muster","order_type":"pickup"}' http://127.0.0.1:8765/admin/order
    curl -d '{"order_id":1001,"message":"Bitte klingeln"}'     http://127.0.0.1:8765/admin/message
    curl -d '{"customer_name":"Muster","people_count":2}'     http://127.0.0.1:8765/admin/reservation
    curl -d '{"product_external_id":1,"price":17.5}'           http://127.0.0.1:8765/admin/product
    curl http://127.0.0.1:8765/admin/state
"""
import argparse, datetime, json, os, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

OPEN = ["pending", "accepted", "preparing", "ready", "assigned_to_courier", "on_delivery"]
STATUSES = OPEN + ["delivered", "cancelled"]
RES_LABELS = {"pending": "Offen", "confirmed": "Bestätigt", "declined": "Abgelehnt"}
lock = threading.Lock()
state = {}


def now():
    return datetime.datetime.now().replace(microsecond=0)


def load(path):
    with open(path, encoding="utf-8") as f:
        data = json.load(f)
    state.update(data)
    state["orders"] = []
    for o in data.get("orders", []):
        add_order(o, force=True)
    state["reservations"] = []
    for r in data.get("reservations", []):
        add_reservation(r, force=True)


def add_order(o, force=False):
    """A new order from the shop's checkout: totals from its items; refused for a switched-off type."""
    order_type = o.get("order_type", "delivery")
    if not force and not state["availability"].get(order_type + "_enabled", True):
        raise ValueError(f"{order_type} ist im Shop ausgeschaltet")
    products = state["menu"]["products"]
    items = o.get("items") or [{"name": p["name"], "quantity": 1, "price": p["price"]} for p in products[:2]] \
        or [{"name": "Pizza Margherita", "quantity": 1, "price": 18.0}]
    for i in items:
        i.setdefault("quantity", 1)
        i.setdefault("note", "")
        i["total"] = round(i["quantity"] * float(i["price"]), 2)
    oid = o.get("id", max([x["id"] for x in state["orders"]] + [1000]) + 1)
    subtotal = round(sum(i["total"] for i in items), 2)
    fee = float(o.get("delivery_fee", 5.0 if order_type == "delivery" else 0.0))
    discount = float(o.get("discount_total", 0.0))
    order = {
        "id": oid, "order_number": o.get("order_number", f"W{oid}"), "status": o.get("status", "pending"),
        "order_type": order_type, "created_at": o.get("created_at", now().isoformat()),
        "customer_name": o.get("customer_name", "Online Kunde"), "customer_phone": o.get("customer_phone", "044 000 00 00"),
        "customer_email": o.get("customer_email", ""), "street": o.get("street", "Bahnhofstrasse 1" if order_type == "delivery" else ""),
        "zip": o.get("zip", "8000" if order_type == "delivery" else ""), "city": o.get("city", "Zürich" if order_type == "delivery" else ""), "payment_method": o.get("payment_method", "Bar"),
        "requested_time": o.get("requested_time", "so schnell wie möglich"), "courier_name": "", "note": o.get("note", ""),
        "items": items, "subtotal": subtotal, "delivery_fee": fee, "discount_total": discount,
        "final_total": round(subtotal + fee - discount, 2), "chat_closed": False, "messages": [],
    }
    state["orders"].append(order)
    for m in o.get("messages", []):
        add_message(order, m.get("sender", "customer"), m["message"], m.get("read", False))
    return order


def add_message(order, sender, text, read=False):
    if order["chat_closed"]:
        raise ValueError("Chat ist geschlossen")
    msg = {"id": sum(len(o["messages"]) for o in state["orders"]) + 1, "sender": sender, "message": text,
           "created_at": now().isoformat(), "read": read or sender == "shop"}
    order["messages"].append(msg)
    return msg


def add_reservation(r, force=False):
    """A guest's booking; refused while the shop takes no reservations."""
    if not force and not state["reservations_enabled"]:
        raise ValueError("Online-Reservierung ist ausgeschaltet")
    rid = r.get("id", max([x["id"] for x in state["reservations"]] + [500]) + 1)
    status = r.get("status", "pending")
    res = {
        "id": rid, "reservation_number": r.get("reservation_number", f"R{rid}"), "status": status,
        "status_label": RES_LABELS.get(status, status),
        "reservation_date": r.get("reservation_date", (datetime.date.today() + datetime.timedelta(days=1)).isoformat()),
        "reservation_time": r.get("reservation_time", "19:30"), "people_count": int(r.get("people_count", 2)),
        "customer_name": r.get("customer_name", "Gast"), "customer_phone": r.get("customer_phone", "079 555 12 34"),
        "customer_email": r.get("customer_email", ""), "note": r.get("note", ""), "table_name": r.get("table_name", ""),
        "source": "web", "created_at": now().isoformat(), "updated_at": now().isoformat(),
    }
    state["reservations"].append(res)
    return res


def order_view(o):
    """An order as the list endpoint gives it: without its messages, with the chat's counts."""
    v = {k: val for k, val in o.items() if k != "messages"}
    last = o["messages"][-1] if o["messages"] else None
    v["unread_messages"] = sum(1 for m in o["messages"] if m["sender"] == "customer" and not m["read"])
    v["last_message"] = last["message"] if last else ""
    v["last_message_at"] = last["created_at"] if last else None
    return v


def find(items, key):
    for x in items:
        if x["id"] == int(key or 0):
            return x
    raise ValueError("nicht gefunden: " + str(key))


def upsert(items, key, entry):
    for i, x in enumerate(items):
        if x.get(key) == entry.get(key):
            items[i] = entry
            return
    items.append(entry)


def shop(method, path, q, body):
    """The shop's endpoints: returns the JSON answer."""
    menu = state["menu"]
    if path == "orders/list.php":
        wanted = q["status"][0].split(",") if "status" in q else OPEN
        return {"ok": True, "orders": [order_view(o) for o in state["orders"] if o["status"] in wanted]}
    if path == "orders/status.php":
        o = find(state["orders"], body.get("order_id"))
        if body.get("status") not in STATUSES:
            raise ValueError("unbekannter Status: " + str(body.get("status")))
        o["status"] = body["status"]
        return {"ok": True}
    if path == "orders/messages.php":
        o = find(state["orders"], q.get("order_id", ["0"])[0])
        for m in o["messages"]:
            m["read"] = True
        return {"ok": True, "chat_closed": o["chat_closed"], "messages": o["messages"]}
    if path == "orders/message-send.php":
        o = find(state["orders"], body.get("order_id"))
        add_message(o, "shop", str(body.get("message", "")))
        o["chat_closed"] = o["chat_closed"] or bool(body.get("close_chat"))
        return {"ok": True}
    if path == "availability.php":
        if method == "POST":
            for key in ("pickup_enabled", "delivery_enabled"):
                state["availability"][key] = bool(body.get(key, state["availability"][key]))
        return {"ok": True, **state["availability"]}
    if path == "menu/categories.php":
        return {"ok": True, "categories": menu["categories"]}
    if path == "menu/products.php":
        active = q.get("active", ["0"])[0] == "1"
        return {"ok": True, "products": [p for p in menu["products"] if not active or p.get("active", True)]}
    if path == "menu/category-save.php":
        upsert(menu["categories"], "category_external_id", body)
        return {"ok": True}
    if path == "menu/product-save.php":
        upsert(menu["products"], "product_external_id", body)
        return {"ok": True}
    if path == "menu/sync.php":
        menu["categories"], menu["products"] = body.get("categories", []), body.get("products", [])
        return {"ok": True, "categories": len(menu["categories"]), "products": len(menu["products"])}
    return None


def reservations(method, path, q, body):
    if path == "reservations/list.php":
        return {"ok": True, "reservations": state["reservations"]}
    if path == "reservations/status.php":
        r = find(state["reservations"], body.get("reservation_id"))
        if body.get("status") not in RES_LABELS:
            raise ValueError("unbekannter Status: " + str(body.get("status")))
        r.update(status=body["status"], status_label=RES_LABELS[body["status"]], updated_at=now().isoformat())
        return {"ok": True}
    if path == "reservations/availability.php":
        if method == "POST":
            state["reservations_enabled"] = bool(body.get("enabled"))
        return {"ok": True, "enabled": state["reservations_enabled"]}
    return None


def admin(method, path, body):
    if path == "state":
        return state
    if method != "POST":
        return None
    if path == "order":
        return {"ok": True, "order": order_view(add_order(body))}
    if path == "message":
        return {"ok": True, "message": add_message(find(state["orders"], body.get("order_id")), "customer", body.get("message", "Hallo?"))}
    if path == "reservation":
        return {"ok": True, "reservation": add_reservation(body)}
    if path == "product":
        p = next((p for p in state["menu"]["products"] if p.get("product_external_id") == body.get("product_external_id")), None)
        if p is None:
            raise ValueError("Produkt nicht gefunden")
        p.update(body)
        return {"ok": True, "product": p}
    return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive, as the program's shared HttpClient expects; every reply sends its Content-Length

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def handle_any(self, method):
        url = urlparse(self.path)
        q = parse_qs(url.query)
        raw = self.read_body()
        try:
            body = json.loads(raw) if raw.strip() else {}
        except ValueError:
            return self.reply(400, {"ok": False, "error": "kein JSON"})
        token = (self.headers.get("Authorization") or "")[len("Bearer "):].strip()
        with lock:
            try:
                if url.path.startswith("/admin/"):
                    answer = admin(method, url.path[len("/admin/"):], body)
                elif url.path.startswith("/api/reservations/"):
                    if token != state["reservation_token"]:
                        return self.reply(401, "Ungültiger Token")
                    answer = reservations(method, url.path[len("/api/"):], q, body)
                elif url.path.startswith("/api/"):
                    if token != state["shop_token"]:
                        return self.reply(401, "Ungültiger Token")
                    answer = shop(method, url.path[len("/api/"):], q, body)
                else:
                    answer = None
            except ValueError as e:
                answer = {"ok": False, "error": str(e)}
            if answer is None:
                return self.reply(404, {"ok": False, "error": "unbekannter Endpunkt " + url.path})
            self.reply(200, answer)

    def read_body(self):
        """The request body, sent with a length or chunked (as Mono's HttpClient sends JSON)."""
        if "chunked" not in (self.headers.get("Transfer-Encoding") or ""):
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        raw = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            raw += self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return raw

    def reply(self, code, answer):
        text = answer if isinstance(answer, str) else json.dumps(answer, ensure_ascii=False, indent=1)
        data = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8" if isinstance(answer, str) else "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Web shop stand-in for ModernPos")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "webshop.json"))
    args = parser.parse_args()
    load(args.data)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"Web shop stand-in on http://127.0.0.1:{args.port}/api/ (shop token {state['shop_token']!r}, "
          f"reservation token {state['reservation_token']!r})", flush=True)
    server.serve_forever()
