/*
 * Groups shared string values in nested static classes: the default compression type name, a
 * method name string, and the two codes under Poczta.TypyAdresatow.
 */
using System;

namespace Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Klasy
{
    static class Stale
    {
        public static String DomyslnyTypKompresji = "ZLIB";
        public static class Metody
        {
            public static String Poczta_Pobierz = "Poczta_Pobierz";
        }

        public static class Poczta
        {
            public static class TypyAdresatow
            {
                public static String Do = "DO";
                public static String Dw = "DW";
            }
        }

    }
}
