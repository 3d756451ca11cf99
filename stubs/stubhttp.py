"""The request handler the HTTP stand-ins in stubs/ share: JSON (or raw bytes) answers with a length,
Connection: close, and no request log."""
import json
from http.server import BaseHTTPRequestHandler


class StubHandler(BaseHTTPRequestHandler):
    def end_headers(self):
        # HTTP/1.0 without this lets .NET reuse the connection the server is closing.
        self.send_header("Connection", "close")
        super().end_headers()

    def send(self, code, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass
