#!/usr/bin/env python3
"""Stand-in for the MINI-T400ME fiscal register (РРО), for tests only.

It opens a pseudo-terminal, prints `listening <pty path>` (put that path into PortName of mini-t400-settings.ini)
and answers NorvaFen's serial protocol (MiniT400ProtocolClient) from a live device state:
frames [ID][SIZE u16 LE][BODY][CRC-16/KERMIT u16 LE]; REQ 0x1B / NEXT 0x0C from the host; ACK0 0x06, ACK2 0x1D
(multipart, 3 product records a part), NAC0 0x15 (bad CRC), NAC1 0x04 (command refused) from the device.
Commands: V0 signature, GS status, GM monitor mask, 57 read products, 30 write product, OB cashier, O8 open
receipt, O1 item, O3 line discount/surcharge, O2 payment (closes the receipt once paid), O4 cancel, OC X/Z report.
The last-closed-receipt counter rises only when a receipt closes; the first receipt opens the shift, a Z closes it.

Fault injection: --drop CMD:N[:K] loses K host frames (default 1), starting with the N-th request of CMD,
as a dropped link would (the device never sees them and answers nothing).
On a pty under Mono 6.8 the test run needs ptyshim.so preloaded (see ptyshim.c).
Python 3 standard library only.
"""
import argparse
import os
import pty
import select
import struct
import time
import tty

REQ, NEXT, ACK0, ACK2, NAC0, NAC1 = 0x1B, 0x0C, 0x06, 0x1D, 0x15, 0x04
RECORD = 70


def crc16_kermit(data):
    crc = 0
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8408 if crc & 1 else crc >> 1
    return crc


def frame(ident, body=b""):
    head = bytes([ident]) + struct.pack("<H", len(body)) + body
    return head + struct.pack("<H", crc16_kermit(head))


class Refused(Exception):
    def __init__(self, code):
        super().__init__(code)
        self.code = code


class Register:
    def __init__(self, args):
        self.cashier_password = args.cashier_password
        self.report_password = 0
        self.goods_max = 10000
        self.products = {}  # code -> dict(flags, department, price, barcode, name(bytes 48), qty)
        self.cashier = 0
        self.shift_open = False
        self.shift_opened_at = 0.0
        self.shift_number = 0
        self.last_receipt = 0
        self.receipt = None  # dict(return, lines[[code, qty, price, total]], paid)
        self.monitor_mask = 0

    def status(self):
        flags = 0
        if self.shift_open:
            flags |= 0x80
        if self.receipt is not None:
            flags |= 0x20 | (0x10 if self.receipt["return"] else 0)
        flags2 = 0
        if self.shift_open:
            hours = (time.time() - self.shift_opened_at) / 3600
            flags2 |= (0x80 if hours > 24 else 0) | (0x40 if hours > 23 else 0)
        data = bytearray(30)
        data[0], data[1] = flags, flags2
        struct.pack_into("<I", data, 6, self.shift_number)
        struct.pack_into("<H", data, 10, self.shift_number & 0xFFFF)
        struct.pack_into("<I", data, 12, self.last_receipt)
        struct.pack_into("<H", data, 20, len(self.products))
        struct.pack_into("<H", data, 22, self.goods_max)
        data[29] = self.cashier
        return bytes(data)

    def record(self, code):
        p = self.products[code]
        return (struct.pack("<IBBIQ", code, p["flags"], p["department"], p["price"], p["barcode"])
                + p["name"] + struct.pack("<I", p["qty"]))

    def execute(self, cmd, data):
        handler = getattr(self, "cmd_" + cmd, None)
        if handler is None:
            raise Refused(1)
        return handler(data)

    def cmd_V0(self, data):
        return "MINI-T400ME stand-in NorvaFen".encode("cp1251") + b"\0"

    def cmd_GS(self, data):
        return self.status()

    def cmd_GM(self, data):
        return struct.pack("<I", self.monitor_mask)

    def cmd_57(self, data):
        if len(data) != 8:
            raise Refused(2)
        low, high = struct.unpack("<II", data)
        return b"".join(self.record(code) for code in sorted(self.products) if low <= code <= high)

    def cmd_30(self, data):
        if len(data) != RECORD:
            raise Refused(2)
        code, flags, department, price, barcode = struct.unpack_from("<IBBIQ", data, 0)
        qty = struct.unpack_from("<I", data, 66)[0]
        if not 1 <= code <= 999999 or (flags & 0x07) > 5 or department > 63:
            raise Refused(3)
        if self.receipt is not None:
            raise Refused(5)
        self.products[code] = dict(flags=flags, department=department, price=price, barcode=barcode,
                                   name=bytes(data[18:66]), qty=qty)
        return b""

    def cmd_OB(self, data):
        if len(data) != 5:
            raise Refused(2)
        number, password = struct.unpack("<BI", data)
        if not 1 <= number <= 8 or password != self.cashier_password:
            raise Refused(6)
        self.cashier = number
        return b""

    def cmd_O8(self, data):
        if len(data) != 1 or data[0] > 1:
            raise Refused(2)
        if self.receipt is not None or self.cashier == 0:
            raise Refused(7)
        if not self.shift_open:
            self.shift_open, self.shift_opened_at = True, time.time()
            self.shift_number += 1
        self.receipt = {"return": data[0] == 1, "lines": [], "paid": 0}
        return b""

    def cmd_O1(self, data):
        if len(data) != 13:
            raise Refused(2)
        _, qty, code, price = struct.unpack("<BIII", data)
        if self.receipt is None or self.receipt["paid"]:
            raise Refused(7)
        if code not in self.products or qty == 0:
            raise Refused(10)
        total = (qty * price + 500) // 1000
        self.receipt["lines"].append([code, qty, price, total])
        return b""

    def cmd_O3(self, data):
        if len(data) != 6:
            raise Refused(2)
        amount = int.from_bytes(data[1:6], "little")
        if self.receipt is None or not self.receipt["lines"] or self.receipt["paid"]:
            raise Refused(7)
        line = self.receipt["lines"][-1]
        if data[0] & 0x80:
            if amount > line[3]:
                raise Refused(11)
            line[3] -= amount
        else:
            line[3] += amount
        return b""

    def cmd_O2(self, data):
        if len(data) != 6 or data[0] > 7:
            raise Refused(2)
        amount = int.from_bytes(data[1:6], "little")
        if self.receipt is None or not self.receipt["lines"]:
            raise Refused(7)
        self.receipt["paid"] += amount
        total = sum(line[3] for line in self.receipt["lines"])
        if self.receipt["paid"] >= total:
            self.last_receipt += 1
            self.receipt = None
        return b""

    def cmd_O4(self, data):
        if self.receipt is None:
            raise Refused(7)
        self.receipt = None
        return b""

    def cmd_OC(self, data):
        if len(data) != 5 or data[0] > 1:
            raise Refused(2)
        z, password = struct.unpack("<BI", data)
        if password != self.report_password:
            raise Refused(6)
        if self.receipt is not None:
            raise Refused(7)
        if z:
            self.shift_open = False
        return b""


class Link:
    def __init__(self, master, register, drop):
        self.master = master
        self.register = register
        self.buffer = bytearray()
        self.parts = []  # (cmd, remaining payload parts) of a multipart answer
        self.drop = drop  # [cmd, nth, count]
        self.seen = {}
        self.dropping = 0

    def send(self, ident, body=b""):
        os.write(self.master, frame(ident, body))

    def feed(self, chunk):
        self.buffer += chunk
        while self.buffer:
            if self.buffer[0] not in (REQ, NEXT):
                del self.buffer[0]
                continue
            if len(self.buffer) < 3:
                return
            size = struct.unpack_from("<H", self.buffer, 1)[0]
            if size > 249:
                del self.buffer[0]
                continue
            if len(self.buffer) < 5 + size:
                return
            packet = bytes(self.buffer[:5 + size])
            del self.buffer[:5 + size]
            self.packet(packet[0], packet[3:3 + size], struct.unpack_from("<H", packet, 3 + size)[0] == crc16_kermit(packet[:3 + size]))

    def packet(self, ident, body, crc_ok):
        cmd = body[:2].decode("latin-1") if len(body) >= 2 else ""
        if ident == REQ and crc_ok and self.drop:
            self.seen[cmd] = self.seen.get(cmd, 0) + 1
            if cmd == self.drop[0] and self.seen[cmd] == self.drop[1]:
                self.dropping = self.drop[2]
        if self.dropping:
            self.dropping -= 1
            return
        if not crc_ok:
            self.send(NAC0, (body[:2] if len(body) >= 2 else b"\0\0") + b"\x01")
            return
        if ident == NEXT:
            if self.parts:
                self.answer_part()
            return
        self.parts = []
        if len(body) < 2:
            self.send(NAC1, b"\0\0" + struct.pack("<H", 2))
            return
        try:
            payload = self.register.execute(cmd, body[2:])
        except Refused as refused:
            self.send(NAC1, body[:2] + struct.pack("<H", refused.code))
            return
        chunks = [payload[i:i + 3 * RECORD] for i in range(0, len(payload), 3 * RECORD)] or [b""]
        self.parts = [(body[:2], chunk) for chunk in chunks]
        self.answer_part()

    def answer_part(self):
        echo, chunk = self.parts.pop(0)
        self.send(ACK2 if self.parts else ACK0, echo + chunk)


def parse_drop(value):
    parts = value.split(":")
    return [parts[0], int(parts[1]) if len(parts) > 1 else 1, int(parts[2]) if len(parts) > 2 else 1]


def main():
    parser = argparse.ArgumentParser(description="MINI-T400ME stand-in on a pseudo-terminal")
    parser.add_argument("--cashier-password", type=int, default=0)
    parser.add_argument("--drop", type=parse_drop, default=None, metavar="CMD:N[:K]")
    args = parser.parse_args()
    master, slave = pty.openpty()
    tty.setraw(slave)  # the stand-in keeps the slave open, so the master never sees EIO between connections
    path = os.ttyname(slave)
    link = Link(master, Register(args), args.drop)
    print("listening " + path, flush=True)
    while True:
        readable, _, _ = select.select([master], [], [], 1.0)
        if not readable:
            link.buffer.clear()  # a half frame that stalled for a second is discarded
            continue
        try:
            chunk = os.read(master, 4096)
        except OSError:
            time.sleep(0.05)
            continue
        link.feed(chunk)


if __name__ == "__main__":
    main()
