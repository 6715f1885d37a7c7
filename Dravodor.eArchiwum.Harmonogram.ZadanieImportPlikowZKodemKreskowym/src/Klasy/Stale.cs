/*
 * Holds shared strings: a default compression type, a method name used in database log entries,
 * and a task parameter name.
 */
namespace Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy
{
    internal static class Stale
    {
        public static string DomyslnyTypKompresji = "ZLIB";

        public static class Metody
        {
            /// <summary>
            /// nameof makes each value equal to the field's own name.
            /// </summary>
            public static string ImportPlikowZKodemKreskowym = nameof(ImportPlikowZKodemKreskowym);
        }

        public static class NazwyParametrowZadania
        {
            public static string PlikiDoImportu_Sciezka = nameof(PlikiDoImportu_Sciezka);
        }
    }
}
