#!/usr/bin/env python3
"""Stand-in for a LAN printer (receipt or label printer on port 9100): accepts TCP connections
and appends every byte it receives to a file. Usage: sink.py PORT FILE"""
import socketserver
import sys

port, path = int(sys.argv[1]), sys.argv[2]


class Printer(socketserver.StreamRequestHandler):
    def handle(self):
        while data := self.request.recv(65536):
            with open(path, "ab") as f:
                f.write(data)


socketserver.ThreadingTCPServer.allow_reuse_address = True
with socketserver.ThreadingTCPServer(("0.0.0.0", port), Printer) as server:
    server.serve_forever()
