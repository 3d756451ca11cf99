#!/usr/bin/env python3
"""Stand-in for the messaging platforms the channel providers call: Telegram Bot API, Twilio
(Messages, Calls, Content API), Meta Graph (WhatsApp Cloud, Messenger/Instagram, templates, media)
and the LINE Messaging API. One HTTP server answers all of them on one port; point every
Channels:*:ApiBase / GraphBase at it. Each request is appended to <folder>/requests.jsonl and is
listed by GET /_requests. A credential containing "bad" is refused (401, or Meta's code 190); one
containing "busy" gets 503 (a provider outage, for retries).
Usage: channels_stub.py [port] [folder]  (defaults 5090, ./channels)."""
import base64, itertools, json, os, re, sys, threading
from http.server import ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from stubhttp import StubHandler

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 5090
FOLDER = sys.argv[2] if len(sys.argv) > 2 else "channels"
IDS, LOCK, SEEN_RETRY_KEYS = itertools.count(1), threading.Lock(), set()
MEDIA = b"\x89PNG\r\n\x1a\n" + b"\0" * 64  # a tiny PNG-signed file for every media download


class Handler(StubHandler):
    def record(self, body):
        entry = {"method": self.command, "path": self.path, "headers": dict(self.headers), "body": body.decode("utf-8", "replace")}
        with LOCK:
            os.makedirs(FOLDER, exist_ok=True)
            with open(os.path.join(FOLDER, "requests.jsonl"), "a") as f:
                f.write(json.dumps(entry) + "\n")

    def credential(self):
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Basic "):
            return base64.b64decode(auth[6:]).decode("utf-8", "replace")
        return auth[7:] if auth.startswith("Bearer ") else ""

    def do_GET(self):
        self.handle_any(b"")

    def do_POST(self):
        self.handle_any(self.rfile.read(int(self.headers.get("Content-Length") or 0)))

    def handle_any(self, body):
        url, path = urlparse(self.path), urlparse(self.path).path
        if path == "/_requests":
            try:
                with open(os.path.join(FOLDER, "requests.jsonl")) as f:
                    return self.send(200, [json.loads(l) for l in f])
            except FileNotFoundError:
                return self.send(200, [])
        self.record(body)
        n, cred = next(IDS), self.credential()
        if "busy" in path + cred:
            return self.send(503, {"ok": False, "error": "temporarily unavailable"})
        if m := re.fullmatch(r"/bot([^/]+)/(\w+)", path):  # Telegram
            if "bad" in m[1]:
                return self.send(401, {"ok": False, "error_code": 401, "description": "Unauthorized"})
            if m[2] == "setWebhook":
                return self.send(200, {"ok": True, "result": True, "description": "Webhook was set"})
            if m[2] == "getFile":
                fid = parse_qs(url.query).get("file_id", ["f"])[0]
                return self.send(200, {"ok": True, "result": {"file_id": fid, "file_path": f"photos/{fid}.png"}})
            return self.send(200, {"ok": True, "result": {"message_id": n}})
        if path.startswith("/file/bot"):
            return self.send(200, MEDIA, "image/png")
        if m := re.fullmatch(r"/2010-04-01/Accounts/([^/]+)/(Messages|Calls)\.json", path):  # Twilio
            if not cred or "bad" in cred:
                return self.send(401, {"code": 20003, "message": "Authenticate", "status": 401})
            return self.send(201, {"sid": ("SM" if m[2] == "Messages" else "CA") + f"{n:032x}", "status": "queued"})
        if path == "/v1/ContentAndApprovals":
            return self.send(200, {"contents": [{"sid": "HX" + "0" * 32, "friendly_name": "order_update", "language": "en",
                "types": {"twilio/text": {"body": "Hi {{1}}, your order {{2}} has shipped."}},
                "approval_requests": {"status": "approved", "category": "UTILITY"}}], "meta": {"next_page_url": None}})
        if path.startswith("/v2/bot/message/"):  # LINE
            if "bad" in cred:
                return self.send(401, {"message": "Authentication failed"})
            if path.endswith("/content"):
                return self.send(200, MEDIA, "image/png")
            key = self.headers.get("X-Line-Retry-Key")
            with LOCK:
                repeat = key in SEEN_RETRY_KEYS
                SEEN_RETRY_KEYS.add(key)
            return self.send(409, {"message": "retry key already accepted"}) if key and repeat \
                else self.send(200, {"sentMessages": [{"id": str(n)}]})
        if path.startswith("/media/"):  # a Meta media download URL
            return self.send(200, MEDIA, "image/png")
        if re.fullmatch(r"/v[\d.]+/.+", path):  # Meta Graph
            if "bad" in cred:
                return self.send(400, {"error": {"message": "Invalid OAuth access token.", "type": "OAuthException", "code": 190}})
            if path.endswith("/messages"):
                return self.send(200, {"messages": [{"id": f"wamid.{n}"}], "message_id": f"m_{n}", "recipient_id": "r"})
            if path.endswith("/message_templates"):
                return self.send(200, {"data": [{"id": "1", "name": "order_update", "language": "en_US", "status": "APPROVED",
                    "category": "UTILITY", "components": [{"type": "BODY", "text": "Hi {{1}}, your order {{2}} has shipped."}]}]})
            media_id = path.rsplit("/", 1)[-1]
            return self.send(200, {"id": media_id, "url": f"http://{self.headers.get('Host')}/media/{media_id}", "mime_type": "image/png"})
        self.send(404, {"error": "not a stubbed endpoint"})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
