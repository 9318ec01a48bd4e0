#!/usr/bin/env python3
# Stands in for the maker's shop web site (Program.ShopUrl) on loopback of "this PC":
#   license_check.php    licence server that never confirms a licence: a JSON reply with no token
#   activate.php         licence server that always refuses: "ERR\n<code Lic knows>\n<message>"
#   activate_manual.php  the browser page for offline activation: refuses, issues no token
#   report_upload.php    keeps each report (its form fields) as $SHAREMEDIC_STATE/shop/report_<receipt>.txt
#                        and answers "OK\n<receipt>"
#   update.php           the update description (stubs/update.txt, Upd.Parse's format, with a sig=
#                        line that is no signature at all; @SHOP@ becomes this server's address)
#   /, download.php, buy.php   plain HTML pages
# Every request is logged to $SHAREMEDIC_STATE/shop/requests.log.
# No key, activation token or signature is ever made here.
#
#   python3 stubs/shop.py PORT [ADDRESS]        (ADDRESS defaults to 127.0.0.1)

import html
import json
import os
import re
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.environ.get("SHAREMEDIC_STATE") or sys.exit("shop.py: SHAREMEDIC_STATE is not set")
SHOP_DIR = os.path.join(STATE, "shop")
LOG = os.path.join(SHOP_DIR, "requests.log")
UPDATE_FILE = os.path.join(HERE, "update.txt")
lock = threading.Lock()

# activate.php reasons, as Lic.ParseActReply / Lic.ActAdvice know them
ACT_MESSAGES = {
    "BAD_KEY": "등록되지 않은 라이선스 키입니다. 키를 다시 확인하세요.",
    "BAD_HWID": "PC 코드 형식이 올바르지 않습니다.",
}
HWID_RE = re.compile(r"^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$")


def page(title, text):
    body = ("<!DOCTYPE html>\n<html lang=\"ko\"><head><meta charset=\"utf-8\"><title>%s</title></head>\n"
            "<body><h1>%s</h1><p>%s</p></body></html>\n") % (html.escape(title), html.escape(title), html.escape(text))
    return body.encode("utf-8")


def write_atomic(path, data):
    tmp = path + ".tmp"
    with open(tmp, "wb") as f:
        f.write(data)
    os.replace(tmp, path)


def new_receipt():
    # SM-<date>-<n>: n counts the reports already kept today, so numbers never repeat in a state folder
    day = time.strftime("%Y%m%d")
    n = sum(1 for f in os.listdir(SHOP_DIR) if f.startswith("report_SM-" + day + "-")) + 1
    return "SM-%s-%04d" % (day, n)


class Shop(BaseHTTPRequestHandler):
    server_version = "ShopStandIn/1.0"

    def log_message(self, fmt, *args):
        pass    # requests.log holds the record

    def send(self, status, data, ctype="text/plain; charset=utf-8"):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)
        self.record(status, len(data))

    def record(self, status, size):
        fields = " ".join("%s=%s" % (k, ("<%d chars>" % len(v)) if len(v) > 60 else v.replace("\t", " ").replace("\n", " "))
                          for k, v in sorted(self.form.items()))
        line = "%s\t%s\t%s %s\t%d\t%d\t%s\t%s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), self.client_address[0], self.command,
                                                   self.path, status, size, self.headers.get("User-Agent", ""), fields)
        with lock:
            with open(LOG, "a", encoding="utf-8") as f:
                f.write(line)

    def read_form(self):
        url = urlsplit(self.path)
        form = {k: v[-1] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        n = int(self.headers.get("Content-Length") or 0)
        if n > 0:
            raw = self.rfile.read(n).decode("utf-8", "replace")
            form.update({k: v[-1] for k, v in parse_qs(raw, keep_blank_values=True).items()})
        return url.path, form

    def do_GET(self):
        self.handle_any()

    def do_POST(self):
        self.handle_any()

    def do_HEAD(self):
        self.handle_any()

    def handle_any(self):
        self.form = {}
        try:
            path, self.form = self.read_form()
        except Exception:
            path = urlsplit(self.path).path
        name = path.rstrip("/").rsplit("/", 1)[-1]
        try:
            handler = ROUTES.get(name)
            if handler is None:
                self.send(404, page("찾을 수 없음", "요청한 페이지가 없습니다: " + path), "text/html; charset=utf-8")
            else:
                handler(self)
        except Exception as e:
            self.send(500, ("ERR\nSERVER\n서버 오류: %s\n" % e).encode("utf-8"))

    # ---- licence server: never confirms, never issues a token ----
    def license_check(self):
        reply = {"ok": False, "status": "unavailable",
                 "message": "이 서버는 라이선스 확인 증표를 발급하지 않습니다."}
        self.send(200, json.dumps(reply, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def activate(self):
        key = self.form.get("key", "").strip()
        hwid = self.form.get("hwid", "").strip().upper()
        code = "BAD_HWID" if key.startswith("SM1-") and not HWID_RE.match(hwid) else "BAD_KEY"
        self.send(200, ("ERR\n%s\n%s\n" % (code, ACT_MESSAGES[code])).encode("utf-8"))

    def activate_manual(self):
        self.send(200, page("PC 등록 (증표 발급)", "이 서버에서는 증표를 발급할 수 없습니다. 등록되지 않은 라이선스 키입니다."),
                  "text/html; charset=utf-8")

    # ---- error reports ----
    def report_upload(self):
        if self.command != "POST":
            self.send(405, "ERR\nFORM\nPOST 로 보내야 합니다.\n".encode("utf-8"))
            return
        body = self.form.get("body", "")
        if not body.strip():
            self.send(200, "ERR\nFORM\n보고서 내용이 비어 있습니다.\n".encode("utf-8"))
            return
        with lock:
            receipt = new_receipt()
            head = "".join("%s: %s\n" % (k, self.form.get(k, "").replace("\r", "").replace("\n", "\\n"))
                           for k in ("v", "contact", "note", "situation", "tags"))
            extra = "".join("%s: %s\n" % (k, v.replace("\r", "").replace("\n", "\\n")) for k, v in sorted(self.form.items())
                            if k not in ("body", "v", "contact", "note", "situation", "tags"))
            text = "receipt: %s\nreceived: %s\nfrom: %s\n%s%s\n%s" % (
                receipt, time.strftime("%Y-%m-%d %H:%M:%S"), self.client_address[0], head, extra, body)
            write_atomic(os.path.join(SHOP_DIR, "report_%s.txt" % receipt), text.encode("utf-8"))
        self.send(200, ("OK\n%s\n" % receipt).encode("utf-8"))

    # ---- updates and pages ----
    def update_txt(self):
        host = self.headers.get("Host") or "%s:%d" % self.server.server_address[:2]
        with open(UPDATE_FILE, "rb") as f:
            data = f.read().replace(b"@SHOP@", ("http://" + host).encode("ascii", "replace"))
        self.send(200, data)

    def home(self):
        self.send(200, page("ShareMedic", "Windows 공유 / 네트워크 / 프린터 오류 응급처치 도구"), "text/html; charset=utf-8")

    def download(self):
        self.send(200, page("ShareMedic 다운로드", "최신 버전은 v4.0.53 입니다. 이 시험용 사이트에는 내려받을 파일이 없습니다."),
                  "text/html; charset=utf-8")

    def buy(self):
        kind = self.form.get("kind", "")
        what = {"usb": "USB 라이선스", "pc": "PC 라이선스"}.get(kind, "ShareMedic Pro")
        self.send(200, page(what + " 구매", "이 시험용 사이트에서는 구매할 수 없습니다."), "text/html; charset=utf-8")


ROUTES = {
    "": Shop.home,
    "license_check.php": Shop.license_check,
    "activate.php": Shop.activate,
    "activate_manual.php": Shop.activate_manual,
    "report_upload.php": Shop.report_upload,
    "update.php": Shop.update_txt,
    "download.php": Shop.download,
    "buy.php": Shop.buy,
}


def main():
    if len(sys.argv) < 2:
        sys.exit("usage: shop.py PORT [ADDRESS]")
    port = int(sys.argv[1])
    addr = sys.argv[2] if len(sys.argv) > 2 else "127.0.0.1"
    os.makedirs(SHOP_DIR, exist_ok=True)
    srv = ThreadingHTTPServer((addr, port), Shop)
    srv.daemon_threads = True
    sys.stderr.write("shop: listening on http://%s:%d (state %s)\n" % (addr, port, STATE))
    sys.stderr.flush()
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
