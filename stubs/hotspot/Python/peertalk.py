# Stand-in for the Python helper that serves the local web app: an HTTP server on the registry's
# WebapplicationPort (read from Mono's registry store) that answers
# /selteno/hotspot/resetPairing?id=... and prints each request.
import os
import xml.etree.ElementTree as ElementTree
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse

store = os.environ.get('MONO_REGISTRY_PATH', '/etc/mono/registry')
values = ElementTree.parse(os.path.join(store, 'LocalMachine/software/norvofen/seltenooffline/values.xml')).getroot()
port = int(next(value.text for value in values if value.get('name') == 'WebapplicationPort'))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        found = urlparse(self.path).path == '/selteno/hotspot/resetPairing'
        body = b'{"reset": true}' if found else b'{"error": "not found"}'
        self.send_response(200 if found else 404)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        print(format % args)


print('peertalk listening on port %d' % port)
HTTPServer(('127.0.0.1', port), Handler).serve_forever()
