#!/usr/bin/env python3
"""Stand-in for an SMTP server: accepts every message and writes it, as received, to a folder
(one .eml file per message). Usage: smtp_sink.py [port] [folder]  (defaults 2525, ./mail)."""
import os, socketserver, sys, time

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 2525
FOLDER = sys.argv[2] if len(sys.argv) > 2 else "mail"


class Session(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.reply("220 smtp-sink ready")
        sender, recipients = None, []
        while line := self.rfile.readline():
            cmd = line.decode("utf-8", "replace").strip()
            verb = cmd[:4].upper()
            if verb in ("HELO", "EHLO"):
                self.reply("250 smtp-sink")
            elif verb == "MAIL":
                sender, recipients = cmd[10:].strip(" <>"), []
                self.reply("250 OK")
            elif verb == "RCPT":
                recipients.append(cmd[8:].strip(" <>"))
                self.reply("250 OK")
            elif verb == "DATA":
                self.reply("354 end with <CRLF>.<CRLF>")
                data = []
                while (chunk := self.rfile.readline()) and chunk.rstrip(b"\r\n") != b".":
                    data.append(chunk[1:] if chunk.startswith(b"..") else chunk)
                os.makedirs(FOLDER, exist_ok=True)
                name = os.path.join(FOLDER, f"{time.time_ns()}.eml")
                with open(name, "wb") as f:
                    f.write(f"X-Envelope-From: {sender}\r\nX-Envelope-To: {', '.join(recipients)}\r\n".encode())
                    f.writelines(data)
                self.reply("250 queued")
            elif verb == "QUIT":
                self.reply("221 bye")
                return
            else:
                self.reply("250 OK")


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Session) as server:
        server.serve_forever()
