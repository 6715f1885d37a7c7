/*
 * Sends a company's pending invoices to KSeF in one interactive session and later polls open
 * sessions for results. Sending authenticates, opens a session with an AES key that KSeF receives
 * encrypted with its public key, posts each invoice encrypted with that key together with SHA-256
 * hashes and sizes, records the session and invoice reference numbers, and closes the session.
 * Polling reads each unfinished session and saves the state of its invoices and of the session,
 * with UPO once the code is 200.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.eArchiwum.Ksef2
{
	/// <summary>
	/// Wysyłka faktur firmy w sesji interaktywnej KSeF i sprawdzanie stanu wysłanych sesji.
	/// </summary>
	public class WysylanieKsef2
	{
		readonly WspolneKsef2 _wspolne;

		public WysylanieKsef2(WspolneKsef2 wspolneKsef2)
		{
			_wspolne = wspolneKsef2;
		}

		/// <summary>
		/// Wysyła oczekujące faktury firmy w jednej sesji i zapisuje numery referencyjne sesji i faktur.
		/// </summary>
		public async Task WyslijKsef2AutomatycznieAsync(CancellationToken ct)
		{
			var faktury = _wspolne.Procedura("KSEF_FAKTURY_DO_WYSLANIA_LISTA", "@ID_FIRMY", _wspolne.IdFirmy);
			// With nothing to send, no authentication and no session take place.
			if (faktury.Count == 0)
			{
				_wspolne.Loguj($"Firma {_wspolne.IdFirmy} nie ma faktur do wysłania");
				return;
			}

			var token = await _wspolne.UwierzytelnijAsync(ct).ConfigureAwait(false);
			// Losowy klucz AES-256 i IV sesji (CBC, dopełnienie PKCS#7); klucz idzie do KSeF zaszyfrowany jego kluczem publicznym.
			using var aes = Aes.Create();
			// The key and IV chosen here encrypt every invoice of this session.
			var sesja = (string)(await _wspolne.WywolajJsonAsync(HttpMethod.Post, "sessions/online", new
			{
				formCode = new { systemCode = _wspolne.KodSystemowyFormularza, schemaVersion = "1-0E", value = "FA" },
				encryption = new
				{
					encryptedSymmetricKey = Convert.ToBase64String(await _wspolne.SzyfrujKluczemPublicznymAsync("SymmetricKeyEncryption", aes.Key, ct).ConfigureAwait(false)),
					initializationVector = Convert.ToBase64String(aes.IV)
				}
			}, token, ct).ConfigureAwait(false))["referenceNumber"];
			// The session is recorded before any invoice is sent, so it is in the database for
			// status polling even if sending stops partway.
			_wspolne.Procedura("KSEF_SESJA_DODAJ", "@ID_FIRMY", _wspolne.IdFirmy, "@NR_REF", sesja);

			foreach (var f in faktury)
			{
				var bajty = Encoding.UTF8.GetBytes((string)f["KFA_XML"]);
				byte[] zaszyfrowane;
				// A new encryptor per invoice, each starting from the same key and IV.
				using (var szyfrator = aes.CreateEncryptor())
					zaszyfrowane = szyfrator.TransformFinalBlock(bajty, 0, bajty.Length);
				string skrot, skrotZaszyfrowanej;
				// Hashes and sizes cover both the plain UTF-8 bytes and the encrypted bytes, each
				// hash Base64-encoded.
				using (var sha = SHA256.Create())
				{
					skrot = Convert.ToBase64String(sha.ComputeHash(bajty));
					skrotZaszyfrowanej = Convert.ToBase64String(sha.ComputeHash(zaszyfrowane));
				}

				var odp = await _wspolne.WywolajJsonAsync(HttpMethod.Post, $"sessions/online/{sesja}/invoices", new
				{
					invoiceHash = skrot,
					invoiceSize = bajty.Length,
					encryptedInvoiceHash = skrotZaszyfrowanej,
					encryptedInvoiceSize = zaszyfrowane.Length,
					encryptedInvoiceContent = Convert.ToBase64String(zaszyfrowane)
				}, token, ct).ConfigureAwait(false);
				_wspolne.Procedura("KSEF_FAKTURA_WYSLANA", "@ID_FAKTURY", f["KFA_ID"], "@NR_REF_SESJI", sesja, "@NR_REF", (string)odp["referenceNumber"]);
			}

			await _wspolne.WywolajAsync(HttpMethod.Post, $"sessions/online/{sesja}/close", null, token, ct).ConfigureAwait(false);
			_wspolne.Loguj($"Wysłano {faktury.Count} faktur firmy {_wspolne.IdFirmy} w sesji {sesja}");
		}

		/// <summary>
		/// Dla każdej niezakończonej sesji firmy zapisuje stan sesji, stany i numery KSeF jej faktur,
		/// a po przetworzeniu sesji (kod 200) także UPO.
		/// </summary>
		public async Task Automat_SprawdzIZapiszStatusSesjiIEwentualnieUpoAsync(CancellationToken ct)
		{
			var sesje = _wspolne.Procedura("KSEF_SESJE_NIEZAKONCZONE_LISTA", "@ID_FIRMY", _wspolne.IdFirmy);
			// No unfinished sessions means no authentication.
			if (sesje.Count == 0)
				return;

			var token = await _wspolne.UwierzytelnijAsync(ct).ConfigureAwait(false);
			foreach (var s in sesje)
			{
				var nr = (string)s["KSE_NR_REF"];
				var stan = await _wspolne.WywolajJsonAsync(HttpMethod.Get, $"sessions/{nr}", null, token, ct).ConfigureAwait(false);
				// One request with page size 1000; no further pages are requested.
				var faktury = await _wspolne.WywolajJsonAsync(HttpMethod.Get, $"sessions/{nr}/invoices?pageSize=1000", null, token, ct).ConfigureAwait(false);
				foreach (var f in faktury["invoices"])
					_wspolne.Procedura("KSEF_FAKTURA_STATUS_ZAPISZ", "@NR_REF", (string)f["referenceNumber"], "@KOD", (int)f["status"]["code"],
						"@OPIS", (string)f["status"]["description"], "@NUMER_KSEF", (string)f["ksefNumber"]);

				// UPO sesji może mieć kilka stron; zapisywane są jedna za drugą.
				var kod = (int)stan["status"]["code"];
				// Stays null unless the code is 200 and the state has a upo object; += on a null
				// string starts from empty.
				string upo = null;
				if (kod == 200 && stan["upo"] is JObject u)
					foreach (var strona in u["pages"])
						upo += await _wspolne.WywolajAsync(HttpMethod.Get, (string)strona["downloadUrl"], null, token, ct).ConfigureAwait(false);

				// ZAKONCZONA: code 100 passes false, 200 or any higher code passes true.
				_wspolne.Procedura("KSEF_SESJA_STATUS_ZAPISZ", "@NR_REF", nr, "@KOD", kod, "@OPIS", (string)stan["status"]["description"],
					"@UPO", upo, "@ZAKONCZONA", kod >= 200);
				_wspolne.Loguj($"Sesja {nr}: {kod} {stan["status"]["description"]}");
			}
		}
	}
}
