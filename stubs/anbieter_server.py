#!/usr/bin/env python3
"""Stand-in for the vendor's server (Anbieter-Server) of BrataZa, for local tests on 127.0.0.1.

It is NOT the vendor's server. It answers the calls of Lizenz/BrataZaServer.cs,
Dienste/HandyFotoEmpfang.cs and Dienste/AbmeldeDienst.cs:
  POST api/senden.php             keeps an envelope, answers {"ok":true}
  GET  api/abholen.php            lists kept envelopes [{"id","inhalt"}] (header X-Brataza-Token)
  POST api/abholen.php            {"loeschen":[ids]} deletes those envelopes (same header)
  POST api/sperren.php            keeps the blocklist entry (same header)
  GET  api/foto.php?k=&t=         the phone's upload page; POST api/foto.php?k= keeps the JPEG
  GET  api/foto.php?k=&abholen=1  the PC's poll: 200 with the JPEG once, 204 while none is there
  GET/POST api/abmelden.php?p=&k= records an unsubscribe; POST ?abholen=1 (form g=secret) hands them out
  GET  version.json, version-mac.json
As a licence server it always refuses: api/lizenz.php gives no licence and stores none, and
api/bestaetigen.php confirms no e-mail address. It makes and signs no keys.

Settings (environment): BRATAZA_STUB_PORT (8471), BRATAZA_STUB_DIR (/tmp/brataza-stubs/anbieter,
the state kept in files), BRATAZA_STUB_TOKEN (the vendor token the inbox calls must send).
"""
import email.parser
import email.policy
import hashlib
import json
import os
import re
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PORT = int(os.environ.get("BRATAZA_STUB_PORT", "8471"))
DIR = os.environ.get("BRATAZA_STUB_DIR", "/tmp/brataza-stubs/anbieter")
TOKEN = os.environ.get("BRATAZA_STUB_TOKEN", "brataza-stand-in-token")
LOCK = threading.Lock()
HEX32 = re.compile(r"^[0-9a-f]{32}$")


def pfad(*teile):
    p = os.path.join(DIR, *teile)
    os.makedirs(os.path.dirname(p), exist_ok=True)
    return p


def lesen(datei, leer):
    try:
        with open(datei, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return leer


def schreiben(datei, daten):
    with open(datei + ".neu", "w", encoding="utf-8") as f:
        json.dump(daten, f, ensure_ascii=False)
    os.replace(datei + ".neu", datei)


def html(titel, text):
    return ("<!doctype html><html lang=de><meta charset=utf-8>"
            "<meta name=viewport content='width=device-width'>"
            f"<title>{titel}</title><h1>{titel}</h1>{text}</html>").encode()


def jpeg_aus(typ, body):
    """The JPEG of a POST: a multipart form upload (as the phone page sends it) or the raw body."""
    if typ.startswith("multipart/form-data"):
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + typ.encode() + b"\r\n\r\n" + body)
        for teil in msg.iter_parts():
            if teil.get_filename() is not None or teil.get_content_maintype() == "image":
                return teil.get_payload(decode=True) or b""
        return b""
    return body


class Handler(BaseHTTPRequestHandler):
    server_version = "BrataZaStandIn/1"

    def antwort(self, status, body=b"", typ="application/json"):
        self.send_response(status)
        if status != 204:
            self.send_header("Content-Type", typ)
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if status != 204:
            self.wfile.write(body)

    def json(self, status, daten):
        # Compact separators: BrataZaServer.SendenAsync looks for "ok":true without a space.
        self.antwort(status, json.dumps(daten, ensure_ascii=False, separators=(",", ":")).encode())

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def token_ok(self):
        if self.headers.get("X-Brataza-Token", "") == TOKEN:
            return True
        self.antwort(403, b"Token stimmt nicht.", "text/plain; charset=utf-8")
        return False

    def do_GET(self):
        self.bearbeiten("GET")

    def do_POST(self):
        self.bearbeiten("POST")

    def bearbeiten(self, methode):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        weg = url.path.lstrip("/")
        body = self.body() if methode == "POST" else b""
        with LOCK:
            if weg in ("version.json", "version-mac.json"):
                return self.version(weg)
            f = {"api/senden.php": self.senden, "api/abholen.php": self.abholen,
                 "api/sperren.php": self.sperren, "api/lizenz.php": self.lizenz,
                 "api/bestaetigen.php": self.bestaetigen, "api/foto.php": self.foto,
                 "api/abmelden.php": self.abmelden}.get(weg)
            if f is None:
                return self.antwort(404, b"Nicht gefunden.", "text/plain; charset=utf-8")
            return f(methode, q, body)

    def version(self, name):
        # A file of that name in the state folder wins; otherwise no newer version is announced.
        datei = os.path.join(DIR, name)
        daten = lesen(datei, {"version": "0.0.0", "url": f"http://127.0.0.1:{PORT}/", "hinweis": ""})
        self.json(200, daten)

    def senden(self, methode, q, body):
        if methode != "POST":
            return self.antwort(405, b"", "text/plain")
        try:
            json.loads(body)
        except ValueError:
            return self.json(400, {"ok": False})
        eid = time.strftime("%Y%m%d%H%M%S") + "-" + uuid.uuid4().hex[:8]
        with open(pfad("eingang", eid + ".json"), "wb") as f:
            f.write(body)
        self.json(200, {"ok": True, "id": eid})

    def abholen(self, methode, q, body):
        if not self.token_ok():
            return
        ordner = os.path.dirname(pfad("eingang", "x"))
        if methode == "POST":
            for eid in json.loads(body or b"{}").get("loeschen", []):
                datei = os.path.join(ordner, os.path.basename(str(eid)) + ".json")
                if os.path.exists(datei):
                    os.remove(datei)
            return self.json(200, {"ok": True})
        liste = []
        for name in sorted(os.listdir(ordner)):
            if name.endswith(".json"):
                with open(os.path.join(ordner, name), encoding="utf-8") as f:
                    liste.append({"id": name[:-5], "inhalt": f.read()})
        self.json(200, liste)

    def sperren(self, methode, q, body):
        if methode != "POST":
            return self.antwort(405, b"", "text/plain")
        if not self.token_ok():
            return
        e = json.loads(body)
        datei = pfad("sperrliste.json")
        liste = [x for x in lesen(datei, []) if x.get("installations_id") != e.get("installations_id")]
        if e.get("sperren", True):
            liste.append({"installations_id": e.get("installations_id", ""), "email": e.get("email", "")})
        schreiben(datei, liste)
        self.json(200, {"ok": True})

    def lizenz(self, methode, q, body):
        # Never a licence: the fetch finds none, and licences are not taken in to hand out.
        if methode == "POST":
            if self.token_ok():
                self.antwort(501, b"Dieser Stand-in legt keine Lizenzen ab.", "text/plain; charset=utf-8")
            return
        self.antwort(404, b"Keine Lizenz.", "text/plain; charset=utf-8")

    def bestaetigen(self, methode, q, body):
        self.json(200, {"ok": False, "meldung": "Dieser Server ist ein Stand-in für den Server des Anbieters: "
                                                "er verschickt und prüft keine Bestätigungscodes."})

    def foto(self, methode, q, body):
        k = q.get("k", "")
        if not HEX32.match(k):
            return self.antwort(400, b"Schluessel fehlt.", "text/plain")
        ordner = os.path.dirname(pfad("fotos", k, "x"))
        if methode == "POST":
            bild = jpeg_aus(self.headers.get("Content-Type", ""), body)
            if not bild.startswith(b"\xff\xd8"):
                return self.antwort(415, html("Kein JPEG", "<p>Bitte ein Foto im JPEG-Format senden.</p>"),
                                    "text/html; charset=utf-8")
            with open(os.path.join(ordner, f"{time.time_ns()}.jpg"), "wb") as f:
                f.write(bild)
            return self.antwort(200, html("Foto übertragen", "<p>Das Foto ist unterwegs zum PC.</p>"),
                                "text/html; charset=utf-8")
        if q.get("abholen") == "1":
            fotos = sorted(os.listdir(ordner))
            if not fotos:
                return self.antwort(204)
            datei = os.path.join(ordner, fotos[0])
            with open(datei, "rb") as f:
                bild = f.read()
            os.remove(datei)
            return self.antwort(200, bild, "image/jpeg")
        titel = q.get("t", "").replace("&", "&amp;").replace("<", "&lt;")
        self.antwort(200, html("Foto an BrataZa", f"<p>{titel}</p><form method=post enctype=multipart/form-data "
                                                  f"action='foto.php?k={k}'><input type=file name=foto "
                                                  "accept='image/jpeg' capture=environment> "
                                                  "<button>Senden</button></form>"), "text/html; charset=utf-8")

    def abmelden(self, methode, q, body):
        if q.get("abholen") == "1":
            # The program sends its secret g; the mailbox is the hash AbmeldeDienst.Postfach builds.
            g = parse_qs(body.decode()).get("g", [""])[0]
            p = hashlib.sha256(("postfach|" + g).encode()).hexdigest()[:32]
            datei = pfad("abmeldungen", p + ".json")
            liste = lesen(datei, [])
            if os.path.exists(datei):
                os.remove(datei)
            return self.json(200, {"abmeldungen": liste})
        p, k = q.get("p", ""), q.get("k", "")
        if not HEX32.match(p) or not re.match(r"^\d+\.[0-9a-f]{16}$", k):
            return self.antwort(400, html("Ungültiger Link", ""), "text/html; charset=utf-8")
        datei = pfad("abmeldungen", p + ".json")
        liste = lesen(datei, [])
        if not any(x["k"] == k for x in liste):
            liste.append({"k": k, "zeit": int(time.time())})
            schreiben(datei, liste)
        self.antwort(200, html("Abgemeldet", "<p>Sie bekommen keine Werbung mehr per E-Mail.</p>"),
                     "text/html; charset=utf-8")


if __name__ == "__main__":
    os.makedirs(DIR, exist_ok=True)
    print(f"Anbieter-Stand-in auf http://127.0.0.1:{PORT}/ (Daten in {DIR})", flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
