#!/usr/bin/env python3
"""Stand-in of the VPN provider's portal, the maker's sign-in and billing service, which is not rebuilt:
plain pages at http://localhost:PORT/PAGE?session=...&vpn=...&device=...&app=...&connection=...
Each page shows what its query says and calls the Compresita window back through window.external.
Serve it with: python3 stubs/portal/portal.py [PORT]   (8080 by default, the PortalUrl setting's)"""
import html
import sys
import uuid
from collections import defaultdict
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

SIGN_OUT = '<button onclick="window.external.SignOut()">Sign out</button>'
PAGES = {
    'auth': 'Login <input id=login> Password <input id=password type=password> '
            '<button onclick="if (!login.value || !password.value) msg.innerText = \'Enter a login and a password.\';'
            ' else window.external.SignIn(\'{new}\')">Sign in</button><p id=msg></p>',
    'settings': 'Server <input id=server> Login <input id=login> Password <input id=password type=password> '
                '<button onclick="window.external.Install(server.value, login.value, password.value)">Install</button> '
                + SIGN_OUT,
    'status': SIGN_OUT,
    'purchase': '<p>Not paid: there is no way to pay here.</p>',
    'profile': SIGN_OUT,
}


class Portal(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        page = url.path.strip('/')
        if page not in PAGES:
            return self.send_error(404)
        query = defaultdict(str, {key: html.escape(values[0]) for key, values in parse_qs(url.query).items()})
        query['new'] = uuid.uuid4().hex
        body = '<p>Session {session}, VPN {vpn}, device {device}, app {app}, connection {connection}</p>' + PAGES[page]
        if page != 'auth' and not query['session']:
            body += '<script>window.external.RejectSession()</script>'
        data = ('<!DOCTYPE html><html><body>' + body.format_map(query) + '</body></html>').encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/html; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(('localhost', int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Portal).serve_forever()
