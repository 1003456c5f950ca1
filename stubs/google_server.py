#!/usr/bin/python3
"""Stand-in for Google's Admin SDK Directory endpoints that the product calls (Chrome OS devices, users,
customers, domains, org units), its OAuth endpoints (consent given at once, tokens issued; with the scope openid,
an id_token for the consent's login_hint, signed RS256 with a key made at start and served at oauth2/v3/certs)
and Drive's file upload, served on 127.0.0.1 from a JSON data file that it also writes changes back to.

Usage: /usr/bin/python3 stubs/google_server.py DATA.json [PORT]     (PORT 0 picks a free one; the port is printed)
Needs Debian's python3-jwt and python3-cryptography.

Data file: {"customers": {ID: customer}, "domains": {ID: [domain]}, "orgunits": {ID: [orgUnit]},
"devices": {ID: [device]}, "users": {ID: [user]}, "failNext": [{"code": 403, "reason": "quotaExceeded"}]};
it adds "tokens" and "refreshTokens" (the access and refresh tokens issued) and "drive" (the files uploaded, content in base64).
Each entry of failNext answers one request with that error, so callers' retry paths can be run.
"""
import base64
import email
import gzip
import json
import re
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, unquote, urlencode, urlparse

import jwt
from cryptography.hazmat.primitives.asymmetric import rsa

DATA_FILE = sys.argv[1]
with open(DATA_FILE) as f:
    DATA = json.load(f)
LOCK = threading.Lock()
MANAGED = ("ACTIVE", "DISABLED", "DEPROVISIONED")
CODES = {}
KEY = rsa.generate_private_key(public_exponent=65537, key_size=2048)
KEY_ID = secrets.token_hex(8)
CERTS = {"keys": [dict(json.loads(jwt.algorithms.RSAAlgorithm.to_jwk(KEY.public_key())), kid=KEY_ID, alg="RS256", use="sig")]}


class Redirect(str):
    pass


class Fail(Exception):
    def __init__(self, code, reason, message):
        super().__init__(message)
        self.code, self.reason, self.message = code, reason, message


def ou_path(path):
    return "/" + unquote(path or "").strip("/")


def under(path, parent):
    return parent == "/" or path == parent or path.startswith(parent + "/")


def in_range(value, range_text):
    low, _, high = range_text.partition("..")
    value = (value or "")[:19]
    return bool(value) and (not low or value >= low[:19]) and (not high or value <= high[:19])


def terms(query):
    """key:value or key=value terms; a value may be quoted with single quotes."""
    return re.findall(r"(\w+)([:=])('(?:[^'\\]|\\.)*'|\S+)", query or "")


def plain(value):
    return value[1:-1].replace("\\'", "'") if value.startswith("'") else value


def device_matches(device, query):
    for key, _, value in terms(query):
        value = plain(value)
        if key == "id":
            ok = device.get("serialNumber", "").lower() == value.lower()
        elif key == "sync":
            ok = in_range(device.get("lastSync"), value)
        elif key == "register":
            ok = in_range(device.get("lastEnrollmentTime"), value)
        elif key == "status" and value.lower() == "managed":
            ok = device.get("status") in MANAGED
        else:
            ok = str(device.get(key, "")).lower() == value.lower()
        if not ok:
            return False
    return True


def user_matches(user, query):
    for key, _, value in terms(query):
        value = plain(value)
        if key == "isArchived":
            ok = user.get("isArchived", False) == (value.lower() == "true")
        elif key == "orgUnitPath":
            ok = under(user.get("orgUnitPath", "/"), ou_path(value))
        else:
            ok = str(user.get("primaryEmail" if key == "email" else key, "")).lower() == value.lower()
        if not ok:
            return False
    return True


def page(items, args, key, default_size):
    start = int(args.get("pageToken") or 0)
    size = int(args.get("maxResults") or default_size)
    out = {}
    if items[start:start + size]:
        out[key] = items[start:start + size]
    if start + size < len(items):
        out["nextPageToken"] = str(start + size)
    return out


def find(items, key, value):
    for item in items:
        if item.get(key) == value:
            return item
    raise Fail(404, "notFound", "Resource Not Found: " + value)


def list_devices(args, body, customer):
    devices = DATA.get("devices", {}).get(customer, [])
    if args.get("orgUnitPath"):
        parent = ou_path(args["orgUnitPath"])
        if args.get("includeChildOrgunits") == "true":
            devices = [d for d in devices if under(d.get("orgUnitPath", "/"), parent)]
        else:
            devices = [d for d in devices if d.get("orgUnitPath", "/") == parent]
    devices = sorted((d for d in devices if device_matches(d, args.get("query"))), key=lambda d: d.get("serialNumber", ""))
    return page(devices, args, "chromeosdevices", 100)


def move_devices(args, body, customer):
    target = ou_path(args.get("orgUnitPath"))
    if target != "/" and target not in [o["orgUnitPath"] for o in DATA.get("orgunits", {}).get(customer, [])]:
        raise Fail(400, "invalid", "Invalid Input: Inconsistent Orgunit")
    devices = [find(DATA.get("devices", {}).get(customer, []), "deviceId", i) for i in body.get("deviceIds", [])]
    for device in devices:
        device["orgUnitPath"] = target
    return None


def update_device(args, body, customer, device_id):
    device = find(DATA.get("devices", {}).get(customer, []), "deviceId", device_id)
    device.update({k: v for k, v in body.items() if v is not None and k != "deviceId"})
    return device


def device_action(args, body, customer, device_id):
    device = find(DATA.get("devices", {}).get(customer, []), "deviceId", device_id)
    states = {"disable": "DISABLED", "reenable": "ACTIVE", "deprovision": "DEPROVISIONED"}
    if body.get("action") not in states:
        raise Fail(400, "invalid", "Invalid action: " + str(body.get("action")))
    device["status"] = states[body["action"]]
    return None


def list_users(args, body):
    users = DATA.get("users", {}).get(args.get("customer"), [])
    users = sorted((u for u in users if user_matches(u, args.get("query"))), key=lambda u: u.get("primaryEmail", ""))
    return page(users, args, "users", 100)


def update_user(args, body, user_key):
    everyone = [u for users in DATA.get("users", {}).values() for u in users]
    user = find(everyone, "id", user_key) if "@" not in user_key else find(everyone, "primaryEmail", user_key)
    user.update({k: v for k, v in body.items() if v is not None and k != "id"})
    return user


def get_customer(args, body, customer):
    if customer not in DATA.get("customers", {}):
        raise Fail(404, "notFound", "Resource Not Found: " + customer)
    return DATA["customers"][customer]


def list_domains(args, body, customer):
    return {"domains": DATA.get("domains", {}).get(customer, [])}


def list_orgunits(args, body, customer):
    parent = ou_path(args.get("orgUnitPath"))
    units = [o for o in DATA.get("orgunits", {}).get(customer, []) if o["orgUnitPath"] != parent and under(o["orgUnitPath"], parent)]
    return {"organizationUnits": units} if units else {}


def get_orgunit(args, body, customer, path):
    return find(DATA.get("orgunits", {}).get(customer, []), "orgUnitPath", ou_path(path))


def consent(args, body):
    code = secrets.token_urlsafe(12)
    CODES[code] = args
    uri = args.get("redirect_uri", "")
    return Redirect(uri + ("&" if "?" in uri else "?") + urlencode({"code": code, "state": args.get("state", "")}))


def token(args, body):
    asked = None
    if body.get("grant_type") == "authorization_code":
        asked = CODES.pop(body.get("code"), None)
        if asked is None or asked.get("redirect_uri") != body.get("redirect_uri"):
            raise Fail(400, "invalid_grant", "Unknown authorization code")
    elif body.get("grant_type") != "refresh_token" or body.get("refresh_token") not in DATA.get("refreshTokens", []):
        raise Fail(400, "invalid_grant", "Unknown grant type or refresh token")
    issued = {"access_token": secrets.token_urlsafe(16), "token_type": "Bearer", "expires_in": 3600,
              "refresh_token": body.get("refresh_token") or secrets.token_urlsafe(16)}
    DATA.setdefault("tokens", []).append(issued["access_token"])
    if asked is not None:
        DATA.setdefault("refreshTokens", []).append(issued["refresh_token"])
        if "openid" in asked.get("scope", "").split():
            issued["id_token"] = id_token(asked)
    return issued


def id_token(asked):
    user = find([u for users in DATA.get("users", {}).values() for u in users], "primaryEmail", asked.get("login_hint", ""))
    now = int(time.time())
    claims = {"iss": "https://accounts.google.com", "aud": asked.get("client_id"), "sub": user["id"], "iat": now,
              "exp": now + 3600, "email": user["primaryEmail"], "name": user.get("name", {}).get("fullName")}
    return jwt.encode(claims, KEY, algorithm="RS256", headers={"kid": KEY_ID})


def certs(args, body):
    return CERTS


def upload(args, body):
    if args.get("access_token") not in DATA.get("tokens", []):
        raise Fail(401, "authError", "Invalid Credentials")
    meta, content = body.get_payload()
    data = content.get_payload(decode=True)
    file = dict(json.loads(meta.get_payload(decode=True)), id="F%d" % (len(DATA.get("drive", [])) + 1),
                mimeType=content.get_content_type(), size=len(data), content=base64.b64encode(data).decode())
    DATA.setdefault("drive", []).append(file)
    return {"kind": "drive#file", "id": file["id"], "name": file.get("name"), "mimeType": file["mimeType"]}


DIRECTORY = "/admin/directory/v1/"
DEVICES = DIRECTORY + "customer/([^/]+)/devices/chromeos"
ROUTES = [
    ("GET", DEVICES, list_devices),
    ("POST", DEVICES + "/moveDevicesToOu", move_devices),
    ("PUT", DEVICES + "/([^/]+)", update_device),
    ("POST", DEVICES + "/([^/]+)/action", device_action),
    ("GET", DIRECTORY + "users", list_users),
    ("PUT", DIRECTORY + "users/([^/]+)", update_user),
    ("GET", DIRECTORY + "customers/([^/]+)", get_customer),
    ("GET", DIRECTORY + "customer/([^/]+)/domains", list_domains),
    ("GET", DIRECTORY + "customer/([^/]+)/orgunits", list_orgunits),
    ("GET", DIRECTORY + "customer/([^/]+)/orgunits/(.+)", get_orgunit),
    ("GET", "/o/oauth2/auth", consent),
    ("POST", "/token", token),
    ("GET", "/oauth2/v3/certs", certs),
    ("POST", "/upload/drive/v3/files", upload),
]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps connections open: a client that reuses one finds it still there

    def handle_any(self):
        url = urlparse(self.path)
        args = dict(parse_qsl(url.query))
        args.setdefault("access_token", self.headers.get("Authorization", "")[len("Bearer "):])
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        raw = gzip.decompress(raw) if self.headers.get("Content-Encoding") == "gzip" else raw
        kind = self.headers.get("Content-Type", "")
        if kind.startswith("multipart/"):
            body = email.message_from_bytes(b"Content-Type: " + kind.encode() + b"\r\n\r\n" + raw)
        else:
            body = dict(parse_qsl(raw.decode())) if kind.startswith("application/x-www-form") else json.loads(raw or b"{}")
        try:
            with LOCK:
                if DATA.get("failNext"):
                    fail = DATA["failNext"].pop(0)
                    raise Fail(fail.get("code", 403), fail.get("reason", "quotaExceeded"), fail.get("message", "Request rate higher than configured."))
                for method, pattern, action in ROUTES:
                    match = re.fullmatch(pattern, url.path)
                    if method == self.command and match:
                        result = action(args, body, *[unquote(g) for g in match.groups()])
                        if self.command != "GET":
                            with open(DATA_FILE, "w") as f:
                                json.dump(DATA, f, indent=2)
                        break
                else:
                    raise Fail(404, "notFound", "No such method: " + self.command + " " + url.path)
            self.answer(200, result)
        except Fail as e:
            self.answer(e.code, {"error": e.reason, "error_description": e.message} if url.path == "/token" else
                        {"error": {"code": e.code, "message": e.message,
                                   "errors": [{"reason": e.reason, "domain": "global", "message": e.message}]}})

    do_GET = do_POST = do_PUT = handle_any

    def answer(self, code, result):
        if isinstance(result, Redirect):
            self.send_response(302)
            self.send_header("Location", result)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        text = b"" if result is None else json.dumps(result).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 8765), Handler)
    print("Google stand-in listening on port %d" % server.server_address[1], flush=True)
    server.serve_forever()
