"""STAND-IN for the mail API that the service posts its alerts to (the url in email_alerts.xml).

It takes the POSTed JSON message (To, Body, Subject, Token), answers 400 to malformed JSON,
appends each message as one line of JSON to the outbox file, and answers 200.
Usage: python3 mail_api.py PORT OUTBOX
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FIELDS = ("To", "Body", "Subject", "Token")


class MailHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            message = json.loads(data.decode("utf-8"))
            if not isinstance(message, dict) or any(not isinstance(message.get(f), str) for f in FIELDS):
                raise ValueError("not a message")
        except ValueError:
            self.answer(400, b"malformed JSON message")
            return
        with open(self.server.outbox, "a", encoding="utf-8") as outbox:
            outbox.write(json.dumps(message) + "\n")
        self.answer(200, b"sent")

    def answer(self, status, text):
        self.send_response(status)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), MailHandler)
    server.outbox = sys.argv[2]
    server.serve_forever()
