#!/usr/bin/env python3
"""Stand-in for the printers themselves (not real devices): one listener a printer on
127.0.0.1, behind the CUPS queue's socket://127.0.0.1:PORT device; every job it receives is
saved whole as a new file in OUT_DIR/NAME/.

Usage: printers.py OUT_DIR NAME:PORT [NAME:PORT ...]
"""
import itertools
import os
import socketserver
import sys
import threading
import time

counter = itertools.count(1)


def listener(folder, port):
    os.makedirs(folder, exist_ok=True)

    class Job(socketserver.StreamRequestHandler):
        def handle(self):
            data = self.rfile.read()
            if not data:
                return
            name = os.path.join(folder, '%d-%04d.prn' % (time.time(), next(counter)))
            with open(name + '.part', 'wb') as f:
                f.write(data)
            os.rename(name + '.part', name)

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(('127.0.0.1', port), Job).serve_forever()


for spec in sys.argv[2:]:
    name, port = spec.split(':')
    threading.Thread(target=listener, args=(os.path.join(sys.argv[1], name), int(port))).start()
