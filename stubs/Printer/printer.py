#!/usr/bin/env python3
"""Printer stand-in: answers LEDM requests over HTTP/1.1 from a folder that is the printer's LEDM tree.

usage: printer.py ADDRESS PORT FOLDER
GET serves a file (200, or 404), PUT writes it (200), POST writes the body to a new file under the
path and answers 201 with its Location, DELETE removes it (200, or 404). Connections stay open.
"""
import http.server
import itertools
import os
import socket
import sys


class Printer(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def local(self):
        return os.path.join(FOLDER, self.path.split('?')[0].lstrip('/'))

    def answer(self, code, body=b'', location=None):
        self.send_response(code)
        if location:
            self.send_header('Location', location)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length', 0)))

    def do_GET(self):
        if not os.path.isfile(self.local()):
            return self.answer(404)
        with open(self.local(), 'rb') as f:
            self.answer(200, f.read())

    def do_PUT(self):
        os.makedirs(os.path.dirname(self.local()), exist_ok=True)
        with open(self.local(), 'wb') as f:
            f.write(self.body())
        self.answer(200)

    def do_POST(self):
        folder = self.local()
        os.makedirs(folder, exist_ok=True)
        name = next(str(n) for n in itertools.count(1) if not os.path.exists(os.path.join(folder, str(n))))
        with open(os.path.join(folder, name), 'wb') as f:
            f.write(self.body())
        self.answer(201, location=self.path.rstrip('/') + '/' + name)

    def do_DELETE(self):
        if not os.path.isfile(self.local()):
            return self.answer(404)
        os.remove(self.local())
        self.answer(200)


class Server(http.server.ThreadingHTTPServer):
    address_family = socket.AF_INET6 if ':' in sys.argv[1] else socket.AF_INET


if __name__ == '__main__':
    FOLDER = sys.argv[3]
    Server((sys.argv[1].strip('[]'), int(sys.argv[2])), Printer).serve_forever()
