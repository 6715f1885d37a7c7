#!/usr/bin/env python3
"""Zaślepka API KSeF 2.0 (Krajowy System e-Faktur, serwer Ministerstwa Finansów) na 127.0.0.1.

Obsługuje tylko zasoby, których używa Dravodor.eArchiwum.Ksef2, ze ścieżkami i polami jak w publicznym
API KSeF 2.0 (/api/v2/...): uwierzytelnienie tokenem KSeF (auth/challenge, auth/ksef-token,
auth/{nr}, auth/token/redeem), sesję interaktywną (sessions/online, .../invoices, .../close), stan
sesji i jej faktur, UPO sesji, metadane faktur (invoices/query/metadata) i fakturę po numerze KSeF.
Trzyma w pamięci to, co dostaje, i z tego odpowiada (numery referencyjne, statusy, numery KSeF, UPO).
Szyfruje jak KSeF: przy starcie robi własne pary kluczy RSA z certyfikatami z podpisem własnym (po jednej
na użycie, security/public-key-certificates), odszyfrowuje token (RSA-OAEP z SHA-256), klucz AES sesji
i faktury (AES-256-CBC, PKCS#7) i sprawdza ich rozmiary i skróty SHA-256.
Pomija: sprawdzanie tokenów KSeF (każdy niepusty token uwierzytelnia w kontekście podanego NIP), podpisy
XAdES (także UPO), walidację XSD, uprawnienia inne niż kontekst NIP, tokeny kontynuacji, odświeżanie
tokenów i limity.
Uruchomienie (python3-cryptography z Debiana): /usr/bin/python3 ksef_stub.py PORT
"""
import base64, hashlib, json, re, secrets, sys, threading
import xml.etree.ElementTree as ET
from datetime import datetime, timedelta, timezone
from cryptography import x509
from cryptography.x509.oid import NameOID
from cryptography.hazmat.primitives import hashes, serialization, padding as dopelnienie
from cryptography.hazmat.primitives.asymmetric import rsa, padding
from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

blokada = threading.Lock()
wyzwania, operacje, dostep, sesje, faktury = {}, {}, {}, {}, {}


def teraz():
    return datetime.now(timezone.utc)


def iso(d):
    return d.isoformat(timespec="milliseconds")


def czas(t):
    d = datetime.fromisoformat(t.replace("Z", "+00:00"))
    return d if d.tzinfo else d.replace(tzinfo=timezone.utc)


def nr_ref(typ):
    return f"{teraz():%Y%m%d}-{typ}-{secrets.token_hex(5).upper()}-{secrets.token_hex(5).upper()}-{secrets.token_hex(1).upper()}"


def certyfikat(uzycie):
    """Para kluczy RSA i certyfikat z podpisem własnym, opisany jak w security/public-key-certificates."""
    klucz, nazwa, od = rsa.generate_private_key(public_exponent=65537, key_size=2048), \
        x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, f"Zaslepka KSeF {uzycie}")]), teraz()
    cert = x509.CertificateBuilder().subject_name(nazwa).issuer_name(nazwa).public_key(klucz.public_key()) \
        .serial_number(x509.random_serial_number()).not_valid_before(od).not_valid_after(od + timedelta(days=365)) \
        .sign(klucz, hashes.SHA256())
    return klucz, {"certificate": base64.b64encode(cert.public_bytes(serialization.Encoding.DER)).decode(),
                   "validFrom": iso(od), "validTo": iso(od + timedelta(days=365)), "usage": [uzycie]}


klucze = {u: certyfikat(u) for u in ("KsefTokenEncryption", "SymmetricKeyEncryption")}


def odszyfruj_rsa(uzycie, tekst):
    oaep = padding.OAEP(mgf=padding.MGF1(hashes.SHA256()), algorithm=hashes.SHA256(), label=None)
    return klucze[uzycie][0].decrypt(base64.b64decode(tekst), oaep)


def skrot(dane):
    return base64.b64encode(hashlib.sha256(dane).digest()).decode()


def odszyfruj_fakture(sesja, dane):
    """Faktura odszyfrowana kluczem AES sesji albo None, gdy się nie da albo rozmiary lub skróty się nie zgadzają."""
    try:
        szyfrogram = base64.b64decode(dane["encryptedInvoiceContent"])
        aes, bez_dopelnienia = Cipher(algorithms.AES(sesja["klucz"]), modes.CBC(sesja["iv"])).decryptor(), dopelnienie.PKCS7(128).unpadder()
        xml = bez_dopelnienia.update(aes.update(szyfrogram) + aes.finalize()) + bez_dopelnienia.finalize()
    except (KeyError, ValueError, TypeError):
        return None
    zgodne = (dane.get("encryptedInvoiceSize"), dane.get("encryptedInvoiceHash"), dane.get("invoiceSize"), dane.get("invoiceHash")) \
        == (len(szyfrogram), skrot(szyfrogram), len(xml), skrot(xml))
    return xml if zgodne else None


def pole(el, *sciezka):
    """Tekst elementu pod ścieżką nazw lokalnych (bez przestrzeni nazw) albo None."""
    for nazwa in sciezka:
        el = next((d for d in (el if el is not None else []) if d.tag.split("}")[-1] == nazwa), None)
    return el.text.strip() if el is not None and el.text else None


def przetworz(sesja, nip, xml):
    """Weryfikuje odszyfrowaną fakturę jak KSeF (kontekst sprzedawcy, wymagane pola) i nadaje numer KSeF."""
    f = {"ordinalNumber": len(sesja["faktury"]) + 1, "referenceNumber": nr_ref("EE"), "invoiceHash": skrot(xml),
         "invoicingDate": iso(teraz()), "xml": xml}
    try:
        korzen = ET.fromstring(xml)
    except ET.ParseError:
        korzen = None
    sprzedawca = pole(korzen, "Podmiot1", "DaneIdentyfikacyjne", "NIP")
    f["invoiceNumber"], data = pole(korzen, "Fa", "P_2"), pole(korzen, "Fa", "P_1")
    if korzen is None or not (sprzedawca and f["invoiceNumber"] and data):
        f["status"] = {"code": 450, "description": "Błąd weryfikacji semantyki dokumentu faktury"}
    elif sprzedawca != nip:
        f["status"] = {"code": 410, "description": "Nieprawidłowy zakres uprawnień"}
    else:
        f["status"] = {"code": 200, "description": "Sukces"}
        f["ksefNumber"] = f"{sprzedawca}-{data.replace('-', '')}-{secrets.token_hex(6).upper()}-{secrets.token_hex(1).upper()}"
        f["acquisitionDate"] = f["permanentStorageDate"] = iso(teraz())
        f.update(issueDate=data, seller={"nip": sprzedawca},
                 buyer={"identifier": {"type": "Nip", "value": pole(korzen, "Podmiot2", "DaneIdentyfikacyjne", "NIP")}})
        faktury[f["ksefNumber"]] = f
    sesja["faktury"].append(f)
    return f


def stan_sesji(nr, s):
    udane = [f for f in s["faktury"] if f["status"]["code"] == 200]
    wynik = {"validUntil": s["validUntil"], "invoiceCount": len(s["faktury"]),
             "successfulInvoiceCount": len(udane), "failedInvoiceCount": len(s["faktury"]) - len(udane)}
    if s["otwarta"]:
        wynik["status"] = {"code": 100, "description": "Sesja interaktywna otwarta"}
    elif not s["faktury"]:
        wynik["status"] = {"code": 440, "description": "Sesja anulowana", "details": ["Nie przesłano faktur"]}
    elif not udane:
        wynik["status"] = {"code": 445, "description": "Błąd weryfikacji, brak poprawnych faktur"}
    else:
        wynik["status"] = {"code": 200, "description": "Sesja interaktywna przetworzona pomyślnie"}
        wynik["upo"] = {"pages": [{"referenceNumber": s["upo"], "downloadUrl": f"/api/v2/sessions/{nr}/upo/{s['upo']}"}]}
    return wynik


def upo(nr, s):
    p = ET.Element("Potwierdzenie", xmlns="http://upo.schematy.mf.gov.pl/KSeF/v4-2")
    ET.SubElement(p, "NazwaPodmiotuPrzyjmujacego").text = "Ministerstwo Finansów"
    ET.SubElement(p, "NumerReferencyjnySesji").text = nr
    ET.SubElement(ET.SubElement(ET.SubElement(p, "Uwierzytelnienie"), "IdKontekstu"), "Nip").text = s["nip"]
    ET.SubElement(p, "KodFormularza").text = s["formCode"].get("systemCode")
    for f in (f for f in s["faktury"] if f["status"]["code"] == 200):
        d = ET.SubElement(p, "Dokument")
        for nazwa, wartosc in (("NipSprzedawcy", f["seller"]["nip"]), ("NumerKSeFDokumentu", f["ksefNumber"]),
                               ("NumerFaktury", f["invoiceNumber"]), ("DataWystawieniaFaktury", f["issueDate"]),
                               ("DataNadaniaNumeruKSeF", f["acquisitionDate"]), ("SkrotDokumentu", f["invoiceHash"])):
            ET.SubElement(d, nazwa).text = wartosc
    return ET.tostring(p, encoding="utf-8", xml_declaration=True)


def metadane(f):
    return {k: v for k, v in f.items() if k not in ("xml", "status", "ordinalNumber", "referenceNumber")}


class Obsluga(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # połączenia keep-alive, jak u klienta HttpClient

    def odpowiedz(self, kod, tresc=None, typ="application/json"):
        dane = b"" if tresc is None else tresc if isinstance(tresc, bytes) else json.dumps(tresc, ensure_ascii=False).encode()
        self.send_response(kod)
        self.send_header("Content-Type", typ)
        self.send_header("Content-Length", str(len(dane)))
        self.end_headers()
        self.wfile.write(dane)

    def blad(self, kod, opis):
        self.odpowiedz(kod, {"exception": {"exceptionDetailList": [{"exceptionCode": 21405, "exceptionDescription": opis}],
                                           "timestamp": iso(teraz())}})

    def token(self):
        return (self.headers.get("Authorization") or "").replace("Bearer ", "", 1)

    def obsluz(self, metoda):
        url = urlparse(self.path)
        sciezka, zapytanie = url.path.rstrip("/"), parse_qs(url.query)
        dlugosc = int(self.headers.get("Content-Length") or 0)
        dane = json.loads(self.rfile.read(dlugosc) or b"{}") if dlugosc else {}
        with blokada:
            self.trasa(metoda, sciezka, zapytanie, dane)

    def trasa(self, metoda, sciezka, zapytanie, dane):
        if (metoda, sciezka) == ("POST", "/api/v2/auth/challenge"):
            chwila, wyzwanie = teraz(), nr_ref("CR")
            wyzwania[wyzwanie] = int(chwila.timestamp() * 1000)
            return self.odpowiedz(200, {"challenge": wyzwanie, "timestamp": iso(chwila), "timestampMs": wyzwania[wyzwanie]})
        if (metoda, sciezka) == ("POST", "/api/v2/auth/ksef-token"):
            ms = wyzwania.pop(dane.get("challenge"), None)
            if ms is None:
                return self.blad(400, "Nieznany lub wykorzystany challenge.")
            try:
                token, _, znacznik = odszyfruj_rsa("KsefTokenEncryption", dane.get("encryptedToken")).decode().rpartition("|")
            except (ValueError, TypeError):
                return self.blad(400, "Nie można odszyfrować tokenu KSeF.")
            if znacznik != str(ms):
                return self.blad(400, "Znacznik czasu w tokenie KSeF nie jest znacznikiem czasu challenge.")
            nr, tymczasowy, ok = nr_ref("AU"), secrets.token_urlsafe(24), bool(token)
            operacje[nr] = {"token": tymczasowy, "nip": dane["contextIdentifier"]["value"], "ok": ok, "odebrany": False}
            return self.odpowiedz(202, {"referenceNumber": nr, "authenticationToken": {"token": tymczasowy, "validUntil": iso(teraz())}})
        m = re.fullmatch(r"/api/v2/auth/([\w-]+)", sciezka)
        if metoda == "GET" and m and m.group(1) in operacje and operacje[m.group(1)]["token"] == self.token():
            status = {"code": 200, "description": "Uwierzytelnianie zakończone sukcesem"} if operacje[m.group(1)]["ok"] else \
                {"code": 450, "description": "Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego tokenu"}
            return self.odpowiedz(200, {"startDate": iso(teraz()), "authenticationMethod": "Token", "status": status})
        if (metoda, sciezka) == ("POST", "/api/v2/auth/token/redeem"):
            op = next((o for o in operacje.values() if o["token"] == self.token() and o["ok"] and not o["odebrany"]), None)
            if op is None:
                return self.blad(400, "Token uwierzytelniający nieważny lub już wykorzystany.")
            op["odebrany"], token = True, secrets.token_urlsafe(32)
            dostep[token] = op["nip"]
            return self.odpowiedz(200, {"accessToken": {"token": token, "validUntil": iso(teraz())},
                                        "refreshToken": {"token": secrets.token_urlsafe(32), "validUntil": iso(teraz())}})
        if (metoda, sciezka) == ("GET", "/api/v2/security/public-key-certificates"):
            return self.odpowiedz(200, [c for _, c in klucze.values()])

        nip = dostep.get(self.token())
        if nip is None:
            return self.odpowiedz(401)
        if (metoda, sciezka) == ("POST", "/api/v2/sessions/online"):
            try:
                klucz = odszyfruj_rsa("SymmetricKeyEncryption", dane["encryption"]["encryptedSymmetricKey"])
                iv = base64.b64decode(dane["encryption"]["initializationVector"])
            except (KeyError, ValueError, TypeError):
                klucz = iv = b""
            if (len(klucz), len(iv)) != (32, 16):
                return self.blad(400, "Brak szyfrowania sesji albo błędny klucz AES-256 lub wektor IV.")
            nr = nr_ref("SO")
            sesje[nr] = {"nip": nip, "otwarta": True, "faktury": [], "formCode": dane.get("formCode") or {},
                         "validUntil": iso(teraz()), "upo": nr_ref("EU"), "klucz": klucz, "iv": iv}
            return self.odpowiedz(201, {"referenceNumber": nr, "validUntil": sesje[nr]["validUntil"]})
        m = re.fullmatch(r"/api/v2/sessions(?:/online)?/([\w-]+)(/.*)?", sciezka)
        if m:
            s = sesje.get(m.group(1))
            if s is None or s["nip"] != nip:
                return self.blad(404, "Sesja nie istnieje.")
            reszta = m.group(2) or ""
            if (metoda, reszta) == ("POST", "/invoices"):
                if not s["otwarta"]:
                    return self.blad(400, "Sesja jest zamknięta.")
                xml = odszyfruj_fakture(s, dane)
                if xml is None:
                    return self.blad(400, "Nie można odszyfrować faktury albo jej rozmiary lub skróty się nie zgadzają.")
                return self.odpowiedz(202, {"referenceNumber": przetworz(s, nip, xml)["referenceNumber"]})
            if (metoda, reszta) == ("POST", "/close"):
                s["otwarta"] = False
                return self.odpowiedz(204)
            if (metoda, reszta) == ("GET", ""):
                return self.odpowiedz(200, stan_sesji(m.group(1), s))
            if (metoda, reszta) == ("GET", "/invoices"):
                return self.odpowiedz(200, {"invoices": [{k: v for k, v in f.items() if k in (
                    "ordinalNumber", "invoiceNumber", "ksefNumber", "referenceNumber", "invoiceHash", "invoicingDate",
                    "acquisitionDate", "status")} for f in s["faktury"]]})
            if metoda == "GET" and reszta == f"/upo/{s['upo']}" and "upo" in stan_sesji(m.group(1), s):
                return self.odpowiedz(200, upo(m.group(1), s), "application/xml")
        if (metoda, sciezka) == ("POST", "/api/v2/invoices/query/metadata"):
            zakres = dane["dateRange"]
            typ = {"Issue": "issueDate", "Invoicing": "invoicingDate", "PermanentStorage": "permanentStorageDate"}[zakres["dateType"]]
            od, do = czas(zakres["from"]), czas(zakres["to"]) if zakres.get("to") else teraz()
            kto = {"Subject1": lambda f: f["seller"]["nip"], "Subject2": lambda f: f["buyer"]["identifier"]["value"]}[dane["subjectType"]]
            wynik = sorted((f for f in faktury.values() if kto(f) == nip and od <= czas(f[typ]) <= do),
                           key=lambda f: f[typ], reverse=(zapytanie.get("sortOrder") == ["Desc"]))
            strona, rozmiar = int(zapytanie.get("pageOffset", ["0"])[0]), int(zapytanie.get("pageSize", ["10"])[0])
            return self.odpowiedz(200, {"hasMore": len(wynik) > (strona + 1) * rozmiar, "isTruncated": False,
                                        "invoices": [metadane(f) for f in wynik[strona * rozmiar:(strona + 1) * rozmiar]]})
        m = re.fullmatch(r"/api/v2/invoices/ksef/([\w-]+)", sciezka)
        if metoda == "GET" and m:
            f = faktury.get(m.group(1))
            if f is None or nip not in (f["seller"]["nip"], f["buyer"]["identifier"]["value"]):
                return self.blad(404, "Faktura nie istnieje.")
            return self.odpowiedz(200, f["xml"], "application/xml")
        return self.blad(404, f"Nieobsługiwany zasób {metoda} {sciezka}")

    def do_GET(self):
        self.obsluz("GET")

    def do_POST(self):
        self.obsluz("POST")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Obsluga).serve_forever()
