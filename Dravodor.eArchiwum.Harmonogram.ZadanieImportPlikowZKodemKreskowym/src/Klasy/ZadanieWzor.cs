/*
 * Provides the common entry point for a scheduled task. WykonajAsync fills the shared application
 * context, then awaits the subclass's WykonajInternal. The context gets the logging callback,
 * configuration built from connection parameters, task parameters and a config file, a file log,
 * the user id and list settings read from the database, and a database log. Subclasses read
 * everything from _kontekstAplikacji, so all of it must be in place before WykonajInternal runs.
 * Exceptions are caught and written to the callback and the file log, and the file log is closed
 * on every exit.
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

namespace Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy
{
    public abstract class ZadanieWzor : IHarmonogramZadanie
    {
        protected KontekstAplikacji _kontekstAplikacji = new KontekstAplikacji();

        public async Task WykonajAsync(IDictionary<string, string> parametryPolaczenia, IDictionary<string, string> parametryZadania, Action<string> loguj)
        {
            try
            {
                _kontekstAplikacji.LogujZadanie = loguj;

                Loguj("ROZPOCZĘTO " + GetType().Name);

                var uzytkiKonfig = new UzytkiKonfig();
                _kontekstAplikacji.Konfig = new Konfig();
                _kontekstAplikacji.Konfig.SciezkaAssembly = UzytkiWspolne.SciezkaAssembly(Assembly.GetExecutingAssembly());
                _kontekstAplikacji.Konfig.ParametryZadania = parametryZadania;

                uzytkiKonfig.WczytajParametryPolaczeniaDoKonfigu(_kontekstAplikacji.Konfig, parametryPolaczenia);
                uzytkiKonfig.WczytajParametryZadaniaDoKonfigu(_kontekstAplikacji.Konfig, parametryZadania);
                // SprawdzKonfig runs only after all three sources have been loaded into the same
                // Konfig object.
                uzytkiKonfig.WczytajKonfigZPlikuKonfig(_kontekstAplikacji.Konfig, Assembly.GetExecutingAssembly());
                uzytkiKonfig.SprawdzKonfig(_kontekstAplikacji.Konfig);

                // For a type named ZadanieImportPlikowZKodemKreskowym, the file log name becomes
                // ImportPlikowZKodemKreskowym. Other names are kept whole.
                _kontekstAplikacji.LogPlik = new LogPlik(WytnijSlowoZadanie(GetType().Name) ?? "", _kontekstAplikacji);
                var dalProcesUruchamiania = new DAL.ProcesUruchamiania(_kontekstAplikacji);

                _kontekstAplikacji.Konfig.IdUzytkownika = dalProcesUruchamiania.ZwrocIdUzytkownika(new DAL(_kontekstAplikacji).UtworzConn(), _kontekstAplikacji.Konfig.LoginZadania);
                _kontekstAplikacji.Konfig.SeparatorList = dalProcesUruchamiania.Konfig(StaleWspolne.Konfig.SeparatorList);
                _kontekstAplikacji.Konfig.NieokreslonyFormatPliku = dalProcesUruchamiania.Konfig(StaleWspolne.Konfig.NieokreslonyFormatPliku);
                _kontekstAplikacji.LogBaza = new LogBaza(_kontekstAplikacji);

                await WykonajInternal();
            }
            catch (Exception ex)
            {
                try
                {
                    Loguj(ex.ToString());
                }
                finally
                {
                    // LogPlik is still null if the failure happened before it was created, so the
                    // null-conditional calls skip file logging in that case.
                    _kontekstAplikacji?.LogPlik?.LogujBlad(ex);
                }
            }
            finally
            {
                _kontekstAplikacji?.LogPlik?.ZakonczLog();
            }

            // This line also runs after the catch, so a failed run still reports completion to the
            // callback.
            Loguj("ZAKOŃCZONO " + GetType().Name);
        }

        protected abstract Task WykonajInternal();

        private string WytnijSlowoZadanie(string tekst)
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
            _kontekstAplikacji.LogujZadanie(s);
        }
    }
}
