namespace Dravodor.eArchiwum.Zadania.Wspolne
{
    public static class StaleWspolne
    {
        /// <summary>
        /// Nazwy ustawień w tabeli KONFIG.
        /// </summary>
        public static class Konfig
        {
            /// <summary>
            /// Values equal the field names through nameof. Renaming a field changes the KONFIG
            /// key.
            /// </summary>
            public static string SeparatorList = nameof(SeparatorList);
            public static string NieokreslonyFormatPliku = nameof(NieokreslonyFormatPliku);
        }
    }
}
