using System;

namespace Dravodor.Harmonogram.DAL.Dane
{
    /// <summary>
    /// Wiersz zwracany przez HarmonogramDAL: jedna właściwość na kolumnę, typ zgodny z typem SQL kolumny.
    /// </summary>
    public class HARM_WYZWALACZE_DLA_ZADANIA_LISTA
    {
        public int HWZ_ID_HARM_WYZWALACZE_ZADAN { get; set; }
        public int HWZ_ID_HARM_S_ZADAN { get; set; }
        public int HWZ_ID_FIRMY { get; set; }
        public bool HWZ_CZY_AKTYWNY { get; set; }
        public DateTime HWZ_TIMESTAMP { get; set; }
        public string HWZ_KONFIGURACJA { get; set; }
        public string HWZ_PARAMETRY { get; set; }
        public string HWZ_OPIS_WYZWALACZA { get; set; }
        public string DATA_ROZPOCZECIA { get; set; }
        public string DATA_ZAKONCZENIA { get; set; }
        public string HSZ_PARAMETRY_WYMAGANE_OPCJONALNE { get; set; }
    }
}
