#!/usr/bin/env python3
"""Stand-in for the photo service that UploadForm talks to.

Usage: photo_server.py PORT FOLDER NAME:PASSWORD [NAME:PASSWORD ...]

Listens on 127.0.0.1:PORT. A GET checks the account and whether the photo (by its MD5 hash) is
stored already; a multipart POST to the same address stores the photo in FOLDER as HASH.jpg, with
the privacy, position and comment of the query beside it in HASH.txt. Answers are one text line:
"ok" or "error N" (1 wrong user or password, 2 not stored, 3 not a JPEG, 6 already uploaded).
Prints one line for each request.
"""
import hashlib
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


def md5_hex(data):
    return hashlib.md5(data).hexdigest()


class PhotoHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    folder = "."
    accounts = {}

    def query(self):
        values = parse_qs(urlsplit(self.path).query, keep_blank_values=True)
        return {name: value[0] for name, value in values.items()}

    def account_ok(self, query):
        password = self.accounts.get(query.get("user", ""))
        # the program sends MainForm.EncryptPassword's hash: the MD5 hex of the MD5 hex
        return password is not None and query.get("password") == md5_hex(md5_hex(password.encode()).encode())

    def answer(self, text, query):
        print("%s user=%s hash=%s -> %s" % (self.command, query.get("user", ""), query.get("hash", ""), text), flush=True)
        body = (text + "\n").encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        query = self.query()
        if not self.account_ok(query):
            self.answer("error 1", query)
        elif os.path.exists(os.path.join(self.folder, query.get("hash", "") + ".jpg")):
            self.answer("error 6", query)
        else:
            self.answer("ok", query)

    def do_POST(self):
        query = self.query()
        length = int(self.headers.get("Content-Length", "0"))
        body = self.rfile.read(length)
        if len(body) < length:
            self.answer("incomplete, not stored", query)
            return
        if not self.account_ok(query):
            self.answer("error 1", query)
            return
        photo = self.file_part(body)
        if photo is None or not photo.startswith(b"\xff\xd8"):
            self.answer("error 3", query)
            return
        name = md5_hex(photo)
        try:
            with open(os.path.join(self.folder, name + ".jpg"), "wb") as stream:
                stream.write(photo)
            with open(os.path.join(self.folder, name + ".txt"), "w", encoding="utf-8") as stream:
                for key in ("privacy", "latitude", "longitude", "comment"):
                    stream.write("%s=%s\n" % (key, query.get(key, "")))
        except OSError:
            self.answer("error 2", query)
            return
        self.answer("ok", query)

    def file_part(self, body):
        content_type = self.headers.get("Content-Type", "")
        if "boundary=" not in content_type:
            return None
        boundary = b"--" + content_type.split("boundary=", 1)[1].strip().strip('"').encode()
        for part in body.split(boundary):
            head, separator, data = part.partition(b"\r\n\r\n")
            if separator and b'name="file"' in head:
                return data[:-2] if data.endswith(b"\r\n") else data
        return None

    def log_message(self, format, *args):
        pass


def main():
    if len(sys.argv) < 4:
        sys.exit(__doc__)
    PhotoHandler.folder = sys.argv[2]
    PhotoHandler.accounts = dict(account.split(":", 1) for account in sys.argv[3:])
    os.makedirs(PhotoHandler.folder, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), PhotoHandler)
    print("photo server on 127.0.0.1:%d, folder %s" % (server.server_port, PhotoHandler.folder), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
