#!/usr/bin/env python3
"""Stand-in for the NorvaFen director-network sync server (cloud sync of a store), for tests and local runs.

Written from the program's callers (CloudSyncService, SyncProtocol, CloudSnapshot, sync_outbox rows), not from
any real service. JSON over HTTP on 127.0.0.1, state kept in memory:

  POST /v1/admin/enrollment-codes   -> {"enrollmentCode": "..."}   issues a single-use enrolment code (director side)
  POST /v1/devices/enroll           {enrollmentCode, deviceId, deviceName, companyGlobalId, storeGlobalId,
                                     protocolVersion, payloadContract} -> {"deviceToken": "..."}
  POST /v1/snapshots   (Bearer)     a CloudSnapshot as the program serializes it; kept once per BatchId
  POST /v1/events      (Bearer)     {"batchId": "...", "events": [sync_outbox rows]}; each PayloadSha256 must equal
                                     sha256(PayloadJson) (UTF-8, lower-case hex, as SyncProtocol.Sha256Hex);
                                     kept once per batch id and per EventId / DedupeKey
  GET  /v1/admin/summary            counts per device (what tests check)
  GET  /cabinet                     the director's web cabinet: stores, last snapshot, received events

Run: python3 sync_server.py [--port 0]; the first stdout line is "listening <port>".
"""
import argparse
import hashlib
import html
import json
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PROTOCOL_VERSION = 1
CONTRACT = "norvafen.entity-change"

lock = threading.Lock()
codes = set()            # unused enrolment codes
devices = {}             # sha256(token) -> device record
snapshots = {}           # BatchId -> snapshot
batches = {}             # batchId -> answer given
events = {}              # EventId -> event
dedupe_keys = set()


def token_hash(token):
    return hashlib.sha256(token.encode("utf-8")).hexdigest()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("cloud-sync: " + (fmt % args) + "\n")

    def send_json(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        try:
            value = json.loads(raw.decode("utf-8-sig") or "{}")
        except ValueError:
            return None
        return value if isinstance(value, dict) else None

    def device(self):
        auth = self.headers.get("Authorization") or ""
        if not auth.startswith("Bearer "):
            return None
        return devices.get(token_hash(auth[len("Bearer "):].strip()))

    def do_GET(self):
        if self.path == "/v1/admin/summary":
            with lock:
                body = {"devices": [
                    {"deviceId": d["deviceId"], "storeGlobalId": d["storeGlobalId"],
                     "snapshots": d["snapshots"], "events": d["events"],
                     "lastDaily": (d["lastSnapshot"] or {}).get("Daily")} for d in devices.values()],
                    "snapshots": len(snapshots), "events": len(events), "batches": len(batches)}
            self.send_json(200, body)
        elif self.path in ("/", "/cabinet"):
            self.send_cabinet()
        else:
            self.send_json(404, {"message": "not found"})

    def do_POST(self):
        body = self.read_json()
        if body is None:
            self.send_json(400, {"message": "request body must be a JSON object"})
            return
        with lock:
            if self.path == "/v1/admin/enrollment-codes":
                code = secrets.token_hex(4).upper()
                codes.add(code)
                self.send_json(200, {"enrollmentCode": code})
            elif self.path == "/v1/devices/enroll":
                self.enroll(body)
            elif self.path in ("/v1/snapshots", "/v1/events"):
                device = self.device()
                if device is None:
                    self.send_json(401, {"message": "device token is not accepted"})
                elif self.path == "/v1/snapshots":
                    self.snapshot(device, body)
                else:
                    self.outbox(device, body)
            else:
                self.send_json(404, {"message": "not found"})

    def enroll(self, body):
        code = str(body.get("enrollmentCode") or "").strip().upper()
        if code not in codes:
            self.send_json(403, {"message": "enrollment code is unknown or already used"})
            return
        if body.get("protocolVersion") != PROTOCOL_VERSION or body.get("payloadContract") != CONTRACT:
            self.send_json(422, {"message": "unsupported protocol or payload contract"})
            return
        if not body.get("deviceId") or not body.get("storeGlobalId"):
            self.send_json(422, {"message": "deviceId and storeGlobalId are required"})
            return
        codes.discard(code)
        token = secrets.token_urlsafe(32)
        devices[token_hash(token)] = {
            "deviceId": body["deviceId"], "deviceName": body.get("deviceName"),
            "companyGlobalId": body.get("companyGlobalId"), "storeGlobalId": body["storeGlobalId"],
            "snapshots": 0, "events": 0, "lastSnapshot": None}
        self.send_json(200, {"deviceToken": token})

    def snapshot(self, device, body):
        batch_id = body.get("BatchId")
        identity = body.get("Identity") or {}
        if not batch_id:
            self.send_json(422, {"message": "BatchId is required"})
            return
        if identity.get("DeviceId") != device["deviceId"] or identity.get("StoreGlobalId") != device["storeGlobalId"]:
            self.send_json(403, {"message": "snapshot identity does not match the enrolled device and store"})
            return
        duplicate = batch_id in snapshots
        if not duplicate:
            snapshots[batch_id] = body
            device["snapshots"] += 1
            device["lastSnapshot"] = body
        self.send_json(200, {"accepted": True, "duplicate": duplicate})

    def outbox(self, device, body):
        batch_id = body.get("batchId")
        rows = body.get("events")
        if not batch_id or not isinstance(rows, list):
            self.send_json(422, {"message": "batchId and events are required"})
            return
        if batch_id in batches:
            self.send_json(200, batches[batch_id])
            return
        for row in rows:
            payload = row.get("PayloadJson") or ""
            if not row.get("EventId") or row.get("ContractName") != CONTRACT or row.get("ContractVersion") != PROTOCOL_VERSION:
                self.send_json(422, {"message": "event envelope is not " + CONTRACT + " v1"})
                return
            if hashlib.sha256(payload.encode("utf-8")).hexdigest() != str(row.get("PayloadSha256") or "").lower():
                self.send_json(422, {"message": "payload SHA-256 mismatch for event " + str(row.get("EventId"))})
                return
        accepted, duplicates = [], []
        for row in rows:
            if row["EventId"] in events or row.get("DedupeKey") in dedupe_keys:
                duplicates.append(row["EventId"])
                continue
            events[row["EventId"]] = row
            if row.get("DedupeKey"):
                dedupe_keys.add(row["DedupeKey"])
            device["events"] += 1
            accepted.append(row["EventId"])
        batches[batch_id] = {"accepted": accepted, "duplicates": duplicates}
        self.send_json(200, batches[batch_id])

    def send_cabinet(self):
        with lock:
            parts = ["<h1>NorvaFen: кабінет директора (stand-in)</h1>"]
            if not devices:
                parts.append("<p>Жодна каса ще не зареєстрована.</p>")
            for d in devices.values():
                snap = d["lastSnapshot"] or {}
                ident = snap.get("Identity") or {}
                daily = snap.get("Daily") or {}
                parts.append("<h2>" + html.escape(str(ident.get("StoreName") or d["storeGlobalId"])) + " / "
                             + html.escape(str(d["deviceName"] or d["deviceId"])) + "</h2>")
                parts.append("<p>Знімків: %d, подій: %d</p>" % (d["snapshots"], d["events"]))
                if daily:
                    parts.append("<table border=1>" + "".join(
                        "<tr><td>%s</td><td>%s</td></tr>" % (html.escape(k), html.escape(str(v)))
                        for k, v in daily.items()) + "</table>")
                    parts.append("<p>Попереджень по залишках: %d</p>" % len(snap.get("Alerts") or []))
            parts.append('<form method="post" action="/v1/admin/enrollment-codes">'
                         '<button>Видати код реєстрації каси</button></form>')
        data = ("<!doctype html><meta charset=utf-8><title>NorvaFen</title>" + "".join(parts)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8787)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening %d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
