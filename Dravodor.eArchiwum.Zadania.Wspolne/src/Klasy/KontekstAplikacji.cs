using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;
using Dravodor.eArchiwum.Zadania.Wspolne.Uzytki;
using System;

namespace Dravodor.eArchiwum.Zadania.Wspolne.Klasy
{
    /// <summary>
    /// To, co dzielą klasy jednego uruchomienia zadania: konfiguracja, logi i log harmonogramu.
    /// </summary>
    public class KontekstAplikacji
    {
        public Konfig Konfig { get; set; }
        public LogPlik LogPlik { get; set; }
        public LogBaza LogBaza { get; set; }
        public Action<string> LogujZadanie { get; set; }
    }
}
