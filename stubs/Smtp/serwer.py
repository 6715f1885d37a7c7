# Zaślepka serwera SMTP (w miejsce serwera poczty wychodzącej, do którego Dravodor.ObslugaEmail wysyła wiadomości).
# Protokół SMTP obsługuje aiosmtpd (pakiet Debiana python3-aiosmtpd); logowanie bez TLS (tylko na 127.0.0.1)
# sprawdzane wobec użytkownika i hasła z wiersza poleceń. Każdą przyjętą wiadomość zapisuje jako plik .eml
# w podanym folderze, z nagłówkiem X-Koperta-Do (odbiorcy z koperty SMTP, także UDW).
# Użycie: python3 serwer.py PORT FOLDER UZYTKOWNIK HASLO
import asyncio
import logging
import os
import sys
import uuid
import warnings

from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword

port, folder, uzytkownik, haslo = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
os.makedirs(folder, exist_ok=True)
# Ostrzeżenia aiosmtpd o logowaniu bez TLS (zamierzonym tutaj) pomija.
warnings.simplefilter("ignore")
logging.getLogger("mail.log").setLevel(logging.ERROR)


def sprawdz_logowanie(serwer, sesja, koperta, mechanizm, dane):
    ok = isinstance(dane, LoginPassword) and dane.login.decode() == uzytkownik and dane.password.decode() == haslo
    return AuthResult(success=ok, handled=False)


class Zapisywacz:
    async def handle_DATA(self, serwer, sesja, koperta):
        with open(os.path.join(folder, uuid.uuid4().hex + ".eml"), "wb") as plik:
            plik.write(("X-Koperta-Do: %s\r\n" % ", ".join(koperta.rcpt_tos)).encode() + koperta.original_content)
        return "250 OK"


petla = asyncio.new_event_loop()
petla.run_until_complete(petla.create_server(
    lambda: SMTP(Zapisywacz(), authenticator=sprawdz_logowanie, auth_required=True, auth_require_tls=False),
    "127.0.0.1", port))
petla.run_forever()
