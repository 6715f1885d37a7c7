/*
 * Imports files from a folder named in this task's own config file. It lists the folder's
 * top-level files, leaves out names ending in .BLAD and sorts the rest by full path. Each file's
 * name and bytes go to ObslugaPlikowOczekujacychZKodem. Handled files are deleted. A file whose
 * reading or handling throws is renamed with a .BLAD suffix, so later runs skip it. Setup failures
 * are written to both logs and not rethrown, and the database log gets an end entry on every exit.
 */
using Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy;
using Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Uzytki;
using Dravodor.eArchiwum.PlikiOczekujaceZKodem;
using Dravodor.eArchiwum.Zadania;
using Dravodor.eArchiwum.Zadania.Wspolne;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using static Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy.Stale;
using eArchZadaniaWspolne = Dravodor.eArchiwum.Zadania.Wspolne;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Model.Metody
{
    internal class ImportPlikowZKodemKreskowym : MetodaWzor
    {
        public ImportPlikowZKodemKreskowym(eArchZadaniaWspolne.Klasy.KontekstAplikacji kontekstAplikacji) : base(kontekstAplikacji)
        {
        }

        public void Wykonaj()
        {
            var METODA = Stale.Metody.ImportPlikowZKodemKreskowym;

            try
            {
                var wersja = UzytkiWspolne.WersjaAssembly(Assembly.GetExecutingAssembly());

                // WystartujLog is outside the inner try. If it throws, the exception leaves
                // Wykonaj, and only the end entry from finally is written.
                _LogPlik.WystartujLog(wersja);

                try
                {
                    _LogBaza.Loguj(METODA, "Uruchomione");

                    var obslugaPlikow = new ObslugaPlikowOczekujacychZKodem(UtworzConnection);

                    var konfig = new KonfigWlasny();
                    var uzytkiKonfig = new UzytkiKonfigWlasny();
                    uzytkiKonfig.WczytajKonfigZPlikuKonfig(konfig);
                    uzytkiKonfig.SprawdzKonfig(konfig);
                    // Existence is checked here because SprawdzKonfig only rejects an empty or
                    // blank path.
                    if (!Directory.Exists(konfig.PlikiDoImportu_Sciezka))
                        throw new Exception($"Nie znaleziono folderu z plikami do importu: {konfig.PlikiDoImportu_Sciezka}");

                    var ROZSZERZENIE_BLAD = ".BLAD";
                    // Only the folder's own files are listed. The suffix match is case-sensitive,
                    // so a name ending in .blad is still imported.
                    var pliki = Directory.EnumerateFiles(konfig.PlikiDoImportu_Sciezka, "*.*", SearchOption.TopDirectoryOnly)
                        .Where(x => !x.EndsWith(ROZSZERZENIE_BLAD))
                        .OrderBy(x => x);

                    foreach (var pelnaSciezkaPliku in pliki)
                    {
                        var nazwaPliku = Path.GetFileName(pelnaSciezkaPliku);

                        var log = $"Plik: {nazwaPliku}";

                        try
                        {
                            var bajty = File.ReadAllBytes(pelnaSciezkaPliku);
                            // A file the handler did not take stays in the folder for the next run;
                            // czyPrzerwacPetleZWykonywaniem ends the loop after this file.
                            obslugaPlikow.ObsluzPlik(nazwaPliku, bajty, out var obsluzony, out var czyPrzerwacPetleZWykonywaniem);

                            // If the delete below fails, the file stays under its name and is
                            // offered again on the next run.
                            if (obsluzony)
                            {
                                _LogPlik.Loguj($"OK {log}");

                                try
                                {
                                    File.Delete(pelnaSciezkaPliku);
                                }
                                catch (Exception ex)
                                {
                                    _LogPlik.Loguj($"Błąd podczas usuwania pliku {pelnaSciezkaPliku}: {ex}");
                                }
                            }

                            if (czyPrzerwacPetleZWykonywaniem)
                                break;
                        }
                        catch (Exception ex)
                        {
                            // Any exception from reading or handling lands here. The file is
                            // renamed so the next run's filter skips it, and the loop goes on with
                            // the next file.
                            _LogPlik.Loguj($"Błąd {log} - {ex.ExtZwrocWyjatki(" ==> ")}");

                            try
                            {
                                // For in\a.pdf the target is in\a.pdf.BLAD, or in\a.pdf_1.BLAD if
                                // that name is taken.
                                File.Move(pelnaSciezkaPliku, ZwrocUnikalnaNazwePliku(pelnaSciezkaPliku + ROZSZERZENIE_BLAD));
                            }
                            catch (Exception ex2)
                            {
                                // If the rename fails, the file keeps its name and will be read
                                // again on the next run.
                                _LogPlik.Loguj($"Błąd podczas zmiany nazwy pliku na {pelnaSciezkaPliku + ROZSZERZENIE_BLAD}: {ex2}");
                            }
                        }
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // Reached when setup fails, for example when the folder is missing. In that
                    // case no file is processed, and the error goes to both logs without being
                    // rethrown.
                    _LogPlik.LogujBlad(ex);
                    _LogBaza.LogujBlad(METODA, ex);
                    return;
                }
            }
            finally
            {
                // Runs on every exit, including the setup failure path above.
                _LogBaza.Loguj(METODA, "Zakończone");
            }
        }

        private string ZwrocUnikalnaNazwePliku(string nazwaPliku)
        {
            // The extension is split off, so the counter goes before it. For in\a.pdf.BLAD this
            // gives in\a.pdf plus .BLAD.
            var nazwaBezRozszerzenia = Path.GetDirectoryName(nazwaPliku) + "\\" + Path.GetFileNameWithoutExtension(nazwaPliku);
            var rozszerzenie = Path.GetExtension(nazwaPliku) ?? "";
            var i = 0;
            // Returns the input unchanged when nothing exists there. Otherwise it tries _1, _2 and
            // so on until a free name is found.
            while (File.Exists(nazwaPliku))
            {
                ++i;
                nazwaPliku = $"{nazwaBezRozszerzenia}_{i}{rozszerzenie}";
            }
            return nazwaPliku;
        }

        /// <summary>
        /// Passed to ObslugaPlikowOczekujacychZKodem as a delegate. Unlike the base overload, which
        /// takes the company id as an argument, it uses the company id from configuration.
        /// </summary>
        private SqlConnection UtworzConnection()
        {
            return _dal.UtworzConn(_Konfig.IdUzytkownika, _Konfig.IdFirmy);
        }

        private void ZapiszBladDoBazy(string komunikat)
        {
            _LogBaza.LogujBlad(Stale.Metody.ImportPlikowZKodemKreskowym, komunikat, "");
        }
    }
}
