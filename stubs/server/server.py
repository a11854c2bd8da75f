#!/usr/bin/env python3
"""Stand-in for the jalrarix server: the scan, status, claim and benchmark-challenge calls the
program makes, kept in memory. Listens on 127.0.0.1, port from the first argument (default 5080).
CODE_TTL sets how many seconds a code works (default 1800)."""
import html, json, os, secrets, string, sys, threading
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

TTL = int(os.environ.get('CODE_TTL', '1800'))
lock = threading.Lock()
nonces = set()
scans = {}  # code -> {'report', 'expires', 'claimed'}

TEXT = {
    'bad': ('Dữ liệu quét không hợp lệ.', 'The scan data is not valid.'),
    'nonce': ('Mã thử thách đo hiệu năng không hợp lệ.', 'The benchmark challenge is not valid.'),
    'title': ('Nhập mã máy', 'Enter the machine code'),
    'code': ('Mã', 'Code'),
    'machine': ('Tên máy', 'Machine name'),
    'handle': ('Tài khoản', 'Handle'),
    'claim': ('Gắn vào tài khoản', 'Link to account'),
    'claimed': ('Đã gắn mã %s vào %s.', 'Code %s is linked to %s.'),
    'unknown': ('Không có mã %s.', 'There is no code %s.'),
    'expired': ('Mã %s đã hết hạn.', 'Code %s has expired.'),
    'taken': ('Mã %s đã được gắn rồi.', 'Code %s is already linked.'),
}


def now():
    return datetime.now(timezone.utc)


class Handler(BaseHTTPRequestHandler):
    def t(self, key, en=None):
        if en is None:
            en = self.headers.get('x-lang', 'vi') == 'en'
        return TEXT[key][1 if en else 0]

    def reply(self, status, body, kind='application/json; charset=utf-8'):
        data = (json.dumps(body) if kind.startswith('application/json') else body).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def base(self):
        return 'http://%s:%d' % self.server.server_address[:2]

    def do_POST(self):
        path = urlsplit(self.path).path
        if path == '/api/v1/bench/start':
            nonce = secrets.token_hex(16)
            with lock:
                nonces.add(nonce)
            return self.reply(200, {'nonce': nonce})
        if path == '/api/v1/scans':
            return self.create_scan()
        if path in ('/quet', '/en/quet'):
            return self.claim(path.startswith('/en/'))
        self.reply(404, {'message': 'not found'})

    def create_scan(self):
        try:
            report = json.loads(self.body())
        except ValueError:
            report = None
        ok = isinstance(report, dict) and report.get('agent') and isinstance(report.get('cpu'), dict) and report['cpu'].get('name')
        if not ok:
            return self.reply(400, {'message': self.t('bad')})
        bench = report.get('bench')
        nonce = bench.get('nonce') if isinstance(bench, dict) else None
        with lock:
            if nonce is not None and nonce not in nonces:
                return self.reply(400, {'message': self.t('nonce')})
            code = ''.join(secrets.choice(string.ascii_uppercase + string.digits) for _ in range(6))
            expires = now() + timedelta(seconds=TTL)
            scans[code] = {'report': report, 'expires': expires, 'claimed': None}
        url = '%s/quet?code=%s' % (self.base(), code)
        self.reply(200, {'code': code, 'pretty': code[:3] + '-' + code[3:], 'qr': url, 'claimUrl': url,
                         'expiresAt': expires.strftime('%Y-%m-%dT%H:%M:%SZ')})

    def claim(self, en):
        form = {k: v[0].strip() for k, v in parse_qs(self.body().decode('utf-8')).items()}
        code = form.get('code', '').replace('-', '').upper()
        with lock:
            scan = scans.get(code)
            if scan is None:
                msg = self.t('unknown', en) % code
            elif scan['claimed']:
                msg = self.t('taken', en) % code
            elif scan['expires'] <= now():
                msg = self.t('expired', en) % code
            else:
                scan['claimed'] = {'machineName': form.get('machineName') or None, 'handle': form.get('handle') or None}
                msg = self.t('claimed', en) % (code, form.get('machineName') or '?')
        self.reply(200, self.page(en, code, msg), 'text/html; charset=utf-8')

    def page(self, en, code, msg=''):
        t = lambda key: html.escape(self.t(key, en))
        return ('<!doctype html><meta charset="utf-8"><title>jalrarix</title><h1>%s</h1><p>%s</p>'
                '<form method="post"><label>%s <input name="code" value="%s"></label><br>'
                '<label>%s <input name="machineName"></label><br><label>%s <input name="handle"></label><br>'
                '<button>%s</button></form>') % (t('title'), html.escape(msg), t('code'), html.escape(code),
                                                   t('machine'), t('handle'), t('claim'))

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path in ('/quet', '/en/quet'):
            code = parse_qs(url.query).get('code', [''])[0]
            return self.reply(200, self.page(url.path.startswith('/en/'), code), 'text/html; charset=utf-8')
        if url.path.startswith('/api/v1/scans/'):
            with lock:
                scan = scans.get(url.path.rsplit('/', 1)[1])
                if scan is None:
                    return self.reply(404, {'message': 'not found'})
                return self.reply(200, {'claimed': scan['claimed'], 'expired': scan['expires'] <= now()})
        self.reply(404, {'message': 'not found'})


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5080
    server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    print('jalrarix stand-in on %s:%d' % server.server_address[:2], flush=True)
    server.serve_forever()
