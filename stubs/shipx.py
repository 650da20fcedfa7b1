#!/usr/bin/env python3
"""Stand-in for InPost's ShipX API (not the real service): GET /v1/points?page=&per_page=
pages through the points of a JSON file (a list of point objects) and answers with items,
count, page, per_page and total_pages.

Usage: shipx.py POINTS_JSON [PORT]   (listens on 127.0.0.1, port 8081 by default)
"""
import http.server
import json
import math
import sys
from urllib.parse import parse_qs, urlparse

POINTS = json.load(open(sys.argv[1], encoding='utf-8'))


class Api(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != '/v1/points':
            return self.answer(404, {'error': 'not_found'})
        query = parse_qs(url.query)
        page = int(query.get('page', ['1'])[0])
        per_page = int(query.get('per_page', ['25'])[0])
        self.answer(200, {'items': POINTS[(page - 1) * per_page:page * per_page], 'count': len(POINTS), 'page': page,
                          'per_page': per_page, 'total_pages': max(1, math.ceil(len(POINTS) / per_page))})

    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 8081), Api).serve_forever()
