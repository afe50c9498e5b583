#!/usr/bin/env python3
"""Stand-in for the remote consent platform, for running and testing the service here.

NOT the real platform: python3's http.server on 127.0.0.1, a thread per request, working on the
files it is given. It answers the calls that App makes:
  POST /Token                                   password grant -> a new random bearer token
  GET  /api/integration/SyncPackage?ClientId=   the platform's client id
  GET  /api/integration/SyncPackage?ClientId=X  the packages waiting in --packages (*.json)
  GET  /packages/<file>                         one package file
  POST /api/integration/EndSyncPackage          the listed packages move to --packages/entregues
  POST /api/Integration/ConfirmAnonymization    documents appended to --packages/confirmados.jsonl
Repeated slashes count as one and paths are read without regard to case. Every call but /Token
needs "Authorization: Bearer <token>" with a token it issued that has not expired, else 401.

Usage:
  python3 platform_server.py --port 18080 --user lgpd --password SECRET --client-id CLI-1 \
      --packages DIR [--token-seconds 3600]
"""
import argparse
import datetime
import http.server
import json
import os
import re
import secrets
import shutil
import threading
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body):
        data = json.dumps(body).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.send_header('Connection', 'close')
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def route(self):
        url = urllib.parse.urlsplit(self.path)
        return re.sub('/+', '/', url.path).rstrip('/').lower(), urllib.parse.parse_qs(url.query, keep_blank_values=True)

    def authorized(self):
        header = self.headers.get('Authorization', '')
        state = self.server.state
        with state.lock:
            expiry = state.tokens.get(header[7:]) if header.startswith('Bearer ') else None
        if expiry is None or expiry < datetime.datetime.now():
            self.reply(401, {'Message': 'Authorization has been denied for this request.'})
            return False
        return True

    def do_POST(self):
        path, _ = self.route()
        data = self.body()
        if path == '/token':
            return self.token(data)
        if not self.authorized():
            return
        request = json.loads(data.decode('utf-8') or '{}')
        state = self.server.state
        if path == '/api/integration/endsyncpackage':
            delivered = os.path.join(state.folder, 'entregues')
            os.makedirs(delivered, exist_ok=True)
            with state.lock:
                for name in state.listed.pop(request.get('ClientId'), []):
                    if os.path.exists(os.path.join(state.folder, name)):
                        shutil.move(os.path.join(state.folder, name), os.path.join(delivered, name))
            return self.reply(200, {})
        if path == '/api/integration/confirmanonymization':
            with state.lock, open(os.path.join(state.folder, 'confirmados.jsonl'), 'a', encoding='utf-8') as f:
                for document in request.get('Documents') or []:
                    f.write(json.dumps(dict(document, ClientId=request.get('ClientId'))) + '\n')
            return self.reply(200, {'Result': True})
        self.reply(404, {'Message': 'No HTTP resource was found that matches the request URI.'})

    def token(self, data):
        form = urllib.parse.parse_qs(data.decode('utf-8', 'replace'))
        options, state = self.server.options, self.server.state
        if form.get('grant_type') != ['password']:
            return self.reply(400, {'error': 'unsupported_grant_type'})
        if form.get('username') != [options.user] or form.get('password') != [options.password]:
            return self.reply(400, {'error': 'invalid_grant', 'error_description': 'The user name or password is incorrect.'})
        token = secrets.token_urlsafe(32)
        now = datetime.datetime.now().astimezone()
        expires = now + datetime.timedelta(seconds=options.token_seconds)
        with state.lock:
            state.tokens[token] = expires.replace(tzinfo=None)
        self.reply(200, {'access_token': token, 'token_type': 'bearer', 'expires_in': options.token_seconds,
                         '.issued': now.isoformat(), '.expires': expires.isoformat()})

    def do_GET(self):
        path, query = self.route()
        if not self.authorized():
            return
        options, state = self.server.options, self.server.state
        if path == '/api/integration/syncpackage':
            client_id = query.get('ClientId', [''])[0]
            if not client_id:
                return self.reply(200, {'ClientId': options.client_id, 'Packages': []})
            packages = []
            if client_id == options.client_id:
                names = sorted(n for n in os.listdir(state.folder) if n.lower().endswith('.json'))
                with state.lock:
                    state.listed[client_id] = names
                base = 'http://' + self.headers.get('Host', '127.0.0.1:%d' % options.port)
                packages = [{'Id': n[:-5], 'URL': base + '/packages/' + urllib.parse.quote(n)} for n in names]
            return self.reply(200, {'ClientId': client_id, 'Packages': packages})
        if path.startswith('/packages/'):
            name = os.path.basename(urllib.parse.unquote(path[len('/packages/'):]))
            match = [n for n in os.listdir(state.folder) if n.lower() == name.lower()]
            if match:
                with open(os.path.join(state.folder, match[0]), encoding='utf-8') as f:
                    return self.reply(200, json.load(f))
        self.reply(404, {'Message': 'No HTTP resource was found that matches the request URI.'})


class State:
    def __init__(self, folder):
        self.folder = folder
        self.lock = threading.Lock()
        self.tokens = {}
        self.listed = {}


def main():
    parser = argparse.ArgumentParser(description='Consent platform stand-in')
    parser.add_argument('--port', type=int, default=18080)
    parser.add_argument('--user', required=True)
    parser.add_argument('--password', required=True)
    parser.add_argument('--client-id', required=True)
    parser.add_argument('--packages', required=True, help='folder of the waiting package files')
    parser.add_argument('--token-seconds', type=int, default=3600)
    options = parser.parse_args()
    os.makedirs(options.packages, exist_ok=True)
    server = http.server.ThreadingHTTPServer(('127.0.0.1', options.port), Handler)
    server.daemon_threads = True
    server.options, server.state = options, State(options.packages)
    print('Platform stand-in listening on http://127.0.0.1:%d/' % options.port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
