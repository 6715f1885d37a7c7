/*
 * Holds one task run's settings; DAL.UtworzConn builds its SQL connection from the server,
 * database and login values here.
 */
using System.Collections.Generic;

namespace Dravodor.eArchiwum.Zadania.Wspolne.Klasy
{
    /// <summary>
    /// Konfiguracja zadania: parametry połączenia i zadania od harmonogramu, plik konfiguracji
    /// obok assembly zadania i ustawienia z bazy.
    /// </summary>
    public class Konfig
    {
        public string SciezkaAssembly { get; set; }
        public IDictionary<string, string> ParametryZadania { get; set; }

        public string Serwer { get; set; }
        public string Baza { get; set; }
        public string Uzytkownik { get; set; }
        public string Haslo { get; set; }
        /// <summary>
        /// Uzytkownik and Haslo are read by UtworzConn only when IntegratedSecurity is false.
        /// </summary>
        public bool IntegratedSecurity { get; set; }
        public bool TrustServerCertificate { get; set; }

        /// <summary>
        /// A null id is left out of the session application name; IdFirmy 5 alone gives
        /// Zadania;IdFirmy=5.
        /// </summary>
        public int? IdFirmy { get; set; }
        public int? IdUzytkownika { get; set; }

        public string LoginZadania { get; set; }
        public bool CzyPelnyLog { get; set; }
        public string ProxyAdres { get; set; }

        public string SeparatorList { get; set; }
        public string NieokreslonyFormatPliku { get; set; }
    }
}
