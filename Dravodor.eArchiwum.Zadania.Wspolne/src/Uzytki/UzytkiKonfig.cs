using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using Dravodor.Harmonogram.Interfejsy;
using Dravodor.Harmonogram.Wspolne.Klasy;
using System;
using System.Collections.Generic;
using System.Reflection;
using ParametryPolaczenia = Dravodor.Harmonogram.Interfejsy.StaleInterfejsow.ParametryPolaczenia;

namespace Dravodor.eArchiwum.Zadania.Wspolne.Uzytki
{
    public class UzytkiKonfig
    {
        public void WczytajParametryPolaczeniaDoKonfigu(Konfig konfig, IDictionary<string, string> parametry)
        {
            konfig.Serwer = Wartosc(parametry, ParametryPolaczenia.Serwer);
            konfig.Baza = Wartosc(parametry, ParametryPolaczenia.Baza);
            konfig.Uzytkownik = Wartosc(parametry, ParametryPolaczenia.Uzytkownik);
            konfig.Haslo = Wartosc(parametry, ParametryPolaczenia.Haslo);
            // A missing key gives null before the bool conversion. Harmonogram.Wykonaj always
            // supplies both keys.
            konfig.IntegratedSecurity = Wartosc(parametry, ParametryPolaczenia.IntegratedSecurity).ExtIsBoolTrue();
            konfig.TrustServerCertificate = Wartosc(parametry, ParametryPolaczenia.TrustServerCertificate).ExtIsBoolTrue();
        }

        public void WczytajParametryZadaniaDoKonfigu(Konfig konfig, IDictionary<string, string> parametry)
        {
            var idFirmy = Wartosc(parametry, StaleInterfejsow.ParametryZadania.IdFirmy);
            // A missing or blank value leaves IdFirmy null. A non-numeric value throws
            // FormatException.
            konfig.IdFirmy = idFirmy.ExtIsNullOrWhitespace() ? (int?)null : int.Parse(idFirmy);
        }

        /// <summary>
        /// Wczytuje wspólną część pliku konfiguracji leżącego obok assembly zadania.
        /// </summary>
        public void WczytajKonfigZPlikuKonfig(Konfig konfig, Assembly assembly)
        {
            var plik = UzytkiWspolne.WczytajKonfig<PlikKonfig>(assembly);
            // Without a file, the earlier values are kept, and SprawdzKonfig then fails unless
            // LoginZadania was set elsewhere.
            if (plik == null)
                return;

            konfig.LoginZadania = plik.LoginZadania;
            konfig.CzyPelnyLog = plik.CzyPelnyLog;
            konfig.ProxyAdres = plik.ProxyAdres;
        }

        public void SprawdzKonfig(Konfig konfig)
        {
            // Checks run in this order, and the first missing value stops with its own message.
            if (konfig.Serwer.ExtIsNullOrWhitespace())
                throw new Exception("Nie podano serwera bazy danych");

            if (konfig.Baza.ExtIsNullOrWhitespace())
                throw new Exception("Nie podano bazy danych");

            if (konfig.LoginZadania.ExtIsNullOrWhitespace())
                throw new Exception("Nie podano loginu zadania (LoginZadania) w pliku konfiguracji zadania");
        }

        private static string Wartosc(IDictionary<string, string> parametry, string klucz)
        {
            // A null dictionary or a missing key gives null rather than throwing
            // KeyNotFoundException.
            return parametry != null && parametry.TryGetValue(klucz, out var wartosc) ? wartosc : null;
        }
    }
}
