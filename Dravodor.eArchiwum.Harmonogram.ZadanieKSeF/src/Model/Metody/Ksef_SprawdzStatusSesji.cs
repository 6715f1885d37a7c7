/*
 * Runs the automatic KSeF session-status check. It starts the file log and writes a start entry to
 * the database log. It then builds a sending-mode WspolneKsef2 with the proxy, a thread-tagging
 * logger and a connection factory, and blocks on WysylanieKsef2's status check. Task errors are
 * logged to both logs and swallowed.
 */
using Dravodor.eArchiwum.Ksef2;
using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;
using System;
using System.Threading;
using System.Threading.Tasks;
using Stale = Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Klasy.Stale;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Model.Metody
{
	internal class Ksef_SprawdzStatusSesji : MetodaWzor
	{
		public Ksef_SprawdzStatusSesji(KontekstAplikacji kontekstAplikacji) : base(kontekstAplikacji)
		{
		}

		public void Wykonaj()
		{
			var metoda = Stale.Metody.Ksef_SprawdzStatusSesji;
			try
			{
				var wersja = Zadania.Wspolne.UzytkiWspolne.WersjaAssembly(System.Reflection.Assembly.GetExecutingAssembly());
				_LogPlik.WystartujLog(GetType().Name, wersja);

				try
				{
					_LogBaza.Loguj(metoda, "Uruchomione");

					var Logger = WspolneKsef2.ZwrocLogger(Loguj_MetodaDoPrzekazania);
					var Proxy = Zadania.Wspolne.UzytkiWspolne.ZwrocProxy(_kontekstAplikacji.Konfig);

					// IdFirmy.Value throws when no company id is set; the catch below logs that
					// like any other failure.
					var wspolneKsef2 = new WspolneKsef2(WspolneKsef2.TrybKsef.Wysylanie, _kontekstAplikacji.Konfig.IdFirmy.Value, null, null, null, "", Proxy, Logger, UtworzConnection);

					using var cts = new CancellationTokenSource(5 * 60 * 60 * 1000); //max 5 godzin

					var wysylanie = new WysylanieKsef2(wspolneKsef2);
					try
					{
						// Blocks until the task ends; the token cancels it after 5 h (18 000 000 ms).
						Task.Run(async () => await wysylanie.Automat_SprawdzIZapiszStatusSesjiIEwentualnieUpoAsync(cts.Token).ConfigureAwait(false)).Wait();
					}
					catch (AggregateException aex) { aex.Handle(ex => { _LogPlik.LogujBlad(ex, ""); _LogBaza.LogujBlad(metoda, ex); return true; }); }
					catch (Exception ex) { _LogPlik.LogujBlad(ex, ""); _LogBaza.LogujBlad(metoda, ex); }


					// Written after handled task failures too, since both catches above swallow
					// them.
					_LogPlik.Loguj("Zakończone");
				}
				catch (Exception ex)
				{
					_LogPlik.LogujBlad(ex, "");
					_LogBaza.LogujBlad(metoda, ex);
				}
			}
			finally
			{
				// The end entry is written even if WersjaAssembly or WystartujLog throws; such an
				// error has no catch here and reaches the caller.
				_LogBaza.Loguj(metoda, "Zakończone");
			}
		}
	}
}
