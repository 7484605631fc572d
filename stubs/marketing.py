"""STAND-IN for the marketing service that keeps the alert subscriptions (CMarketo).

GET  .../oauth/token                 issues an access token with expires_in (seconds)
POST .../rest/v1/leads.json          createOrUpdate: creates or updates each input lead by e-mail,
                                     answers its id and status
GET  .../rest/v1/lead/<id>.json      answers the lead's email, unsubscribed and subscribedSSDDashboard
A request with an unknown access token answers success false. Tokens live in memory, so a
restart rejects the tokens issued before it. The leads live in a JSON file, read at each request,
so a run can seed them: {"leads": [{"id": 1, "email": "...", "unsubscribed": false,
"subscribedSSDDashboard": true}]}.
Usage: python3 marketing.py PORT LEADS_FILE
"""
import json
import os
import re
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

TOKEN_LIFETIME = 3600
LEAD_FIELDS = ("email", "unsubscribed", "subscribedSSDDashboard")


class MarketingHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        url = urlparse(self.path)
        if url.path.endswith("/oauth/token"):
            token = secrets.token_hex(16)
            self.server.tokens.add(token)
            self.answer({"access_token": token, "token_type": "bearer",
                         "expires_in": TOKEN_LIFETIME, "scope": "api"})
            return
        match = re.search(r"/rest/v1/lead/(\d+)\.json$", url.path)
        if not match:
            self.answer({"success": False, "errors": [{"message": "Not found"}]}, 404)
        elif not self.authorized(url):
            self.refuse()
        else:
            leads = [lead for lead in self.server.load()["leads"] if lead["id"] == int(match.group(1))]
            self.answer({"requestId": secrets.token_hex(4), "success": True,
                         "result": [dict({"id": lead["id"]}, **{f: lead.get(f) for f in LEAD_FIELDS})
                                    for lead in leads]})

    def do_POST(self):
        url = urlparse(self.path)
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not url.path.endswith("/rest/v1/leads.json"):
            self.answer({"success": False, "errors": [{"message": "Not found"}]}, 404)
            return
        if not self.authorized(url):
            self.refuse()
            return
        try:
            request = json.loads(data.decode("utf-8"))
            inputs = request["input"]
            if request.get("action") != "createOrUpdate":
                raise ValueError("unknown action")
        except (ValueError, KeyError, TypeError):
            self.answer({"success": False, "errors": [{"message": "Invalid request"}]}, 400)
            return
        with self.server.lock:
            store = self.server.load()
            result = []
            for item in inputs:
                lead = next((l for l in store["leads"] if l["email"].lower() == item["email"].lower()), None)
                status = "updated"
                if lead is None:
                    lead = {"id": max([l["id"] for l in store["leads"]] + [0]) + 1, "email": item["email"]}
                    store["leads"].append(lead)
                    status = "created"
                lead.update({f: item[f] for f in LEAD_FIELDS[1:] if f in item})
                result.append({"id": lead["id"], "status": status})
            self.server.save(store)
        self.answer({"requestId": secrets.token_hex(4), "success": True, "result": result})

    def authorized(self, url):
        return parse_qs(url.query).get("access_token", [""])[0] in self.server.tokens

    def refuse(self):
        self.answer({"requestId": secrets.token_hex(4), "success": False,
                     "errors": [{"code": "601", "message": "Access token invalid"}]})

    def answer(self, body, status=200):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


class MarketingServer(ThreadingHTTPServer):
    def __init__(self, port, leads_file):
        super().__init__(("127.0.0.1", port), MarketingHandler)
        self.leads_file = leads_file
        self.tokens = set()
        self.lock = threading.Lock()

    def load(self):
        if not os.path.exists(self.leads_file):
            return {"leads": []}
        with open(self.leads_file, encoding="utf-8") as f:
            return json.load(f)

    def save(self, store):
        with open(self.leads_file, "w", encoding="utf-8") as f:
            json.dump(store, f, indent=1)


if __name__ == "__main__":
    MarketingServer(int(sys.argv[1]), sys.argv[2]).serve_forever()
