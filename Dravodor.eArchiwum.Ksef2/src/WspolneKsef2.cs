using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.eArchiwum.Ksef2
{
	/// <summary>
	/// Część wspólna pobierania i wysyłki KSeF 2.0 dla jednej firmy: ustawienia KSeF firmy z bazy
	/// (procedury składowane), uwierzytelnienie tokenem KSeF, szyfrowanie kluczem publicznym KSeF
	/// i wywołania API (JSON).
	/// </summary>
	public class WspolneKsef2
	{
		public enum TrybKsef
		{
			Pobieranie,
			Wysylanie
		}

		internal readonly int IdFirmy;
		internal readonly string Nip;
		internal readonly string KodSystemowyFormularza;
		internal readonly DateTime DataPobrania;
		readonly string _token;
		readonly Action<string> _logger;
		readonly Func<int, SqlConnection> _utworzPolaczenie;
		readonly HttpClient _http;

		/// <summary>
		/// Null (a dla kodu formularza pusty tekst) bierze wartość z ustawień firmy w bazie. Tryb
		/// wybiera token firmy: do pobierania (odczyt faktur) albo do wysyłki.
		/// </summary>
		public WspolneKsef2(TrybKsef tryb, int idFirmy, string nip, string token, string adresApi, string kodSystemowyFormularza, IWebProxy proxy, Action<string> logger, Func<int, SqlConnection> utworzPolaczenie)
		{
			IdFirmy = idFirmy;
			_logger = logger;
			_utworzPolaczenie = utworzPolaczenie;

			var ustawienia = Procedura("KSEF_FIRMA_USTAWIENIA", "@ID_FIRMY", idFirmy);
			if (ustawienia.Count == 0)
				throw new InvalidOperationException($"Firma {idFirmy} nie ma ustawień KSeF");

			var u = ustawienia[0];
			Nip = nip ?? (string)u["KFI_NIP"];
			_token = token ?? (string)u[tryb == TrybKsef.Pobieranie ? "KFI_TOKEN_POBIERANIE" : "KFI_TOKEN_WYSYLANIE"];
			DataPobrania = (DateTime)u["KFI_DATA_POBRANIA"];
			KodSystemowyFormularza = string.IsNullOrEmpty(kodSystemowyFormularza) ? (string)u["KFI_KOD_FORMULARZA"] : kodSystemowyFormularza;

			_http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null });
			_http.BaseAddress = new Uri((adresApi ?? (string)u["KFI_ADRES_API"]).TrimEnd('/') + "/");
		}

		public static Action<string> ZwrocLogger(Action<string> loguj)
		{
			return s => loguj($"KSeF2: {s}");
		}

		internal void Loguj(string s)
		{
			_logger?.Invoke(s);
		}

		/// <summary>
		/// Wywołuje procedurę składowaną na połączeniu z fabryki; parametry to pary nazwa, wartość.
		/// </summary>
		internal List<Dictionary<string, object>> Procedura(string nazwa, params object[] parametry)
		{
			var wiersze = new List<Dictionary<string, object>>();
			using (var conn = _utworzPolaczenie(IdFirmy))
			using (var cmd = new SqlCommand(nazwa, conn) { CommandType = CommandType.StoredProcedure })
			{
				for (int i = 0; i < parametry.Length; i += 2)
					cmd.Parameters.AddWithValue((string)parametry[i], parametry[i + 1] ?? DBNull.Value);

				conn.Open();
				using (var r = cmd.ExecuteReader())
					while (r.Read())
					{
						var w = new Dictionary<string, object>();
						for (int i = 0; i < r.FieldCount; i++)
							w[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
						wiersze.Add(w);
					}
			}
			return wiersze;
		}

		/// <summary>
		/// Zwraca treść odpowiedzi; kod błędu HTTP kończy się wyjątkiem z treścią odpowiedzi.
		/// </summary>
		internal async Task<string> WywolajAsync(HttpMethod metoda, string sciezka, object tresc, string tokenDostepu, CancellationToken ct)
		{
			var zadanie = new HttpRequestMessage(metoda, sciezka);
			if (tokenDostepu != null)
				zadanie.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenDostepu);
			if (tresc != null)
				zadanie.Content = new StringContent(JsonConvert.SerializeObject(tresc), Encoding.UTF8, "application/json");

			using (var odp = await _http.SendAsync(zadanie, ct).ConfigureAwait(false))
			{
				var tekst = await odp.Content.ReadAsStringAsync().ConfigureAwait(false);
				if (!odp.IsSuccessStatusCode)
					throw new InvalidOperationException($"KSeF {metoda} {sciezka}: {(int)odp.StatusCode} {tekst}");
				return tekst;
			}
		}

		internal async Task<JObject> WywolajJsonAsync(HttpMethod metoda, string sciezka, object tresc, string tokenDostepu, CancellationToken ct)
		{
			return JObject.Parse(await WywolajAsync(metoda, sciezka, tresc, tokenDostepu, ct).ConfigureAwait(false));
		}

		/// <summary>
		/// Szyfruje dane RSA-OAEP (SHA-256, MGF1 z SHA-256) kluczem z certyfikatu KSeF o danym użyciu
		/// (KsefTokenEncryption albo SymmetricKeyEncryption). RSA w Mono nie ma OAEP z SHA-256, stąd BouncyCastle.
		/// </summary>
		internal async Task<byte[]> SzyfrujKluczemPublicznymAsync(string uzycie, byte[] dane, CancellationToken ct)
		{
			var certyfikaty = JArray.Parse(await WywolajAsync(HttpMethod.Get, "security/public-key-certificates", null, null, ct).ConfigureAwait(false));
			var certyfikat = certyfikaty.First(c => c["usage"].Any(u => (string)u == uzycie));
			var rsa = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
			rsa.Init(true, new X509CertificateParser().ReadCertificate(Convert.FromBase64String((string)certyfikat["certificate"])).GetPublicKey());
			return rsa.ProcessBlock(dane, 0, dane.Length);
		}

		/// <summary>
		/// Uwierzytelnienie tokenem KSeF w kontekście NIP firmy: challenge, token|timestamp, czekanie
		/// na status 200 i odebranie tokena dostępowego (accessToken).
		/// </summary>
		internal async Task<string> UwierzytelnijAsync(CancellationToken ct)
		{
			var wyzwanie = await WywolajJsonAsync(HttpMethod.Post, "auth/challenge", null, null, ct).ConfigureAwait(false);
			var tokenZCzasem = Convert.ToBase64String(await SzyfrujKluczemPublicznymAsync("KsefTokenEncryption",
				Encoding.UTF8.GetBytes($"{_token}|{(long)wyzwanie["timestampMs"]}"), ct).ConfigureAwait(false));
			var start = await WywolajJsonAsync(HttpMethod.Post, "auth/ksef-token", new
			{
				challenge = (string)wyzwanie["challenge"],
				contextIdentifier = new { type = "Nip", value = Nip },
				encryptedToken = tokenZCzasem
			}, null, ct).ConfigureAwait(false);

			var tokenOperacji = (string)start["authenticationToken"]["token"];
			while (true)
			{
				var stan = await WywolajJsonAsync(HttpMethod.Get, $"auth/{start["referenceNumber"]}", null, tokenOperacji, ct).ConfigureAwait(false);
				var kod = (int)stan["status"]["code"];
				if (kod == 200)
					break;
				if (kod != 100)
					throw new InvalidOperationException($"Uwierzytelnienie w KSeF dla NIP {Nip}: {kod} {stan["status"]["description"]}");
				await Task.Delay(1000, ct).ConfigureAwait(false);
			}

			var tokeny = await WywolajJsonAsync(HttpMethod.Post, "auth/token/redeem", null, tokenOperacji, ct).ConfigureAwait(false);
			Loguj($"Uwierzytelniono w KSeF firmę {IdFirmy} (NIP {Nip})");
			return (string)tokeny["accessToken"]["token"];
		}
	}
}
