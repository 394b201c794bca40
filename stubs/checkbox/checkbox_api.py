#!/usr/bin/env python3
"""Stand-in for the CheckBox cloud API (ПРРО, https://api.checkbox.ua/api/v1/) used by NorvaFen's tests.

Serves, on 127.0.0.1 under /api/v1/, only the calls NorvaFen's CheckBoxApiService makes:
  POST cashier/signinPinCode, POST cashier/signin, POST cashier/signout, GET cashier/me,
  GET cashier/shift (404 when the register has no active shift), POST shifts, GET shifts/{id},
  POST shifts/close, POST receipts/sell (sales and returns), GET receipts/{id}.
Every licence key is one cash register with one shift at a time (CREATED -> OPENED -> CLOSING -> CLOSED);
receipts are checked (shift, UUID id, totals, payment types, the related receipt of a return and the
quantity left to return), numbered per register and get a fiscal code once DONE.
Point NorvaFen at it with NORVAFEN_CHECKBOX_API_URL=http://127.0.0.1:<port>/api/v1/ .

Options:
  --port N               port to listen on (0 picks a free one; printed as "listening <port>")
  --register KEY=FISCAL  a licence key and the fiscal number of its cash register (repeatable)
  --cashier PIN:LOGIN:PASSWORD:FULL NAME   a cashier (repeatable)
  --shift-delay S        seconds a shift stays CREATED / CLOSING before OPENED / CLOSED (default 0.5)
  --receipt-delay S      seconds a receipt stays CREATED before DONE (default 0.3)
  --fail-receipts N      answer the first N POST receipts/sell with 503 (the receipt is not stored)
Python 3 standard library only.
"""
import argparse
import json
import secrets
import threading
import time
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()
STATE = {
    "registers": {},   # licence key -> {"id", "fiscal_number", "shift_id", "receipt_counter", "shift_counter"}
    "cashiers": [],    # {"id", "pin", "login", "password", "full_name"}
    "tokens": {},      # token -> {"cashier", "license"}
    "shifts": {},      # id -> shift dict (with private "_" keys)
    "receipts": {},    # id -> receipt dict (with private "_" keys)
    "fail_receipts": 0,
}
OPTIONS = {"shift_delay": 0.5, "receipt_delay": 0.3}


class ApiError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status
        self.message = message


def now_iso():
    return datetime.now(timezone.utc).isoformat()


def advance_shift(shift):
    """Moves a shift on through its states once its delay has passed."""
    moment = time.monotonic()
    if shift["status"] == "CREATED" and moment >= shift["_due"]:
        shift["status"] = "OPENED"
        shift["opened_at"] = now_iso()
    elif shift["status"] == "CLOSING" and moment >= shift["_due"]:
        shift["status"] = "CLOSED"
        shift["closed_at"] = now_iso()
        shift["z_report"] = build_z_report(shift)
        register = STATE["registers"][shift["_license"]]
        if register["shift_id"] == shift["id"]:
            register["shift_id"] = None


def advance_receipt(receipt):
    if receipt["status"] == "CREATED" and time.monotonic() >= receipt["_due"]:
        register = STATE["registers"][receipt["_license"]]
        register["receipt_counter"] += 1
        receipt["status"] = "DONE"
        receipt["fiscal_code"] = "TEST-%s-%06d" % (register["fiscal_number"], register["receipt_counter"])
        receipt["fiscal_date"] = now_iso()
        receipt["transaction"]["status"] = "DONE"


def build_z_report(shift):
    report = {"id": str(uuid.uuid4()), "serial": shift["serial"], "sell_receipts_count": 0, "return_receipts_count": 0,
              "payments": {}, "sell_sum": 0, "return_sum": 0}
    for receipt in STATE["receipts"].values():
        advance_receipt(receipt)
        if receipt["shift"]["id"] != shift["id"] or receipt["status"] != "DONE":
            continue
        kind = "return" if receipt["is_return"] else "sell"
        report[kind + "_receipts_count"] += 1
        report[kind + "_sum"] += receipt["total_sum"]
        for payment in receipt["payments"]:
            key = payment["type"] + ("_RETURN" if receipt["is_return"] else "")
            report["payments"][key] = report["payments"].get(key, 0) + payment["value"]
    return report


def public(item):
    return {k: v for k, v in item.items() if not k.startswith("_")}


def active_shift(license_key):
    register = STATE["registers"][license_key]
    if not register["shift_id"]:
        return None
    shift = STATE["shifts"][register["shift_id"]]
    advance_shift(shift)
    return shift if shift["status"] != "CLOSED" else None


def as_int(value, what):
    if isinstance(value, bool) or not isinstance(value, int):
        raise ApiError(422, "Поле %s має бути цілим числом" % what)
    return value


def check_receipt(license_key, body):
    shift = active_shift(license_key)
    if shift is None or shift["status"] != "OPENED":
        raise ApiError(400, "Зміну не відкрито")
    receipt_id = body.get("id")
    try:
        receipt_id = str(uuid.UUID(str(receipt_id)))
    except ValueError:
        raise ApiError(422, "Поле id має бути UUID")
    if receipt_id in STATE["receipts"]:
        raise ApiError(400, "Чек з таким id уже існує")
    goods = body.get("goods")
    payments = body.get("payments")
    if not isinstance(goods, list) or not goods:
        raise ApiError(422, "Чек не містить товарів")
    if not isinstance(payments, list) or not payments:
        raise ApiError(422, "Чек не містить оплат")
    related_id = body.get("related_receipt_id")
    is_return = related_id is not None
    related = None
    if is_return:
        related = STATE["receipts"].get(str(related_id))
        if related is not None:
            advance_receipt(related)
        if related is None or related["_license"] != license_key or related["is_return"]:
            raise ApiError(400, "Початковий чек %s не знайдено" % related_id)
        if related["status"] != "DONE":
            raise ApiError(400, "Початковий чек ще не фіскалізовано")

    total = 0
    returned = {}
    for row in goods:
        good = row.get("good") or {}
        code = str(good.get("code") or "").strip()
        if not code or not str(good.get("name") or "").strip():
            raise ApiError(422, "Товар без коду або назви")
        price = as_int(good.get("price"), "price")
        quantity = as_int(row.get("quantity"), "quantity")
        if price < 0 or quantity <= 0:
            raise ApiError(422, "Некоректна ціна або кількість товару %s" % code)
        if bool(row.get("is_return", False)) != is_return:
            raise ApiError(422, "Позначка is_return товару %s не відповідає типу чека" % code)
        line = (price * quantity + 500) // 1000
        for discount in row.get("discounts") or []:
            if discount.get("mode") != "VALUE" or discount.get("type") not in ("DISCOUNT", "EXTRA_CHARGE"):
                raise ApiError(422, "Непідтримувана знижка товару %s" % code)
            value = as_int(discount.get("value"), "discounts.value")
            line += value if discount["type"] == "EXTRA_CHARGE" else -value
        if line < 0:
            raise ApiError(422, "Сума рядка товару %s від'ємна" % code)
        total += line
        returned[code] = returned.get(code, 0) + quantity

    paid = 0
    for payment in payments:
        if payment.get("type") not in ("CASH", "CASHLESS"):
            raise ApiError(422, "Невідомий тип оплати %s" % payment.get("type"))
        value = as_int(payment.get("value"), "payments.value")
        if value < 0:
            raise ApiError(422, "Сума оплати від'ємна")
        paid += value
    if paid != total:
        raise ApiError(422, "Сума оплат %d не дорівнює сумі товарів %d" % (paid, total))

    if is_return:
        sold = {}
        for row in related["goods"]:
            code = str(row["good"]["code"]).strip()
            sold[code] = sold.get(code, 0) + row["quantity"]
        for earlier in STATE["receipts"].values():
            if earlier["is_return"] and earlier["related_receipt_id"] == related["id"] and earlier["status"] != "ERROR":
                for row in earlier["goods"]:
                    code = str(row["good"]["code"]).strip()
                    sold[code] = sold.get(code, 0) - row["quantity"]
        for code, quantity in returned.items():
            if quantity > sold.get(code, 0):
                raise ApiError(400, "Кількість повернення товару %s перевищує продану" % code)

    register = STATE["registers"][license_key]
    shift["_receipt_serial"] += 1
    return {
        "id": receipt_id, "status": "CREATED", "serial": shift["_receipt_serial"], "fiscal_code": None,
        "fiscal_date": None, "is_return": is_return, "related_receipt_id": related["id"] if related else None,
        "total_sum": total, "goods": goods, "payments": payments, "created_at": now_iso(),
        "shift": {"id": shift["id"], "serial": shift["serial"]},
        "cash_register": {"id": register["id"], "fiscal_number": register["fiscal_number"]},
        "transaction": {"id": str(uuid.uuid4()), "status": "PENDING", "response_error_message": None},
        "_license": license_key, "_due": time.monotonic() + OPTIONS["receipt_delay"],
    }


class Handler(BaseHTTPRequestHandler):
    server_version = "CheckBoxStandIn/1.0"

    def log_message(self, fmt, *args):
        pass

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def dispatch(self, method):
        try:
            path = self.path.split("?", 1)[0].rstrip("/")
            if path.startswith("/api/v1"):
                path = path[len("/api/v1"):]
            path = path.lstrip("/")
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length else b""
            try:
                body = json.loads(raw.decode("utf-8")) if raw.strip() else {}
            except ValueError:
                raise ApiError(422, "Некоректний JSON")
            if not isinstance(body, dict):
                raise ApiError(422, "Очікується JSON-об'єкт")
            with LOCK:
                status, data = self.route(method, path, body)
            self.reply(status, data)
        except ApiError as error:
            self.reply(error.status, {"message": error.message})

    def reply(self, status, data):
        payload = json.dumps(data, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def license(self):
        key = (self.headers.get("X-License-Key") or "").strip()
        if key not in STATE["registers"]:
            raise ApiError(403, "Невірний ключ ліцензії каси")
        return key

    def session(self, need_license=True):
        auth = self.headers.get("Authorization") or ""
        token = auth[7:].strip() if auth.startswith("Bearer ") else ""
        session = STATE["tokens"].get(token)
        if session is None:
            raise ApiError(401, "Not authenticated")
        if need_license and self.license() != session["license"]:
            raise ApiError(403, "Ключ ліцензії не відповідає сесії касира")
        return token, session

    def route(self, method, path, body):
        if method == "POST" and path in ("cashier/signinPinCode", "cashier/signin"):
            key = self.license()
            if path == "cashier/signinPinCode":
                found = [c for c in STATE["cashiers"] if c["pin"] and c["pin"] == str(body.get("pin_code") or "")]
            else:
                found = [c for c in STATE["cashiers"] if c["login"] and c["login"] == str(body.get("login") or "")
                         and c["password"] == str(body.get("password") or "")]
            if not found:
                raise ApiError(403, "Невірні дані касира")
            token = secrets.token_hex(24)
            STATE["tokens"][token] = {"cashier": found[0], "license": key}
            return 200, {"access_token": token, "token_type": "bearer"}
        if method == "POST" and path == "cashier/signout":
            token, _ = self.session(need_license=False)
            del STATE["tokens"][token]
            return 200, {}

        _, session = self.session()
        key = session["license"]
        register = STATE["registers"][key]
        if method == "GET" and path == "cashier/me":
            cashier = session["cashier"]
            return 200, {"id": cashier["id"], "full_name": cashier["full_name"]}
        if method == "GET" and path == "cashier/shift":
            shift = active_shift(key)
            if shift is None:
                raise ApiError(404, "Зміну не відкрито")
            return 200, public(shift)
        if method == "POST" and path == "shifts":
            if active_shift(key) is not None:
                raise ApiError(400, "Касир уже працює з відкритою зміною")
            register["shift_counter"] += 1
            shift = {"id": str(uuid.uuid4()), "serial": register["shift_counter"], "status": "CREATED",
                     "opened_at": None, "closed_at": None, "z_report": None, "created_at": now_iso(),
                     "cash_register": {"id": register["id"], "fiscal_number": register["fiscal_number"]},
                     "_license": key, "_due": time.monotonic() + OPTIONS["shift_delay"], "_receipt_serial": 0}
            STATE["shifts"][shift["id"]] = shift
            register["shift_id"] = shift["id"]
            return 202, public(shift)
        if method == "POST" and path == "shifts/close":
            shift = active_shift(key)
            if shift is None or shift["status"] != "OPENED":
                raise ApiError(400, "Немає відкритої зміни для закриття")
            shift["status"] = "CLOSING"
            shift["_due"] = time.monotonic() + OPTIONS["shift_delay"]
            return 202, public(shift)
        if method == "GET" and path.startswith("shifts/"):
            shift = STATE["shifts"].get(path[len("shifts/"):])
            if shift is None or shift["_license"] != key:
                raise ApiError(404, "Зміну не знайдено")
            advance_shift(shift)
            return 200, public(shift)
        if method == "POST" and path == "receipts/sell":
            if STATE["fail_receipts"] > 0:
                STATE["fail_receipts"] -= 1
                raise ApiError(503, "Сервіс тимчасово недоступний")
            receipt = check_receipt(key, body)
            STATE["receipts"][receipt["id"]] = receipt
            return 201, public(receipt)
        if method == "GET" and path.startswith("receipts/"):
            receipt = STATE["receipts"].get(path[len("receipts/"):])
            if receipt is None or receipt["_license"] != key:
                raise ApiError(404, "Чек не знайдено")
            advance_receipt(receipt)
            return 200, public(receipt)
        raise ApiError(404, "Not found")


def main():
    parser = argparse.ArgumentParser(description="CheckBox API stand-in for NorvaFen tests")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--register", action="append", default=[])
    parser.add_argument("--cashier", action="append", default=[])
    parser.add_argument("--shift-delay", type=float, default=0.5)
    parser.add_argument("--receipt-delay", type=float, default=0.3)
    parser.add_argument("--fail-receipts", type=int, default=0)
    args = parser.parse_args()

    for index, item in enumerate(args.register):
        key, _, fiscal = item.partition("=")
        STATE["registers"][key] = {"id": str(uuid.uuid4()), "fiscal_number": fiscal or str(4000000001 + index),
                                   "shift_id": None, "receipt_counter": 0, "shift_counter": 0}
    for item in args.cashier:
        pin, login, password, name = (item.split(":", 3) + ["", "", "", ""])[:4]
        STATE["cashiers"].append({"id": str(uuid.uuid4()), "pin": pin, "login": login, "password": password,
                                  "full_name": name or "Касир"})
    OPTIONS["shift_delay"] = args.shift_delay
    OPTIONS["receipt_delay"] = args.receipt_delay
    STATE["fail_receipts"] = args.fail_receipts

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening %d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
