#!/usr/bin/env python3
"""Stand-in for the integrations' outside services, one HTTP server, each under its own prefix:
  /idp       an OpenID Connect identity provider: discovery, authorize, token, JWKS. It signs its
             id_tokens (RS256) with an RSA key it generates at start. Whoever signs in is named by
             the authorize request's login_hint (an e-mail address; one containing "deny" is refused).
             Clients are the argv entries client_id:secret after the folder (default selrito:selrito-secret).
  /linear    Linear's GraphQL API (viewer, teams, issueCreate, issue, issues); Linear:ApiUrl = <base>/linear/graphql
  /shopify   a Shopify store's Admin API (shop, orders, customer search, customer orders, product search);
             Shopify:ApiBaseUrl = <base>/shopify
  /slack     Slack's Web API (auth.test, chat.postMessage, users.info); Slack:ApiBase = <base>/slack
  /chatwoot  a Chatwoot instance's API for account 1 (profile, labels, canned responses, contacts,
             conversations, messages): the import's base URL is <base>/chatwoot
  /push      web-push endpoints: any /push/<id> takes an aes128gcm push with a VAPID header for its origin
             (201; an <id> containing "gone" answers 410, as for an expired subscription)
A credential containing "bad" is refused. Every request is kept and listed by GET /_requests.
Usage: integrations_stub.py [port] [client_id:secret ...]  (default 5096)."""
import base64, hashlib, itertools, json, re, secrets, sys, threading, time, uuid
from http.server import ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlencode, urlparse
from stubhttp import StubHandler

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 5096
CLIENTS = dict(a.split(":", 1) for a in (sys.argv[2:] or ["selrito:selrito-secret"]))
IDS, LOCK, REQUESTS, CODES, ISSUES, POSTS = itertools.count(1), threading.Lock(), [], {}, {}, []


def b64u(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def b64u_dec(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def prime(bits):
    small = [p for p in range(3, 2000, 2) if all(p % q for q in range(3, int(p ** 0.5) + 1, 2))]
    while True:
        n = secrets.randbits(bits) | (1 << bits - 1) | 1
        if any(n % p == 0 for p in small):
            continue
        d, r = n - 1, 0
        while d % 2 == 0:
            d, r = d // 2, r + 1
        for _ in range(24):
            x = pow(secrets.randbelow(n - 3) + 2, d, n)
            if x in (1, n - 1):
                continue
            for _ in range(r - 1):
                x = pow(x, 2, n)
                if x == n - 1:
                    break
            else:
                break
        else:
            return n


def rsa_key():
    while True:
        p, q = prime(1024), prime(1024)
        if p != q and (p - 1) % 65537 and (q - 1) % 65537:
            return p * q, pow(65537, -1, (p - 1) * (q - 1))


N, D = rsa_key()
KID = hashlib.sha256(str(N).encode()).hexdigest()[:16]


def sign_jwt(claims):
    head = b64u(json.dumps({"alg": "RS256", "typ": "JWT", "kid": KID}).encode()) + "." + b64u(json.dumps(claims).encode())
    k = (N.bit_length() + 7) // 8
    digest = bytes.fromhex("3031300d060960864801650304020105000420") + hashlib.sha256(head.encode()).digest()
    em = b"\x00\x01" + b"\xff" * (k - len(digest) - 3) + b"\x00" + digest
    return head + "." + b64u(pow(int.from_bytes(em, "big"), D, N).to_bytes(k, "big"))


TEAMS = [{"id": "team-eng", "name": "Engineering", "key": "ENG"}, {"id": "team-sup", "name": "Support", "key": "SUP"}]
CUSTOMERS = [{"id": 101, "email": "ada@example.com", "phone": "+15550100001"}, {"id": 102, "email": "bo@example.com", "phone": "+15550100002"}]
ORDERS = [{"id": 9001 + i, "name": f"#{1001 + i}", "customer_id": c, "email": e, "created_at": f"2024-0{i + 1}-10T09:00:00Z",
           "total_price": t, "currency": "EUR", "financial_status": "paid", "fulfillment_status": f,
           "line_items": [{"title": f"Item {j}", "quantity": 1} for j in range(n)]}
          for i, (c, e, t, f, n) in enumerate([(101, "ada@example.com", "59.90", "fulfilled", 1),
                                               (101, "ada@example.com", "120.00", None, 7),
                                               (102, "bo@example.com", "19.50", "fulfilled", 2)])]
PRODUCTS = [("Red Running Shoe", "59.9", "ACTIVE"), ("Red Wool Scarf", "19.5", "ACTIVE"), ("Blue Shoe", "45", "DRAFT")]
PAGE = 2  # records per page of the Chatwoot lists, small so the importer's paging is walked
CW_CONTACTS = [{"id": i, "name": n, "email": e, "phone_number": p, "additional_attributes": {"company_name": "Acme", "city": "Oslo"}}
               for i, n, e, p in [(1, "Ada Lovelace", "ada@example.com", "+4790000001"), (2, "Bo Berg", None, "+4790000002"),
                                  (3, None, None, None)]]
CW_CONVERSATIONS = [{"id": 10 + i, "status": s, "created_at": 1700000000 + i * 86400, "timestamp": 1700003600 + i * 86400,
                     "labels": labels, "meta": {"sender": CW_CONTACTS[i]}} for i, (s, labels) in
                    enumerate([("resolved", ["billing"]), ("open", []), ("pending", ["bug", "billing"])])]


def cw_messages(conv):  # conversation 10 has 25 messages, more than one page of 20
    count = 25 if conv == 10 else 3
    out = []
    for i in range(1, count + 1):
        kind = 2 if i == 2 else i % 2  # 0 incoming, 1 outgoing, 2 activity
        out.append({"id": conv * 1000 + i, "content": f"Message {i} of conversation {conv}", "message_type": kind,
                    "private": i == 4, "created_at": 1700000000 + i * 60, "attachments": [{"id": 1}] if i == 5 else [],
                    "sender": {"id": 7 if kind else 1, "available_name": "Agent Smith" if kind else "Ada"}})
    return out


class Handler(StubHandler):
    def do_GET(self):
        self.route(b"")

    def do_POST(self):
        self.route(self.rfile.read(int(self.headers.get("Content-Length") or 0)))

    def route(self, body):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/_requests":
            with LOCK:
                return self.send(200, REQUESTS)
        with LOCK:
            REQUESTS.append({"method": self.command, "path": self.path, "headers": dict(self.headers),
                             "body": body.decode("utf-8", "replace"), "body64": base64.b64encode(body).decode()})
        self.base = "http://" + self.headers.get("Host", f"127.0.0.1:{PORT}")
        for prefix in ("idp", "linear", "shopify", "slack", "chatwoot", "push"):
            if url.path.startswith(f"/{prefix}/"):
                return getattr(self, prefix)(url.path[len(prefix) + 1:], q, body)
        self.send(404, {"error": "not a stubbed endpoint"})

    # ---- OpenID Connect identity provider
    def idp(self, path, q, body):
        issuer = self.base + "/idp"
        if path == "/.well-known/openid-configuration":
            return self.send(200, {"issuer": issuer, "authorization_endpoint": issuer + "/authorize", "token_endpoint": issuer + "/token",
                                   "jwks_uri": issuer + "/jwks", "response_types_supported": ["code"], "subject_types_supported": ["public"],
                                   "id_token_signing_alg_values_supported": ["RS256"], "code_challenge_methods_supported": ["S256"]})
        if path == "/jwks":
            n = N.to_bytes((N.bit_length() + 7) // 8, "big")
            return self.send(200, {"keys": [{"kty": "RSA", "use": "sig", "alg": "RS256", "kid": KID, "n": b64u(n), "e": "AQAB"}]})
        if path == "/authorize":
            if q.get("client_id") not in CLIENTS or not q.get("redirect_uri") or q.get("response_type") != "code":
                return self.send(400, {"error": "invalid_request"})
            who = q.get("login_hint", "")
            if "deny" in who or "@" not in who:
                answer = {"error": "access_denied", "error_description": "The user did not sign in.", "state": q.get("state", "")}
            else:
                code = secrets.token_urlsafe(24)
                with LOCK:
                    CODES[code] = dict(q, expires=time.time() + 120)
                answer = {"code": code, "state": q.get("state", "")}
            self.send_response(302)
            self.send_header("Location", q["redirect_uri"] + ("&" if "?" in q["redirect_uri"] else "?") + urlencode(answer))
            self.send_header("Content-Length", "0")
            return self.end_headers()
        if path == "/token":
            form = {k: v[0] for k, v in parse_qs(body.decode()).items()}
            client, secret = form.get("client_id"), form.get("client_secret")
            if self.headers.get("Authorization", "").startswith("Basic "):
                client, secret = (unquote(x) for x in base64.b64decode(self.headers["Authorization"][6:]).decode().split(":", 1))
            if CLIENTS.get(client) != secret or not secret:
                return self.send(401, {"error": "invalid_client"})
            with LOCK:
                grant = CODES.pop(form.get("code", ""), None)
            challenge = b64u(hashlib.sha256(form.get("code_verifier", "").encode()).digest())
            if (form.get("grant_type") != "authorization_code" or not grant or grant["expires"] < time.time()
                    or grant["client_id"] != client or grant["redirect_uri"] != form.get("redirect_uri")
                    or grant.get("code_challenge") != challenge):
                return self.send(400, {"error": "invalid_grant", "error_description": "code unknown, used, expired or not this client's, or PKCE failed"})
            email, now = grant["login_hint"], int(time.time())
            local = email.split("@")[0]
            claims = {"iss": self.base + "/idp", "aud": client, "sub": hashlib.sha256(email.encode()).hexdigest()[:20], "email": email,
                      "email_verified": True, "name": local.replace(".", " ").title(), "preferred_username": local,
                      "iat": now, "nbf": now, "exp": now + 300}
            if grant.get("nonce"):
                claims["nonce"] = grant["nonce"]
            return self.send(200, {"access_token": secrets.token_urlsafe(16), "token_type": "Bearer", "expires_in": 300, "id_token": sign_jwt(claims)})
        self.send(404, {"error": "not found"})

    # ---- Linear GraphQL
    def linear(self, path, q, body):
        key = self.headers.get("Authorization", "")
        if not key or "bad" in key:
            return self.send(401, {"errors": [{"message": "Authentication required, not authenticated"}]})
        try:
            doc = json.loads(body)
            query, var = doc["query"], doc.get("variables") or {}
        except (ValueError, KeyError):
            return self.send(400, {"errors": [{"message": "Body is not a GraphQL request"}]})
        if "issueCreate" in query:
            data = var.get("input", {})
            team = next((t for t in TEAMS if t["id"] == data.get("teamId")), None)
            if not team or not data.get("title"):
                return self.send(200, {"errors": [{"message": "Argument Validation Error: teamId or title"}], "data": None})
            with LOCK:
                number = sum(1 for i in ISSUES.values() if i["identifier"].startswith(team["key"] + "-")) + 1
                issue = {"id": str(uuid.uuid4()), "identifier": f"{team['key']}-{number}", "title": data["title"],
                         "description": data.get("description"), "priority": data.get("priority", 0),
                         "url": f"https://linear.app/stub/issue/{team['key']}-{number}/",
                         "state": {"name": "Backlog", "type": "backlog", "color": "#bec2c8"}}
                ISSUES[issue["id"]] = issue
            return self.send(200, {"data": {"issueCreate": {"success": True, "issue": issue}}})
        if "issues(" in query:
            wanted = set(var.get("ids") or [])
            return self.send(200, {"data": {"issues": {"nodes": [i for i in ISSUES.values() if i["id"] in wanted]}}})
        if "issue(" in query:
            found = next((i for i in ISSUES.values() if var.get("id") in (i["id"], i["identifier"])), None)
            return self.send(200, {"data": {"issue": found}} if found else {"errors": [{"message": "Entity not found: Issue"}], "data": None})
        if "teams" in query:
            return self.send(200, {"data": {"teams": {"nodes": TEAMS}}})
        if "viewer" in query:
            return self.send(200, {"data": {"viewer": {"id": "user-1", "name": "Stub Linear user", "email": "linear@example.com"},
                                            "organization": {"name": "Stub workspace", "urlKey": "stub"}}})
        self.send(200, {"errors": [{"message": "Cannot query this field"}], "data": None})

    # ---- Shopify Admin API
    def shopify(self, path, q, body):
        token = self.headers.get("X-Shopify-Access-Token", "")
        if not token or "bad" in token:
            return self.send(401, {"errors": "[API] Invalid API key or access token (unrecognized login or wrong password)"})
        m = re.fullmatch(r"/admin/api/[\d-]+/(.+)", path)
        rest = m[1] if m else ""
        fields = q.get("fields", "").split(",") if q.get("fields") else None

        def orders(rows):
            rows = sorted(rows, key=lambda o: o["created_at"], reverse=True)[: int(q.get("limit", 50))]
            return self.send(200, {"orders": [{k: v for k, v in o.items() if not fields or k in fields} for o in rows]})
        if rest == "shop.json":
            return self.send(200, {"shop": {"name": "Stub Store", "myshopify_domain": "stub.myshopify.com"}})
        if rest == "orders.json":
            return orders([o for o in ORDERS if o["email"].lower() == q.get("email", "").lower()])
        if rest == "customers/search.json":
            digits = re.sub(r"\D", "", q.get("query", "").removeprefix("phone:"))
            found = [c for c in CUSTOMERS if digits and re.sub(r"\D", "", c["phone"]) == digits][: int(q.get("limit", 50))]
            return self.send(200, {"customers": [{k: v for k, v in c.items() if not fields or k in fields} for c in found]})
        if m := re.fullmatch(r"customers/(\d+)/orders\.json", rest):
            return orders([o for o in ORDERS if o["customer_id"] == int(m[1])])
        if rest == "graphql.json":
            terms = re.findall(r"title:(\w+)\*", (json.loads(body).get("variables") or {}).get("q", ""))
            hits = [(i, p) for i, p in enumerate(PRODUCTS, 1)
                    if terms and all(any(w.lower().startswith(t.lower()) for w in p[0].split()) for t in terms)]
            return self.send(200, {"data": {"products": {"edges": [{"node": {
                "id": f"gid://shopify/Product/{i}", "title": t, "handle": t.lower().replace(" ", "-"), "status": s,
                "onlineStoreUrl": f"https://stub.myshopify.com/products/{t.lower().replace(' ', '-')}",
                "featuredImage": {"url": f"https://cdn.example.com/{i}.png"},
                "priceRangeV2": {"minVariantPrice": {"amount": price, "currencyCode": "EUR"}}}} for i, (t, price, s) in hits]}}})
        self.send(404, {"errors": "Not Found"})

    # ---- Slack Web API
    def slack(self, path, q, body):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer xoxb-") or "bad" in auth:
            return self.send(200, {"ok": False, "error": "invalid_auth"})
        if self.headers.get("Content-Type", "").startswith("application/json"):
            args = json.loads(body or b"{}")
        else:
            args = {k: v[0] for k, v in parse_qs(body.decode()).items()}
        if path == "/auth.test":
            return self.send(200, {"ok": True, "team": "Stub workspace", "team_id": "T0STUB", "user_id": "U0BOT"})
        if path == "/chat.postMessage":
            if not re.fullmatch(r"[CG][A-Z0-9]{5,}", args.get("channel") or ""):
                return self.send(200, {"ok": False, "error": "channel_not_found"})
            if not args.get("text"):
                return self.send(200, {"ok": False, "error": "no_text"})
            with LOCK:
                ts = f"{1700000000 + len(POSTS)}.{next(IDS):06d}"
                POSTS.append(dict(args, ts=ts))
            return self.send(200, {"ok": True, "channel": args["channel"], "ts": ts, "message": {"text": args["text"], "ts": ts}})
        if path == "/users.info":
            user = args.get("user", "")
            return self.send(200, {"ok": True, "user": {"id": user, "name": user.lower(), "real_name": "Slack " + user,
                                                        "profile": {"display_name": "Slack " + user}}})
        self.send(200, {"ok": False, "error": "unknown_method"})

    # ---- Chatwoot account API
    def chatwoot(self, path, q, body):
        token = self.headers.get("api_access_token", "")
        if not token or "bad" in token:
            return self.send(401, {"errors": ["Invalid Access Token"]})
        if path == "/api/v1/profile":
            return self.send(200, {"id": 1, "name": "Stub admin", "accounts": [{"id": 1, "name": "Stub account"}]})
        m = re.fullmatch(r"/api/v1/accounts/(\d+)/(.+)", path)
        if not m or m[1] != "1":
            return self.send(401, {"error": "You are not authorized to access this account"})
        page, rest = int(q.get("page", "1")), m[2]
        if rest == "labels":
            return self.send(200, {"payload": [{"id": 1, "title": "billing", "color": "#FF0000", "description": "Money"},
                                               {"id": 2, "title": "bug", "color": "#00AA00"}, {"id": 3, "title": "a,b"}]})
        if rest == "canned_responses":
            return self.send(200, [{"id": 1, "short_code": "thanks", "content": "Thank you for reaching out!"}, {"id": 2, "content": " "}])
        if rest == "contacts":
            return self.send(200, {"meta": {"count": len(CW_CONTACTS), "current_page": page},
                                   "payload": CW_CONTACTS[(page - 1) * PAGE: page * PAGE]})
        if rest == "conversations":
            return self.send(200, {"data": {"meta": {"all_count": len(CW_CONVERSATIONS)},
                                            "payload": CW_CONVERSATIONS[(page - 1) * PAGE: page * PAGE]}})
        if m := re.fullmatch(r"conversations/(\d+)/messages", rest):
            before = int(q.get("before", "0")) or None
            older = [x for x in reversed(cw_messages(int(m[1]))) if before is None or x["id"] < before]
            return self.send(200, {"meta": {}, "payload": list(reversed(older[:20]))})
        self.send(404, {"error": "Resource could not be found"})

    # ---- web-push endpoints
    def push(self, path, q, body):
        try:
            scheme, params = self.headers.get("Authorization", "").split(" ", 1)
            vapid = dict(p.strip().split("=", 1) for p in params.split(","))
            claims = json.loads(b64u_dec(vapid["t"].split(".")[1]))
            ok = (scheme == "vapid" and claims["aud"] == self.base and time.time() < claims["exp"] <= time.time() + 86400
                  and len(b64u_dec(vapid["k"])) == 65)
        except (ValueError, KeyError, IndexError):
            ok = False
        if not ok:
            return self.send(403, {"error": "VAPID credentials missing, or not for this push service"})
        if self.headers.get("Content-Encoding") != "aes128gcm" or "TTL" not in self.headers or len(body) < 86 + 17:
            return self.send(400, {"error": "an aes128gcm body and a TTL header are required"})
        if "gone" in path:
            return self.send(410, {"error": "push subscription has unsubscribed or expired"})
        self.send(201, {})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
