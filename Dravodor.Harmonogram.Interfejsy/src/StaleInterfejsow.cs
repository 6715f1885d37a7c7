namespace Dravodor.Harmonogram.Interfejsy
{
    /// <summary>
    /// Klasa zawierająca stałe używane w interfejsach
    /// </summary>
    public class StaleInterfejsow
    {
        /// <summary>
        /// Parametry połączenia (jako klasa by była możliwość ich rozszerzania)
        /// </summary>
        public static class ParametryPolaczenia
        {
            /// <summary>
            /// Each value is a dictionary key in the connection parameters passed to WykonajAsync,
            /// so changing a string breaks lookups by callers and tasks that use the old key.
            /// </summary>
            public static readonly string Serwer = "Serwer";
            public static readonly string Baza   = "Baza";

            // parametry autoryzacji

            public static readonly string Uzytkownik = "Uzytkownik";
            public static readonly string Haslo      = "Haslo";

            /// <summary>
            /// Read from the same dictionary as the values, so any flag value must be parsed from a
            /// string by the task.
            /// </summary>
            public static readonly string IntegratedSecurity = "IntegratedSecurity";

            public static readonly string TrustServerCertificate = "TrustServerCertificate";
        }

        /// <summary>
        /// Parametry zadania
        /// </summary>
        public static class ParametryZadania
        {
            /// <summary>
            /// Key in the task parameters dictionary, kept apart from the connection parameters
            /// passed alongside it.
            /// </summary>
            public static readonly string IdFirmy = "IdFirmy";
        }
    }
}
