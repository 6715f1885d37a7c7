/*
 * Holds one monitoring row as read from the database: the task's name and description, the
 * trigger's ID, company, active flag, configuration and parameters, and its last run date, status
 * code with description and message.
 */
using System;

namespace Dravodor.Harmonogram.DAL.Dane
{
    /// <summary>
    /// Wiersz zwracany przez HarmonogramDAL: jedna właściwość na kolumnę, typ zgodny z typem SQL kolumny.
    /// </summary>
    public class MONITORING_LISTA
    {
        public string HSZ_NAZWA_ZADANIA { get; set; }
        public string HSZ_OPIS_ZADANIA { get; set; }
        public bool HWZ_CZY_AKTYWNY { get; set; }
        public int HWZ_ID_FIRMY { get; set; }
        public DateTime HWZ_TIMESTAMP { get; set; }
        /// <summary>
        /// Nullable, unlike HWZ_TIMESTAMP, so a row can carry no last run date.
        /// </summary>
        public DateTime? HWZ_DATA_OSTATNIEGO_URUCHOMIENIA { get; set; }
        public string HWZ_STATUS { get; set; }
        public string STATUS_OPIS { get; set; }
        public string HWZ_KOMUNIKAT { get; set; }
        public string HWZ_PARAMETRY { get; set; }
        public string HWZ_KONFIGURACJA { get; set; }
        public string HWZ_OPIS_WYZWALACZA { get; set; }
        public int HSZ_ID_HARM_S_ZADAN { get; set; }
        public int HWZ_ID_HARM_WYZWALACZE_ZADAN { get; set; }
    }
}
