using Dravodor.eArchiwum.Ksef2;
using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;
using System;
using System.Threading.Tasks;
using Stale = Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Klasy.Stale;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Model.Metody
{
	/// <summary>
	/// Downloads invoice packages for the configured company, logging to the file and to the
	/// database.
	/// </summary>
	internal class Ksef_Pobierz : MetodaWzor
	{
		public Ksef_Pobierz(KontekstAplikacji kontekstAplikacji) : base(kontekstAplikacji)
		{
		}

		public void Wykonaj()
		{
			var metoda = Stale.Metody.Ksef_Pobierz;
			try
			{
				var wersja = Zadania.Wspolne.UzytkiWspolne.WersjaAssembly(System.Reflection.Assembly.GetExecutingAssembly());
				// The file log has to be started before anything writes to it, including the error
				// handlers below.
				_LogPlik.WystartujLog(GetType().Name, wersja);

				try
				{
					_LogBaza.Loguj(metoda, "Uruchomione");

					// Library log messages are routed into the job's file log, prefixed with the
					// thread id.
					var Logger = WspolneKsef2.ZwrocLogger(Loguj_MetodaDoPrzekazania);
					var Proxy = Zadania.Wspolne.UzytkiWspolne.ZwrocProxy(_kontekstAplikacji.Konfig);

					// Needs IdFirmy to be set. Value throws on a null id, and the inner catch logs
					// that.
					var wspolneKsef2 = new WspolneKsef2(WspolneKsef2.TrybKsef.Pobieranie, _kontekstAplikacji.Konfig.IdFirmy.Value, null, null, null, "", Proxy, Logger, UtworzConnection);
					var pobieranie = new PobieranieKsef2(wspolneKsef2);

					// Task.Run keeps the async download off the caller's context, so the blocking
					// Wait below cannot deadlock on it.
					// After 4 h (4·60·60·1000 = 14 400 000 ms) the token cancels the download, so Wait
					// returns only when the task has ended. Failures, the cancellation too, arrive
					// wrapped in AggregateException and are logged one by one.
					using var cts = new System.Threading.CancellationTokenSource(4 * 60 * 60 * 1000); //max 4 godziny
					var task = Task.Run(async () => await pobieranie.PobierzPaczkeKsef2AutomatycznieAsync(cts.Token).ConfigureAwait(false));
					try { task.Wait(); }
					catch (AggregateException aex) { aex.Handle(ex => { _LogPlik.LogujBlad(ex, ""); _LogBaza.LogujBlad(metoda, ex); return true; }); }
					catch (Exception ex) { _LogPlik.LogujBlad(ex, ""); _LogBaza.LogujBlad(metoda, ex); }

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
				// The database always gets an end entry, even when logging setup failed.
				_LogBaza.Loguj(metoda, "Zakończone");
			}
		}
	}
}
