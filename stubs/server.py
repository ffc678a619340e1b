#!/usr/bin/env python3
"""Stand-in for the outside servers that the library calls, none of which can be reached here:
the receipt platform (ocr.receipt-platform.example), TextIn, Baidu AI, Tencent AI and Aliyun's
market OCR. It is an HTTPS proxy on 127.0.0.1: a CONNECT is answered with 200, the tunnel is
wrapped in TLS with the certificate that stubs/serve made, and the requests inside it are served
by host and path. The platform's partners and templates come from platform.json beside this file;
the OCR is done for real by Debian's Tesseract on the image that came in.

Usage: server.py DIR   (DIR holds cert.pem and key.pem; the port is written to DIR/port)
Each request appends a line to the file named by STUB_LOG: its path, and the platform's decoded
content and reply, or TextIn's x-ti-app-id.
"""
import base64, hashlib, json, math, os, ssl, subprocess, sys, tempfile, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, parse_qsl, quote_plus, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
# the placeholder credentials that src/ is configured with
API_APP_ID, API_APP_SECRET = 'YOUR_API_APP_ID', 'YOUR_API_APP_SECRET'
TENGXUN_APP_KEY = 'YOUR_TENGXUN_APP_KEY'
PLATFORM = 'ocr.receipt-platform.example'
LOG_LOCK = threading.Lock()


def ocr_lines(image):
    """The image's lines as Tesseract reads them: text, score (0 to 1), [x1, y1, x2, y2],
    rect (left, top, width, height), angle (degrees, first word's centre to last's), words."""
    with tempfile.NamedTemporaryFile() as f:
        f.write(image)
        f.flush()
        tsv = subprocess.run(['tesseract', f.name, 'stdout', '--psm', '6', 'tsv'],
                             capture_output=True, text=True).stdout
    lines = {}
    for row in tsv.splitlines()[1:]:
        c = row.split('\t')
        if len(c) == 12 and c[0] == '5' and c[11].strip():
            x, y, w, h = map(int, c[6:10])
            lines.setdefault(tuple(c[1:5]), []).append((x, y, x + w, y + h, float(c[10]) / 100, c[11]))
    result = []
    for words in lines.values():
        box = [min(w[0] for w in words), min(w[1] for w in words), max(w[2] for w in words), max(w[3] for w in words)]
        first, last = words[0], words[-1]
        angle = math.atan2(last[1] + last[3] - first[1] - first[3], max(last[0] + last[2] - first[0] - first[2], 1))
        result.append({'text': ' '.join(w[5] for w in words), 'score': round(sum(w[4] for w in words) / len(words), 3),
                       'position': box, 'rect': (box[0], box[1], box[2] - box[0], box[3] - box[1]),
                       'angle': round(math.degrees(angle), 2), 'words': words})
    return result


def envelope(data, msg='', success=True):
    return {'success': success, 'msg': msg, 'errorcode': '' if success else '1', 'timestamp': time.time(), 'data': data}


def platform(path, query, headers, body):
    """The receipt platform's GET api: query app_id, app_secret, app_time, content, app_sign,
    each URL-decoded; the sign is the MD5 of the first four as name=value joined by &."""
    fields = dict(parse_qsl(query, keep_blank_values=True))
    reply = platform_reply(path.rsplit('/', 1)[-1], fields)
    log('%s %s -> %s %s' % (path, fields.get('content', ''), reply['success'], reply['msg']))
    return reply


def platform_reply(name, fields):
    content = fields.get('content', '')
    signed = '&'.join(k + '=' + fields.get(k, '') for k in ('app_id', 'app_secret', 'app_time', 'content'))
    if hashlib.md5(signed.encode()).hexdigest().upper() != fields.get('app_sign'):
        return envelope(None, '签名错误', False)
    if fields.get('app_id') != API_APP_ID or fields.get('app_secret') != API_APP_SECRET:
        return envelope(None, '应用ID或应用密钥错误', False)
    try:
        content = json.loads(content, strict=False)
    except ValueError:
        return envelope(None, 'content不是JSON', False)
    with open(os.path.join(HERE, 'platform.json'), encoding='utf-8') as f:
        conf = json.load(f)
    partner = next((p for p in conf['partners'] if p['partnerId'] == content.get('partnerId')
                    and p['ocrKey'] == content.get('ocrKey')), None)
    if partner is None:
        return envelope(None, '合作商编码或OCR密钥错误', False)
    if name == 'OcrStatusUpdate':
        return envelope(True)
    template = next((t for t in conf['templates'] if t['buildingId'] == content.get('buildingId')
                     and t['ocrType'] == content.get('ocrType')), {})
    if name == 'OcrPartnerTemplateList' and template.get('templateListError'):
        return envelope(None, template['templateListError'], False)
    if name == 'OcrPartnerTemplateList':
        return envelope(template.get('ocrConfig') or {'partnerId': partner['partnerId'],
                        'buildingId': content.get('buildingId'), 'templateType': content.get('ocrType')})
    data = {k: content.get(k) for k in ('partnerId', 'buildingId', 'storeCode', 'ocrType', 'callType')}
    data.update(sequenceNo=uuid.uuid4().hex, status=partner['status'],
                ocrTemplateLastModifyTime=template.get('ocrTemplateLastModifyTime', ''))
    return envelope(data)


def textin(path, query, headers, body):
    """TextIn's general text recognition: the body is the image."""
    lines = [{'text': l['text'], 'score': l['score'], 'position': l['position'], 'angle': l['angle']} for l in ocr_lines(body)]
    image_angle = round(sum(l['angle'] for l in lines) / len(lines), 2) if lines else 0.0
    return {'code': 200, 'message': 'success', 'result': {'image_angle': image_angle, 'lines': lines}}


def textin_table(path, query, headers, body):
    """TextIn's table recognition: a row per text line, a cell per run of words split at wide gaps."""
    cells = []
    for row, line in enumerate(ocr_lines(body)):
        runs = []
        for w in line['words']:
            if runs and w[0] - runs[-1][-1][2] <= line['position'][3] - line['position'][1]:
                runs[-1].append(w)
            else:
                runs.append([w])
        cells += [{'start_row': row, 'end_row': row, 'start_col': col, 'end_col': col,
                   'text': ' '.join(w[5] for w in run)} for col, run in enumerate(runs)]
    return {'code': 200, 'message': 'success', 'result': {'tables': [{'table_cells': cells}]}}


def baidu_token(path, query, headers, body):
    return {'access_token': uuid.uuid4().hex, 'expires_in': 2592000, 'scope': 'public brain_all_scope'}


def baidu_accurate(path, query, headers, body):
    """Baidu's accurate OCR: form fields image (base64), detect_direction, probability."""
    form = parse_qs(body.decode())
    words = [{'words': l['text'], 'probability': {'average': l['score'], 'min': min(w[4] for w in l['words']),
              'variance': 0}} for l in ocr_lines(base64.b64decode(form['image'][0]))]
    return {'log_id': int(time.time() * 1000), 'direction': 0, 'words_result_num': len(words), 'words_result': words}


def tengxun(path, query, headers, body):
    """Tencent AI's general OCR: form fields app_id, time_stamp, nonce_str, image (base64), sign."""
    form = {k: v[0] for k, v in parse_qs(body.decode()).items()}
    signed = '&'.join(k + '=' + quote_plus(form[k]) for k in sorted(form) if k != 'sign')
    if hashlib.md5((signed + '&app_key=' + TENGXUN_APP_KEY).encode()).hexdigest().upper() != form.get('sign'):
        return {'ret': 1, 'msg': 'sign invalid', 'data': {}}
    items = [{'itemstring': l['text'], 'itemcoord': [dict(zip(('x', 'y', 'width', 'height'), l['rect']))]}
             for l in ocr_lines(base64.b64decode(form['image']))]
    return {'ret': 0, 'msg': 'ok', 'data': {'angle': 0, 'item_list': items}}


def ali(path, query, headers, body):
    """Aliyun's general OCR: JSON {"image": base64, "configure": {...}}, header Authorization: APPCODE."""
    if not (headers.get('Authorization') or '').startswith('APPCODE '):
        return 403, 'Invalid AppCode'
    ret = [{'word': l['text'], 'prob': l['score'], 'rect': dict(zip(('left', 'top', 'width', 'height'), l['rect']), angle=0)}
           for l in ocr_lines(base64.b64decode(json.loads(body)['image']))]
    return {'request_id': str(uuid.uuid4()), 'ret': ret, 'success': True}


ROUTES = {
    (PLATFORM, '/ocrapi/api/Basics/OcrAuthentication'): platform,
    (PLATFORM, '/ocrapi/api/Basics/OcrPartnerTemplateList'): platform,
    (PLATFORM, '/ocrapi/api/Basics/OcrStatusUpdate'): platform,
    ('api.textin.com', '/robot/v1.0/api/text_recognize_3d1'): textin,
    ('api.textin.com', '/ai/service/v2/recognize/table'): textin_table,
    ('aip.baidubce.com', '/oauth/2.0/token'): baidu_token,
    ('aip.baidubce.com', '/rest/2.0/ocr/v1/accurate_basic'): baidu_accurate,
    ('api.ai.qq.com', '/fcgi-bin/ocr/ocr_generalocr'): tengxun,
    ('tysbgpu.market.alicloudapi.com', '/api/predict/ocr_general'): ali,
}


def log(line):
    if os.environ.get('STUB_LOG'):
        with LOG_LOCK, open(os.environ['STUB_LOG'], 'a', encoding='utf-8') as f:
            f.write(line.replace('\n', ' ') + '\n')


class Served(BaseHTTPRequestHandler):
    """The requests inside one TLS tunnel."""
    protocol_version = 'HTTP/1.1'

    def do_GET(self):
        url = urlsplit(self.path)
        route = ROUTES.get((self.headers.get('Host', '').split(':')[0], url.path))
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if route is None:
            log(url.path + ' 404')
            return self.reply(404, b'not found', {})
        if route is not platform:
            log((url.path + ' ' + self.headers.get('x-ti-app-id', '')).strip())
        reply = route(url.path, url.query, self.headers, body)
        if isinstance(reply, tuple):
            return self.reply(reply[0], reply[1].encode(), {'X-Ca-Error-Message': reply[1]})
        self.reply(200, json.dumps(reply, ensure_ascii=False).encode('utf-8'), {'Content-Type': 'application/json; charset=utf-8'})

    do_POST = do_GET

    def reply(self, status, data, headers):
        self.send_response(status)
        for k, v in headers.items():
            self.send_header(k, v)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


class Proxy(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_CONNECT(self):
        self.send_response(200, 'Connection established')
        self.end_headers()
        self.close_connection = True
        Served(self.server.tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server)

    def log_message(self, *args):
        pass


def main():
    folder = sys.argv[1]
    server = ThreadingHTTPServer(('127.0.0.1', 0), Proxy)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(os.path.join(folder, 'cert.pem'), os.path.join(folder, 'key.pem'))
    with open(os.path.join(folder, 'port.tmp'), 'w') as f:
        f.write(str(server.server_address[1]))
    os.rename(os.path.join(folder, 'port.tmp'), os.path.join(folder, 'port'))
    server.serve_forever()


if __name__ == '__main__':
    main()
