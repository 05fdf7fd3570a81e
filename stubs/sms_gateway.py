#!/usr/bin/env python3
"""Stand-in for the SMS gateway that TerminalController.SendSMS calls (its address is the
SmsGatewayUrl setting in Web.config). No SMS is sent: GET /api?action=sendmessage with a
recipient and messagedata writes the recipient and the decoded text to the log as one JSON
line and answers 200; an empty recipient or another action answers 400.
Usage: sms_gateway.py [port, default 9443] [log file, default .run/sms-gateway.log]"""
import json, os, sys
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 9443
LOG = sys.argv[2] if len(sys.argv) > 2 else os.path.join(ROOT, ".run", "sms-gateway.log")


class Gateway(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        recipient = query.get("recipient", [""])[0]
        if url.path != "/api" or query.get("action", [""])[0] != "sendmessage" or not recipient:
            return self.answer(400, "ERROR")
        with open(LOG, "a", encoding="utf-8") as log:
            log.write(json.dumps({"time": datetime.now().isoformat(), "recipient": recipient,
                                  "text": query.get("messagedata", [""])[0]}, ensure_ascii=False) + "\n")
        self.answer(200, "OK")

    def log_message(self, *args):
        pass

    def answer(self, code, body):
        self.send_response(code)
        self.send_header("Content-Type", "text/plain")
        self.end_headers()
        self.wfile.write(body.encode())


os.makedirs(os.path.dirname(LOG), exist_ok=True)
ThreadingHTTPServer(("127.0.0.1", PORT), Gateway).serve_forever()
