using Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy;
using Dravodor.eArchiwum.Zadania;
using Dravodor.eArchiwum.Zadania.Wspolne;
using System;
using System.Data.SqlClient;
using System.Reflection;
using Model = Dravodor.eArchiwum.Zadania.Wspolne.Model;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Uzytki
{
    public class UzytkiKonfigWlasny
    {
        /// <summary>
        /// na podstawie pliku konfiga wypelnia klase konfigWlasny w obiekcie o nazwie 'konfig'
        /// </summary>
        public void WczytajKonfigZPlikuKonfig(KonfigWlasny konfig)
        {
            // If the config file yields nothing, p is null and the path stays null, which
            // SprawdzKonfig then rejects.
            var p = UzytkiWspolne.WczytajKonfig<PlikKonfigWlasny>(Assembly.GetExecutingAssembly());

            konfig.PlikiDoImportu_Sciezka = p?.PlikiDoImportu_Sciezka;
        }

        /// <summary>
        /// sprawdza czy obiekt konfigWlasny jest prawidlowo uzupeleniony
        /// </summary>
        public void SprawdzKonfig(KonfigWlasny konfig)
        {
            // Blank or whitespace-only paths are treated the same as a missing one and stop the
            // run.
            if (konfig.PlikiDoImportu_Sciezka.ExtIsNullOrWhitespace())
                throw new Exception($"Brak ściezki do folderu plików do importu.");
        }
    }
}
