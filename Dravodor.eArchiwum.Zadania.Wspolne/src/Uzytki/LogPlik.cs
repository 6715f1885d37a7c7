using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using System;
using System.IO;

namespace Dravodor.eArchiwum.Zadania.Wspolne.Uzytki
{
    /// <summary>
    /// Plik logu zadania: _Logi\[nazwa]_[rrrr-mm-dd].log obok assembly zadania.
    /// </summary>
    public class LogPlik
    {
        private readonly object _blokada = new object();
        private readonly string _nazwa;
        private readonly string _sciezkaPliku;

        public LogPlik(string nazwa, KontekstAplikacji kontekstAplikacji)
        {
            _nazwa = nazwa;
            var folder = Path.Combine(kontekstAplikacji.Konfig.SciezkaAssembly, "_Logi");
            Directory.CreateDirectory(folder);
            // The date is fixed when the object is built. A long-lived instance keeps writing to
            // the file of its start day.
            _sciezkaPliku = Path.Combine(folder, $"{nazwa}_{DateTime.Today:yyyy-MM-dd}.log");
        }

        public void WystartujLog(string wersja)
        {
            WystartujLog(_nazwa, wersja);
        }

        public void WystartujLog(string nazwa, string wersja)
        {
            Loguj($"===== START {nazwa} ({wersja})");
        }

        public void Loguj(string tekst)
        {
            // The lock serialises writes within this instance only, not across other instances
            // writing the same file.
            lock (_blokada)
            {
                // The file is opened and closed for each line, so every line is on disk once the
                // call returns.
                File.AppendAllText(_sciezkaPliku, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {tekst}{Environment.NewLine}");
            }
        }

        public void LogujBlad(Exception ex, string opis = "")
        {
            Loguj($"BŁĄD {opis} {ex}");
        }

        public void ZakonczLog()
        {
            Loguj($"===== KONIEC {_nazwa}");
        }
    }
}
