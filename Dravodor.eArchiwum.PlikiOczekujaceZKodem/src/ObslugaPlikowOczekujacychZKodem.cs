/*
 * Reads a barcode from image bytes with ZXing and stores the file name, the code and the
 * ZLIB-compressed bytes through a stored procedure; a file without a readable code is not stored.
 */
using Dravodor.eArchiwum.Zadania;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using ZXing;

namespace Dravodor.eArchiwum.PlikiOczekujaceZKodem
{
    /// <summary>
    /// Zapisuje plik (obraz z kodem kreskowym) w bazie jako plik oczekujący, razem z odczytanym kodem.
    /// </summary>
    public class ObslugaPlikowOczekujacychZKodem
    {
        /// <summary>
        /// Passed both to compression and as its own parameter, so the stored data records how it
        /// was compressed.
        /// </summary>
        private const string TypKompresji = "ZLIB";

        private readonly Func<SqlConnection> _utworzConnection;

        public ObslugaPlikowOczekujacychZKodem(Func<SqlConnection> utworzConnection)
        {
            _utworzConnection = utworzConnection;
        }

        /// <summary>
        /// Plik bez czytelnego kodu rzuca wyjątek, plik zapisany w bazie ustawia obsluzony.
        /// </summary>
        public void ObsluzPlik(string nazwaPliku, byte[] bajty, out bool obsluzony, out bool czyPrzerwacPetleZWykonywaniem)
        {
            // Both outputs start false; an exception leaves obsluzony false, and
            // czyPrzerwacPetleZWykonywaniem stays false on every path.
            obsluzony = false;
            czyPrzerwacPetleZWykonywaniem = false;

            var kod = OdczytajKod(bajty);
            if (kod == null)
                throw new Exception($"Nie odczytano kodu kreskowego z pliku {nazwaPliku}.");

            using (var conn = _utworzConnection())
            using (var cmd = new SqlCommand("PLIKI_OCZEKUJACE_Z_KODEM_DODAJ", conn) { CommandType = CommandType.StoredProcedure })
            {
                // Opened only when closed, since the factory may hand back an open connection.
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                cmd.Parameters.AddWithValue("@P_NAZWA_PLIKU", nazwaPliku);
                cmd.Parameters.AddWithValue("@P_KOD", kod);
                cmd.Parameters.AddWithValue("@P_DANE", bajty.Kompresuj(TypKompresji));
                cmd.Parameters.AddWithValue("@P_TYP_KOMPR", TypKompresji);
                cmd.ExecuteNonQuery();
            }

            obsluzony = true;
        }

        private string OdczytajKod(byte[] bajty)
        {
            // The stream stays open while the Bitmap is decoded, as GDI+ needs it for the bitmap's
            // life.
            using (var ms = new MemoryStream(bajty))
            using (var obraz = new Bitmap(ms))
            {
                // Decode gives null when no code is found, and ?. turns that into a null code.
                return new BarcodeReader().Decode(obraz)?.Text;
            }
        }
    }
}
