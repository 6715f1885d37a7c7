/*
 * After authenticating, pages through invoice metadata in a fixed time window, fetches each
 * invoice's XML by its KSeF number, stores it through a stored procedure and only then moves the
 * download date to the window's end.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.eArchiwum.Ksef2
{
	/// <summary>
	/// Pobiera z KSeF faktury, w których firma jest nabywcą (Subject2), przyjęte od ostatniego
	/// pobrania, zapisuje je z numerami KSeF i przesuwa datę pobrania.
	/// </summary>
	public class PobieranieKsef2
	{
		readonly WspolneKsef2 _wspolne;

		public PobieranieKsef2(WspolneKsef2 wspolneKsef2)
		{
			_wspolne = wspolneKsef2;
		}

		public async Task PobierzPaczkeKsef2AutomatycznieAsync(CancellationToken ct)
		{
			var token = await _wspolne.UwierzytelnijAsync(ct).ConfigureAwait(false);
			// The stored date is marked UTC without conversion, matching the UTC end of the
			// window.
			var od = DateTime.SpecifyKind(_wspolne.DataPobrania, DateTimeKind.Utc);
			var doDaty = DateTime.UtcNow;
			var strona = 0;
			var ile = 0;
			JObject odp;
			do
			{
				// strona++ sends 0 on the first request, then 1, 2 and so on, 100 rows a page in
				// ascending order, until hasMore is false.
				odp = await _wspolne.WywolajJsonAsync(HttpMethod.Post, $"invoices/query/metadata?pageOffset={strona++}&pageSize=100&sortOrder=Asc", new
				{
					subjectType = "Subject2",
					dateRange = new { dateType = "PermanentStorage", from = od, to = doDaty }
				}, token, ct).ConfigureAwait(false);

				foreach (var f in odp["invoices"])
				{
					var numerKsef = (string)f["ksefNumber"];
					var xml = await _wspolne.WywolajAsync(HttpMethod.Get, $"invoices/ksef/{numerKsef}", null, token, ct).ConfigureAwait(false);
					_wspolne.Procedura("KSEF_FAKTURA_POBRANA_DODAJ", "@ID_FIRMY", _wspolne.IdFirmy, "@NUMER_KSEF", numerKsef,
						"@NUMER_FAKTURY", (string)f["invoiceNumber"], "@NIP_SPRZEDAWCY", (string)f["seller"]["nip"],
						"@DATA_PRZYJECIA", (DateTime)f["invoicingDate"], "@XML", xml);
					ile++;
				}
			}
			while ((bool)odp["hasMore"]);

			// Written only after every page is stored; an exception before this keeps the old
			// date, so the next run asks for the same window again.
			_wspolne.Procedura("KSEF_DATA_POBRANIA_ZAPISZ", "@ID_FIRMY", _wspolne.IdFirmy, "@DATA", doDaty);
			_wspolne.Loguj($"Pobrano {ile} faktur firmy {_wspolne.IdFirmy} przyjętych od {od:yyyy-MM-dd HH:mm:ss} do {doDaty:yyyy-MM-dd HH:mm:ss} (UTC)");
		}
	}
}
