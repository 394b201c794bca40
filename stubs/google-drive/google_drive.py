#!/usr/bin/env python3
"""Local stand-in for the Google sign-in and Drive v3 services that NorvaFen's
GoogleDriveBackupService calls (src/NorvaFen.0.22/Infrastructure/GoogleDriveBackupService.cs).

Python 3 standard library only; listens on 127.0.0.1. Point NorvaFen at it with
NORVAFEN_GOOGLE_BASE_URL=http://127.0.0.1:<port>. First stdout line: "listening <port>".

OAuth (PKCE):  GET  /o/oauth2/v2/auth   consents at once and redirects (302) to redirect_uri?code&state
               POST /token              authorization_code (PKCE S256, single-use code) and refresh_token grants
               POST /revoke             forgets a refresh token and its access tokens
               GET  /v1/userinfo        {"email": ...} for a valid bearer token
Drive v3:      GET  /drive/v3/files?q=...&orderBy=createdTime desc&pageSize&pageToken
               POST /drive/v3/files                 create a file from JSON metadata (folders)
               POST /upload/drive/v3/files?uploadType=multipart   multipart/related: JSON metadata + bytes
               GET  /drive/v3/files/<id>?alt=media  file bytes
               DELETE /drive/v3/files/<id>          204
Files live in memory for the life of the process. Access tokens expire after an hour.

  --port N             port (0 picks a free one)
  --client ID          OAuth client_id accepted (repeatable; default: any)
  --refresh-token T    a refresh token already granted to the first --client (a stored sign-in)
"""
import argparse
import base64
import hashlib
import json
import re
import secrets
import threading
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, urlencode

FOLDER_MIME = "application/vnd.google-apps.folder"
SCOPES = "openid email https://www.googleapis.com/auth/drive.file"


class State:
    def __init__(self, clients, email="owner@example.test", lifetime=3600):
        self.lock = threading.Lock()
        self.clients = clients
        self.email = email
        self.lifetime = lifetime
        self.codes = {}      # code -> {client_id, redirect_uri, challenge}
        self.refresh = {}    # refresh token -> client_id
        self.access = {}     # access token -> (refresh token, expires_at)
        self.files = {}      # id -> dict(id, name, mimeType, parents, createdTime, data, trashed)
        self.last_created = 0.0

    def client_ok(self, client_id):
        return bool(client_id) and (not self.clients or client_id in self.clients)

    def issue_access(self, refresh_token):
        token = "ya29." + secrets.token_urlsafe(24)
        self.access[token] = (refresh_token, time.time() + self.lifetime)
        return token

    def created_time(self):
        # strictly increasing, millisecond RFC 3339 like Drive
        now = max(time.time(), self.last_created + 0.001)
        self.last_created = now
        return datetime.fromtimestamp(now, timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


# --- Drive queries: the two shapes the client sends (the backup folder by name, the files in one parent) ---

QUOTED = r"'((?:\\.|[^'\\])*)'"
FOLDER_QUERY = re.compile(r"\(name = %s or name = %s\) and mimeType = '%s' and trashed = false" % (QUOTED, QUOTED, re.escape(FOLDER_MIME)))
PARENT_QUERY = re.compile(r"%s in parents and trashed = false" % QUOTED)


def unescape(value):
    return re.sub(r"\\(.)", r"\1", value)


def parse_query(text):
    m = FOLDER_QUERY.fullmatch(text)
    if m:
        names = {unescape(m.group(1)), unescape(m.group(2))}
        return lambda f: f["name"] in names and f["mimeType"] == FOLDER_MIME and not f["trashed"]
    m = PARENT_QUERY.fullmatch(text)
    if m:
        parent = unescape(m.group(1))
        return lambda f: parent in f["parents"] and not f["trashed"]
    raise ValueError("unsupported query: " + text)


def file_json(f):
    return {"id": f["id"], "name": f["name"], "mimeType": f["mimeType"], "parents": f["parents"],
            "createdTime": f["createdTime"], "size": str(len(f["data"]))}


# --- HTTP ---------------------------------------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "GoogleDriveStandIn/1"

    def log_message(self, fmt, *args):
        pass

    @property
    def state(self):
        return self.server.state

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip(), 16)
                if size == 0:
                    while self.rfile.readline().strip():
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def send(self, status, payload=None, content_type="application/json", headers=None):
        if isinstance(payload, (dict, list)):
            data = json.dumps(payload).encode("utf-8")
        elif isinstance(payload, str):
            data = payload.encode("utf-8")
        else:
            data = payload or b""
        self.send_response(status)
        for key, value in (headers or {}).items():
            self.send_header(key, value)
        if data or status != 204:
            self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if data:
            self.wfile.write(data)

    def error(self, status, reason, message):
        self.send(status, {"error": {"code": status, "message": message, "errors": [{"reason": reason, "message": message}]}})

    def oauth_error(self, error, description):
        self.send(400, {"error": error, "error_description": description})

    def bearer(self):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer "):
            self.error(401, "authError", "Request is missing required authentication credential.")
            return None
        token = auth[len("Bearer "):].strip()
        with self.state.lock:
            entry = self.state.access.get(token)
            if entry is None or entry[1] < time.time() or entry[0] not in self.state.refresh:
                self.error(401, "authError", "Invalid Credentials")
                return None
        return token

    # routes

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if url.path == "/o/oauth2/v2/auth":
            return self.authorize(query)
        if url.path == "/v1/userinfo":
            if self.bearer():
                self.send(200, {"email": self.state.email, "email_verified": True})
            return
        if url.path == "/drive/v3/files":
            if self.bearer():
                self.list_files(query)
            return
        m = re.fullmatch(r"/drive/v3/files/([^/]+)", url.path)
        if m:
            if self.bearer():
                self.get_file(m.group(1), query)
            return
        self.error(404, "notFound", "Not found: " + url.path)

    def do_POST(self):
        url = urlsplit(self.path)
        body = self.body()
        if url.path == "/token":
            return self.token(body)
        if url.path == "/revoke":
            form = {k: v[0] for k, v in parse_qs(body.decode("utf-8")).items()}
            with self.state.lock:
                token = form.get("token", "")
                if token in self.state.refresh:
                    del self.state.refresh[token]
                    self.state.access = {a: e for a, e in self.state.access.items() if e[0] != token}
                    return self.send(200, {})
            return self.oauth_error("invalid_token", "Token is not known")
        if not self.bearer():
            return
        if url.path == "/drive/v3/files":
            try:
                meta = json.loads(body.decode("utf-8") or "{}")
            except ValueError:
                return self.error(400, "parseError", "Metadata is not JSON")
            return self.send(200, file_json(self.create(meta, b"")))
        if url.path == "/upload/drive/v3/files":
            return self.upload(body)
        self.error(404, "notFound", "Not found: " + url.path)

    def do_DELETE(self):
        url = urlsplit(self.path)
        m = re.fullmatch(r"/drive/v3/files/([^/]+)", url.path)
        if not m:
            return self.error(404, "notFound", "Not found: " + url.path)
        if not self.bearer():
            return
        with self.state.lock:
            if self.state.files.pop(m.group(1), None) is None:
                return self.error(404, "notFound", "File not found: " + m.group(1))
        self.send(204)

    # OAuth

    def authorize(self, q):
        redirect = q.get("redirect_uri", "")
        if not self.state.client_ok(q.get("client_id")):
            return self.send(400, "invalid client_id", "text/plain")
        if not re.fullmatch(r"http://(127\.0\.0\.1|localhost)(:\d+)?/.*", redirect):
            return self.send(400, "redirect_uri must be a loopback address", "text/plain")
        if q.get("response_type") != "code" or q.get("code_challenge_method") != "S256" or not q.get("code_challenge"):
            return self.send(400, "PKCE S256 code flow required", "text/plain")
        scopes = q.get("scope", "").split()
        if "https://www.googleapis.com/auth/drive.file" not in scopes and "https://www.googleapis.com/auth/drive" not in scopes:
            params = {"error": "invalid_scope", "state": q.get("state", "")}
        else:
            code = "4/" + secrets.token_urlsafe(24)
            with self.state.lock:
                self.state.codes[code] = {"client_id": q["client_id"], "redirect_uri": redirect,
                                          "challenge": q["code_challenge"], "scope": " ".join(scopes)}
            params = {"code": code, "state": q.get("state", "")}
        self.send(302, b"", headers={"Location": redirect + ("&" if "?" in redirect else "?") + urlencode(params)})

    def token(self, body):
        form = {k: v[0] for k, v in parse_qs(body.decode("utf-8"), keep_blank_values=True).items()}
        grant = form.get("grant_type")
        client_id = form.get("client_id")
        if not self.state.client_ok(client_id):
            return self.send(401, {"error": "invalid_client", "error_description": "The OAuth client was not found."})
        with self.state.lock:
            if grant == "authorization_code":
                entry = self.state.codes.pop(form.get("code", ""), None)
                if entry is None:
                    return self.oauth_error("invalid_grant", "Malformed auth code.")
                if entry["client_id"] != client_id or entry["redirect_uri"] != form.get("redirect_uri"):
                    return self.oauth_error("invalid_grant", "Bad client or redirect_uri.")
                digest = hashlib.sha256(form.get("code_verifier", "").encode("ascii")).digest()
                if base64.urlsafe_b64encode(digest).rstrip(b"=").decode("ascii") != entry["challenge"]:
                    return self.oauth_error("invalid_grant", "Invalid code verifier.")
                refresh = "1//" + secrets.token_urlsafe(32)
                self.state.refresh[refresh] = client_id
                access = self.state.issue_access(refresh)
                return self.send(200, {"access_token": access, "refresh_token": refresh, "expires_in": self.state.lifetime,
                                       "scope": entry["scope"], "token_type": "Bearer", "id_token": "stand-in"})
            if grant == "refresh_token":
                refresh = form.get("refresh_token", "")
                owner = self.state.refresh.get(refresh)
                if owner is None or (self.state.clients and owner != client_id):
                    return self.oauth_error("invalid_grant", "Token has been expired or revoked.")
                access = self.state.issue_access(refresh)
                return self.send(200, {"access_token": access, "expires_in": self.state.lifetime,
                                       "scope": SCOPES, "token_type": "Bearer"})
        self.oauth_error("unsupported_grant_type", "Invalid grant_type: " + str(grant))

    # Drive

    def create(self, meta, data):
        with self.state.lock:
            fid = secrets.token_urlsafe(18)
            f = {"id": fid, "name": meta.get("name") or "Untitled", "mimeType": meta.get("mimeType") or "application/octet-stream",
                 "parents": list(meta.get("parents") or []), "createdTime": self.state.created_time(),
                 "data": data, "trashed": False}
            self.state.files[fid] = f
            return f

    def list_files(self, q):
        try:
            match = parse_query(q["q"]) if q.get("q") else (lambda f: True)
        except ValueError as ex:
            return self.error(400, "invalid", "Invalid Value: " + str(ex))
        with self.state.lock:
            found = [f for f in self.state.files.values() if match(f)]
        order = q.get("orderBy", "")
        if order:
            for part in reversed(order.split(",")):
                key, _, direction = part.strip().partition(" ")
                if key not in ("createdTime", "name"):
                    return self.error(400, "invalid", "Invalid orderBy: " + key)
                found.sort(key=lambda f, k=key: f[k], reverse=direction.strip() == "desc")
        size = max(1, min(1000, int(q.get("pageSize") or 100)))
        start = int(q.get("pageToken") or 0)
        page = found[start:start + size]
        result = {"files": [file_json(f) for f in page]}
        if start + size < len(found):
            result["nextPageToken"] = str(start + size)
        self.send(200, result)

    def get_file(self, fid, q):
        with self.state.lock:
            f = self.state.files.get(fid)
        if f is None:
            return self.error(404, "notFound", "File not found: " + fid)
        if q.get("alt") == "media":
            return self.send(200, f["data"], f["mimeType"])
        self.send(200, file_json(f))

    def upload(self, body):
        if urlsplit(self.path).query.find("uploadType=multipart") < 0:
            return self.error(400, "badRequest", "Only uploadType=multipart is supported")
        m = re.search(r'boundary="?([^";]+)"?', self.headers.get("Content-Type", ""))
        if not m or not self.headers.get("Content-Type", "").startswith("multipart/related"):
            return self.error(400, "badContent", "multipart/related body required")
        delimiter = b"--" + m.group(1).encode("ascii")
        parts = []
        for chunk in body.split(delimiter)[1:]:
            if chunk.startswith(b"--"):
                break
            head, _, content = chunk.lstrip(b"\r\n").partition(b"\r\n\r\n")
            if content.endswith(b"\r\n"):
                content = content[:-2]
            parts.append((head.decode("latin-1"), content))
        if len(parts) != 2:
            return self.error(400, "badContent", "Expected metadata and media parts")
        try:
            meta = json.loads(parts[0][1].decode("utf-8"))
        except ValueError:
            return self.error(400, "parseError", "Metadata part is not JSON")
        with self.state.lock:
            for parent in meta.get("parents") or []:
                if parent not in self.state.files:
                    return self.error(404, "notFound", "File not found: " + parent)
        self.send(200, file_json(self.create(meta, parts[1][1])))


def main():
    parser = argparse.ArgumentParser(description="Google sign-in and Drive v3 stand-in for NorvaFen")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--client", action="append", default=[])
    parser.add_argument("--refresh-token", action="append", default=[])
    args = parser.parse_args()
    state = State(set(args.client))
    for token in args.refresh_token:
        state.refresh[token] = args.client[0] if args.client else "any"
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.state = state
    print("listening %d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
