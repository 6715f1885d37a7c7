/*
 * Runs ZadanieImportPlikowZKodemKreskowym directly for company 601 and checks its effects in the
 * database and in the import folder. Barcode images are made with ZXing, written as PNG files, and
 * read back after import from PLIKI_OCZEKUJACE_Z_KODEM. The task takes its folder from an XML file
 * next to its DLL, so Uruchom rewrites that file for the run and restores it afterwards. Both
 * tests rewrite the same file, and they depend on xUnit running the tests of one class one after
 * another.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym;
using Dravodor.eArchiwum.Zadania.Wspolne;
using Xunit;
using ZXing;
using ZXing.Common;
using PP = Dravodor.Harmonogram.Interfejsy.StaleInterfejsow.ParametryPolaczenia;

namespace Dravodor.Testy
{
  /// <summary>
  /// Zadanie ZadanieImportPlikowZKodemKreskowym na zaślepce SQL Server. Firma 601.
  /// </summary>
  public class ImportPlikowZKodemTests
  {
    /// <summary>
    /// Opens a new connection for each call, with pooling off, and fills a DataTable. Deletes go
    /// through it too and return an empty table.
    /// </summary>
    private static DataTable Sql(string sql)
    {
      using (var da = new SqlDataAdapter(sql, $"Data Source={Srodowisko.Serwer};Initial Catalog={Srodowisko.Baza};User ID={Srodowisko.Uzytkownik};Password={Srodowisko.Haslo};Pooling=false"))
      {
        var t = new DataTable();
        da.Fill(t);
        return t;
      }
    }

    /// <summary>
    /// Obraz PNG z kodem (albo pusty, gdy format null).
    /// </summary>
    private static byte[] Obraz(BarcodeFormat? format, string kod)
    {
      using (var ms = new MemoryStream())
      {
        // A null format gives a blank 200×100 image with no barcode, which the import must reject.
        using (var b = format == null ? new Bitmap(200, 100) : new BarcodeWriter { Format = format.Value, Options = new EncodingOptions { Width = 300, Height = 150 } }.Write(kod))
          b.Save(ms, ImageFormat.Png);
        return ms.ToArray();
      }
    }

    /// <summary>
    /// Uruchamia zadanie jak harmonogram, z folderem importu wpisanym do pliku konfiguracji obok DLL zadania.
    /// </summary>
    private static async Task<List<string>> Uruchom(string folder)
    {
      var plikKonfig = Path.Combine(UzytkiWspolne.SciezkaAssembly(typeof(ZadanieImportPlikowZKodemKreskowym).Assembly), "ZadanieImportPlikowZKodemKreskowym.xml");
      var oryginal = File.ReadAllText(plikKonfig);
      // Only the default path "C:\eArchiwum\Import" is replaced. If the file holds another path,
      // the task reads that folder instead.
      File.WriteAllText(plikKonfig, oryginal.Replace("C:\\eArchiwum\\Import", folder));
      try
      {
        var log = new List<string>();
        var polaczenie = new Dictionary<string, string> { [PP.Serwer] = Srodowisko.Serwer, [PP.Baza] = Srodowisko.Baza, [PP.Uzytkownik] = Srodowisko.Uzytkownik, [PP.Haslo] = Srodowisko.Haslo };
        await new ZadanieImportPlikowZKodemKreskowym().WykonajAsync(polaczenie, new Dictionary<string, string> { ["IdFirmy"] = "601" }, log.Add);
        return log;
      }
      finally
      {
        // Restored even when the task throws, so the next run starts from the original file.
        File.WriteAllText(plikKonfig, oryginal);
      }
    }

    [Fact]
    public async Task Import_ZapisujeKody_PlikBezKoduNaBLAD()
    {
      // The folder and the table are emptied first, so everything checked below comes from this
      // run.
      var folder = Path.Combine(Path.GetTempPath(), "import_kod_601");
      if (Directory.Exists(folder))
        Directory.Delete(folder, true);
      Directory.CreateDirectory(folder);
      Sql("delete from PLIKI_OCZEKUJACE_Z_KODEM");
      var a = Obraz(BarcodeFormat.CODE_128, "KOD-601-A");
      var b = Obraz(BarcodeFormat.QR_CODE, "KOD-601-B");
      File.WriteAllBytes(Path.Combine(folder, "a.png"), a);
      File.WriteAllBytes(Path.Combine(folder, "b.png"), b);
      File.WriteAllBytes(Path.Combine(folder, "c.png"), Obraz(null, null));

      await Uruchom(folder);
      var wiersze = Sql("select NAZWA_PLIKU, KOD, DANE, TYP_KOMPR from PLIKI_OCZEKUJACE_Z_KODEM order by NAZWA_PLIKU").Rows.Cast<DataRow>().ToList();
      // Compares name, code and compression per row. c.png has no code, so it has no row.
      Assert.Equal(new[] { "a.png|KOD-601-A|ZLIB", "b.png|KOD-601-B|ZLIB" }, wiersze.Select(w => $"{w[0]}|{w[1]}|{w[3]}"));
      // Dane zapisane jako ZLIB: 2 bajty nagłówka, potem deflate.
      var dane = (byte[])wiersze[0][2];
      using (var wynik = new MemoryStream())
      {
        // The stored data is a ZLIB stream, so the two header bytes are skipped before
        // DeflateStream inflates the rest. The result must equal the original PNG bytes.
        new DeflateStream(new MemoryStream(dane, 2, dane.Length - 2), CompressionMode.Decompress).CopyTo(wynik);
        Assert.Equal(a, wynik.ToArray());
      }
      // Imported files leave the folder; the file without a code stays, renamed with ".BLAD".
      Assert.Equal(new[] { "c.png.BLAD" }, Directory.GetFiles(folder).Select(Path.GetFileName));

      File.WriteAllBytes(Path.Combine(folder, "c.png"), Obraz(null, null));
      await Uruchom(folder);
      // c.png.BLAD already exists, so the second failure gets "_1" before the extension.
      Assert.Equal(new[] { "c.png.BLAD", "c.png_1.BLAD" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x));
    }

    [Fact]
    public async Task Import_BrakFolderu_BladWLoguIWpisKonca()
    {
      Sql("delete from ZADANIA_LOG where ZLO_ID_FIRMY = 601");

      var log = await Uruchom(Path.Combine(Path.GetTempPath(), "import_kod_601_brak"));

      // Rows are ordered by their id, so they come in the order the task wrote them. Each row
      // becomes its type letter, a space and the message.
      var wpisy = Sql("select ZLO_TYP, ZLO_KOMUNIKAT from ZADANIA_LOG where ZLO_ID_FIRMY = 601 order by ZLO_ID_ZADANIA_LOG").Rows.Cast<DataRow>().Select(w => $"{w[0]} {w[1]}").ToList();
      Assert.Equal(3, wpisy.Count);
      Assert.Equal("I Uruchomione", wpisy[0]);
      Assert.StartsWith("B Nie znaleziono folderu z plikami do importu", wpisy[1]);
      Assert.Equal("I Zakończone", wpisy[2]);
      // Even after the error the task writes its end entry and its last log callback.
      Assert.Equal("ZAKOŃCZONO ZadanieImportPlikowZKodemKreskowym", log.Last());
    }
  }
}
