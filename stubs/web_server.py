#!/usr/bin/env python3
# Stand-in for the servers on the internet that the tools download from (OSM, SRTM tiles, CORINE,
# SBB, CAI, CAS, Piemonte, Russian maps, Ecuador). The program reaches it as its HTTP proxy
# (http_proxy=http://127.0.0.1:<port>), so the tools keep their URLs. A GET of
# http://<host>/<path>[?<query>] answers the file <root>/<host>/<path>[?<query>], 404 where there
# is none; a folder answers its index.html. The Overpass API (POST
# http://overpass-api.de/api/interpreter with a bbox-query) answers the OSM data of the box, cut by
# osmconvert out of <root>/overpass-api.de/planet.osm.
#
# Usage: web_server.py <root> [port]   (port 8080 when not given)
import http.server
import os
import subprocess
import sys
import urllib.parse
import xml.etree.ElementTree

ROOT = os.path.abspath(sys.argv[1])
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8080


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def answer(self, data):
        status = 200
        if data is None:
            status, data = 404, b'Not Found'
        self.send_response(status)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        name = url.path.lstrip('/') + ('?' + url.query if url.query else '')
        file = os.path.join(ROOT, url.hostname or '', *name.split('/'))
        if os.path.isdir(file):
            file = os.path.join(file, 'index.html')
        if not os.path.isfile(file):
            self.answer(None)
            return
        with open(file, 'rb') as content:
            self.answer(content.read())

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        planet = os.path.join(ROOT, 'overpass-api.de', 'planet.osm')
        if url.hostname != 'overpass-api.de' or url.path != '/api/interpreter' or not os.path.isfile(planet):
            self.answer(None)
            return
        box = xml.etree.ElementTree.fromstring(body).find('.//bbox-query')
        bounds = ','.join(box.get(side) for side in ('w', 's', 'e', 'n'))
        cut = subprocess.run(['osmconvert', planet, '-b=' + bounds, '--complete-ways', '--out-osm'], capture_output=True)
        self.answer(cut.stdout if cut.returncode == 0 else None)


http.server.ThreadingHTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
