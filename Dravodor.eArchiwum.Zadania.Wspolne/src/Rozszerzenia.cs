using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dravodor.eArchiwum.Zadania
{
    /// <summary>
    /// Metody rozszerzające używane przez zadania.
    /// </summary>
    public static class Rozszerzenia
    {
        public static bool ExtIsNullOrWhitespace(this string s) => string.IsNullOrWhiteSpace(s);

        /// <summary>
        /// Komunikaty wyjątku i wszystkich wyjątków wewnętrznych połączone separatorem.
        /// </summary>
        public static string ExtZwrocWyjatki(this Exception ex, string separator = " ==> ")
        {
            var komunikaty = new List<string>();
            // Follows InnerException only. Of an AggregateException, only its first inner
            // exception is included.
            while (ex != null)
            {
                komunikaty.Add(ex.Message);
                ex = ex.InnerException;
            }
            return string.Join(separator, komunikaty);
        }

        public static string ExtUsunNiedozwoloneZnakiZNazwyPliku(this string nazwa)
        {
            var niedozwolone = Path.GetInvalidFileNameChars();
            // Characters are removed, not replaced: "a:b?.txt" becomes "ab.txt" on Windows.
            return new string(nazwa.Where(x => !niedozwolone.Contains(x)).ToArray());
        }

        /// <summary>
        /// Kompresuje dane podanym typem kompresji (ZLIB: deflate z nagłówkiem i sumą Adler-32).
        /// </summary>
        public static byte[] Kompresuj(this byte[] dane, string typKompresji)
        {
            // The comparison is case-sensitive, so "zlib" is rejected.
            if (typKompresji != "ZLIB")
                throw new NotSupportedException("Nieobsługiwany typ kompresji: " + typKompresji);

            using (var ms = new MemoryStream())
            {
                // The deflater is disposed before ToArray so it writes its final block and
                // Adler-32 trailer. ToArray still works on the MemoryStream closed with it.
                using (var zlib = new DeflaterOutputStream(ms))
                {
                    zlib.Write(dane, 0, dane.Length);
                }
                return ms.ToArray();
            }
        }
    }
}
