using System;

namespace Dravodor.Harmonogram.DAL.Dane
{
    /// <summary>
    /// Wiersz zwracany przez HarmonogramDAL: jedna właściwość na kolumnę, typ zgodny z typem SQL kolumny.
    /// </summary>
    public class HARM_S_ZADAN_LISTA
    {
        public int HSZ_ID_HARM_S_ZADAN { get; set; }
        public string HSZ_NAZWA_ZADANIA { get; set; }
        public string HSZ_OPIS_ZADANIA { get; set; }
        public string HSZ_NAZWA_KLASY { get; set; }
        public string HSZ_PARAMETRY_WYMAGANE_OPCJONALNE { get; set; }
        public bool HSZ_CZY_AKTYWNE { get; set; }
    }
}
