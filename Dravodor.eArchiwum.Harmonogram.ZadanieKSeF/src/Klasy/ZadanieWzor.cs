/*
 * Base for scheduler tasks. WykonajAsync builds the shared KontekstAplikacji and then hands
 * control to the subclass's WykonajInternal. It fills Konfig from the connection parameters, the
 * task parameters and the assembly's config file, then validates it. It opens a file log, reads
 * the user id and two settings from the database, and creates the database log. Exceptions go to
 * the callback and the file log and are not rethrown.
 */
using Dravodor.eArchiwum.Zadania;
using Dravodor.eArchiwum.Zadania.Wspolne;
using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;
using Dravodor.eArchiwum.Zadania.Wspolne.Uzytki;
using Dravodor.Harmonogram.Interfejsy;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Klasy
{
	public abstract class ZadanieWzor : IHarmonogramZadanie
	{
		protected KontekstAplikacji _kontekstAplikacji = new KontekstAplikacji();

		public async Task WykonajAsync(IDictionary<string, string> parametryPolaczenia, IDictionary<string, string> parametryZadania, Action<string> loguj)
		{
			try
			{
				// Set first, so Loguj also works from the catch when any later step fails.
				_kontekstAplikacji.LogujZadanie = loguj;
				Loguj($"ROZPOCZĘTO {GetType().Name}");

				var uzytkiKonfig = new UzytkiKonfig();

				_kontekstAplikacji.Konfig = new Konfig();
				_kontekstAplikacji.Konfig.SciezkaAssembly = UzytkiWspolne.SciezkaAssembly(Assembly.GetExecutingAssembly());

				uzytkiKonfig.WczytajParametryPolaczeniaDoKonfigu(_kontekstAplikacji.Konfig, parametryPolaczenia);
				uzytkiKonfig.WczytajParametryZadaniaDoKonfigu(_kontekstAplikacji.Konfig, parametryZadania);
				uzytkiKonfig.WczytajKonfigZPlikuKonfig(_kontekstAplikacji.Konfig, Assembly.GetExecutingAssembly());
				uzytkiKonfig.SprawdzKonfig(_kontekstAplikacji.Konfig);

				// Created only after the config is read; if an earlier step throws, LogPlik stays
				// null and the ?. guards below skip it.
				_kontekstAplikacji.LogPlik = new LogPlik(WytnijSlowoZadanie(GetType().Name), _kontekstAplikacji);

				var dalProcesUruchamiania = new DAL.ProcesUruchamiania(_kontekstAplikacji);
				// The user id is looked up by LoginZadania, so the config must already be loaded
				// at this point.
				_kontekstAplikacji.Konfig.IdUzytkownika = dalProcesUruchamiania.ZwrocIdUzytkownika(new DAL(_kontekstAplikacji).UtworzConn(), _kontekstAplikacji.Konfig.LoginZadania);
				_kontekstAplikacji.Konfig.SeparatorList = dalProcesUruchamiania.Konfig(StaleWspolne.Konfig.SeparatorList);
				_kontekstAplikacji.Konfig.NieokreslonyFormatPliku = dalProcesUruchamiania.Konfig(StaleWspolne.Konfig.NieokreslonyFormatPliku);
				_kontekstAplikacji.LogBaza = new LogBaza(_kontekstAplikacji);

				await WykonajInternal().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				try { Loguj(ex.ToString()); }
				finally { _kontekstAplikacji?.LogPlik?.LogujBlad(ex, ""); }
			}
			finally
			{
				_kontekstAplikacji?.LogPlik?.ZakonczLog();
			}

			// Reached after swallowed failures too, because the catch does not rethrow.
			Loguj($"ZAKOŃCZONO {GetType().Name}");
		}

		protected abstract Task WykonajInternal();

		/// <summary>
		/// Strips a leading "Zadanie": ZadanieKSeFWyslij gives KSeFWyslij; null, whitespace or
		/// other names come back unchanged.
		/// </summary>
		string WytnijSlowoZadanie(string tekst)
		{
			var slowoZadanie = "Zadanie";

			if (tekst.ExtIsNullOrWhitespace())
				return tekst;

			if (tekst.StartsWith(slowoZadanie))
				return tekst.Substring(slowoZadanie.Length);

			return tekst;
		}

		protected void Loguj(string s)
		{
			_kontekstAplikacji.LogujZadanie.Invoke(s);
		}
	}
}
