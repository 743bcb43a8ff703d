#!/usr/bin/env python3
"""Stand-in for the shop's web server, for the agent's legacy print path (/Printer/Legacy).
It answers from what is posted, with no fixed content:
  .../bill-html/print-job, receipt-print-job, payment-print-job: a BillRequest made from the posted
    order (its fields and items, a plain 80mm block template), or 204 with --no-blocks, which
    stands for a server whose block printing is turned off;
  ...-image routes: {success: true, data: "data:image/png;base64,..."}, a PNG with one bar per item
    (longer for a larger amount), or success: false when the order has no items.
Usage: shop_server.py PORT [--no-blocks]"""
import base64
import json
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port = int(sys.argv[1])
blocks = "--no-blocks" not in sys.argv[2:]


def png(items):
    width, bar, gap = 576, 24, 16
    amounts = [abs(float(i.get("amount") or i.get("price") or 1)) for i in items]
    top = max(amounts) or 1
    rows = []
    for a in amounts:
        length = max(8, int(width * a / top))
        rows += [bytes([0] * length + [255] * (width - length))] * bar + [bytes([255] * width)] * gap
    raw = b"".join(b"\0" + r for r in rows)

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))

    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, len(rows), 8, 0, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))


def bill(order):
    fields = {k: str(v) for k, v in order.items() if not isinstance(v, (dict, list)) and k != "onlyIfEnabled"}
    items = [{"name": str(i.get("name", "")), "quantity": i.get("quantity", 1), "price": i.get("price", 0),
              "amount": i.get("amount", 0)} for i in order.get("items", [])]
    return {
        "documentType": "bill",
        "printerName": order.get("printerName"),
        "blocksJson": {"paperSize": "80mm", "blocks": [
            {"type": "title", "align": "center", "fontSize": 16, "bold": True},
            {"type": "info-lines", "content": "\n".join(f"{k}: {{{k}}}" for k in fields)},
            {"type": "divider"},
            {"type": "items-table"},
            {"type": "divider"},
            {"type": "totals", "align": "right", "bold": True}]},
        "fields": fields,
        "items": items,
        "totals": [{"label": "Tổng cộng", "amount": sum(float(i["amount"]) for i in items), "emphasis": True}],
    }


class Shop(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            order = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            order = {}
        path = self.path.split("?")[0].rstrip("/")
        if "/bill-html/" in path and path.endswith("print-job"):
            return self.answer(200, bill(order)) if blocks else self.answer(204, None)
        if path.endswith("-image"):
            items = order.get("items") or []
            if not items:
                return self.answer(200, {"success": False, "message": "Đơn không có món"})
            return self.answer(200, {"success": True, "data": "data:image/png;base64," + base64.b64encode(png(items)).decode()})
        self.answer(404, {"success": False})

    def log_message(self, *args):
        pass

    def answer(self, status, body):
        data = b"" if body is None else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        # The server closes the connection after each answer; saying so keeps a client from reusing it.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(("127.0.0.1", port), Shop).serve_forever()
