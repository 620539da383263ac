#!/usr/bin/env python3
"""Stand-in for the client notification server (a server that can't be had here).

HTTP on 127.0.0.1: POST /notifications with a JSON object {id, title, message, createdAt} (or a list
of them) stores it; GET /notifications?client=..&version=.. returns everything stored as a JSON array.
Usage: python3 stubs/notification_server.py [port]   (default 8085)
  curl -d '{"id":"1","title":"Обновление","message":"Текст","createdAt":"2026-12-13T10:00:00"}' http://127.0.0.1:8085/notifications
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

notifications = []


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if not self.path.startswith("/notifications"):
            return self.send_error(404)
        self.reply(200, notifications)

    def do_POST(self):
        if not self.path.startswith("/notifications"):
            return self.send_error(404)
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or "null")
        notifications.extend(body if isinstance(body, list) else [body])
        self.reply(201, {"stored": len(notifications)})

    def reply(self, status, value):
        data = json.dumps(value, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8085
    print(f"notification server stand-in on 127.0.0.1:{port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
