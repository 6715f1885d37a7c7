/*
 * Runs the automatic KSeF send. It opens the file log and marks the start in the database log. It
 * wires a sending-mode WspolneKsef2 to the proxy, a thread-tagged logger and a per-company
 * connection factory. Then it waits synchronously on WysylanieKsef2's send, which a token cancels
 * after five hours. Failures inside go to both logs and do not propagate.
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
	internal class Ksef_Wyslij : MetodaWzor
	{
		public Ksef_Wyslij(KontekstAplikacji kontekstAplikacji) : base(kontekstAplikacji)
		{
		}

		public void Wykonaj()
		{
			var metoda = Stale.Metody.Ksef_Wyslij;
			try
			{
				var wersja = Zadania.Wspolne.UzytkiWspolne.WersjaAssembly(System.Reflection.Assembly.GetExecutingAssembly());
				_LogPlik.WystartujLog(GetType().Name, wersja);

				try
				{
					_LogBaza.Loguj(metoda, "Uruchomione");

					var Logger = WspolneKsef2.ZwrocLogger(Loguj_MetodaDoPrzekazania);
					var Proxy = Zadania.Wspolne.UzytkiWspolne.ZwrocProxy(_kontekstAplikacji.Konfig);

					// Value on the nullable company id throws if it is empty; the inner catch then
					// logs it to both logs.
					var wspolneKsef2 = new WspolneKsef2(WspolneKsef2.TrybKsef.Wysylanie, _kontekstAplikacji.Konfig.IdFirmy.Value, null, null, null, "", Proxy, Logger, UtworzConnection);

					// 5·60·60·1000 = 18 000 000 ms; the source cancels its token by itself once
					// that time passes.
					using var cts = new CancellationTokenSource(5 * 60 * 60 * 1000); //max 5 godzin

					var wysylanie = new WysylanieKsef2(wspolneKsef2);
					try
					{
						// Task.Run avoids deadlocking on a captured context while Wait blocks until
						// the task ends; the token cancels it after 5 h.
						Task.Run(async () => await wysylanie.WyslijKsef2AutomatycznieAsync(cts.Token).ConfigureAwait(false)).Wait();
					}
					catch (AggregateException aex) { aex.Handle(ex => { _LogPlik.LogujBlad(ex, ""); _LogBaza.LogujBlad(metoda, ex); return true; }); }
					catch (Exception ex) { _LogPlik.LogujBlad(ex, ""); _LogBaza.LogujBlad(metoda, ex); }


					// Logged also after a failed or cancelled send, because the catches above do
					// not rethrow.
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
				// Always paired with the start entry once the inner try is entered; errors before
				// it still escape to the caller.
				_LogBaza.Loguj(metoda, "Zakończone");
			}
		}
	}
}
