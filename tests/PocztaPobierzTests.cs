/*
 * Exercises the mail download task end to end against a local POP3 server and SQL Server. Each
 * test registers mailboxes with Skrzynki_Ustaw, drops raw messages into them with Doreczenie, and
 * runs the task for one company id through Uruchom or UruchomZLogiem. It then checks the stored
 * rows, the number of messages left in the Maildir, and the task's database and file logs. The
 * random tag in _znacznik keeps logins, subjects and Message-IDs unique per test. Skrzynki_Ustaw
 * deactivates every other mailbox, so a run only fetches the current test's boxes. One test calls
 * the mail library directly and one drives the task through the scheduler.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz;
using Dravodor.Harmonogram.Interfejsy;
using Dravodor.ObslugaEmail;
using Dravodor.ObslugaEmail.Interfejsy;
using Dravodor.ObslugaEmail.Klasy;
using Dravodor.Harmonogram.Wspolne.Klasy;
using Xunit;
using PP = Dravodor.Harmonogram.Interfejsy.StaleInterfejsow.ParametryPolaczenia;

namespace Dravodor.Testy
{
  /// <summary>
  /// Zadanie ZadaniePocztaPobierz na zaślepkach: POP3 (dovecot, stubs/Pop3, port 10110) i SQL Server.
  /// Firmy 5001-5004; każdy test ma własne skrzynki (login z unikalnym znacznikiem).
  /// </summary>
  public class PocztaPobierzTests
  {
    /// <summary>
    /// Root of the POP3 server's per-user mail stores; NaSerwerze counts files under it to tell
    /// what is still on the server.
    /// </summary>
    private const string Skrzynki = "/tmp/dravodor_pop3";
    /// <summary>
    /// Climbs four folders up from the test binaries; the result is only used to locate the dovecot
    /// config under stubs/Pop3.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// An instance field, so each test gets its own tag, because xunit creates a new class instance
    /// for every test.
    /// </summary>
    private readonly string _znacznik = Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>
    /// Wiersze zapytania jako tablice wartości (null zamiast DBNull); parametry @p0, @p1...
    /// </summary>
    private static List<object[]> Sql(string sql, params object[] wartosci)
    {
      // Pooling=false opens a fresh physical connection for each call, so no session is kept
      // between calls.
      using (var conn = new SqlConnection($"Data Source={Srodowisko.Serwer};Initial Catalog={Srodowisko.Baza};User ID={Srodowisko.Uzytkownik};Password={Srodowisko.Haslo};Pooling=false"))
      using (var cmd = new SqlCommand(sql, conn))
      {
        // Values bind by position: the i-th argument becomes @p{i}, so the SQL text must name them
        // @p0, @p1 in the same order as the arguments.
        for (int i = 0; i < wartosci.Length; i++)
          cmd.Parameters.AddWithValue("@p" + i, wartosci[i]);
        conn.Open();
        var wynik = new List<object[]>();
        using (var r = cmd.ExecuteReader())
          while (r.Read())
            wynik.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray());
        return wynik;
      }
    }

    /// <summary>
    /// Wyłącza skrzynki innych testów i dodaje aktywne skrzynki o podanych loginach i hasłach; zwraca ich id.
    /// </summary>
    private static int[] Skrzynki_Ustaw(params (string login, string haslo)[] skrzynki)
    {
      // Deactivates every mailbox, not just this company's, so the task sees only the boxes
      // inserted below. Clearing log rows for companies 5001-5004 makes LogBazy return only this
      // test's runs.
      Sql("update POCZTA_SKRZYNKI set POS_CZY_AKTYWNA = 0; delete from ZADANIA_LOG where ZLO_ID_FIRMY between 5001 and 5004");
      // Adds a new server row on every call; scope_identity returns a decimal, so it is cast to
      // int in SQL for the unboxing cast to work.
      var idSerwera = (int)Sql("insert into POCZTA_SERWERY (PSW_NAZWA, PSW_ADRES, PSW_PORT) values ('dovecot', '127.0.0.1', 10110); select cast(scope_identity() as int)")[0][0];
      // The login is bound twice through @p1, so the mailbox name equals its login. The returned
      // ids follow the order of the arguments.
      return skrzynki.Select(s => (int)Sql("insert into POCZTA_SKRZYNKI (POS_ID_POCZTA_SERWERY, POS_NAZWA, POS_LOGIN, POS_HASLO, POS_CZY_AKTYWNA) values (@p0, @p1, @p1, @p2, 1); select cast(scope_identity() as int)",
        idSerwera, s.login, s.haslo)[0][0]).ToArray();
    }

    /// <summary>
    /// Kładzie wiadomość do skrzynki na serwerze POP3 (doveadm save).
    /// </summary>
    private static void Doreczenie(string login, string wiadomosc)
    {
      // Standard input is redirected so the message text can be piped into doveadm save for the
      // given user.
      var psi = new ProcessStartInfo("doveadm", $"-c {Repo}/stubs/Pop3/dovecot.conf save -u {login}") { UseShellExecute = false, RedirectStandardInput = true };
      using (var p = Process.Start(psi))
      {
        // Messages are written with LF line ends and converted here to the CRLF that mail format
        // uses.
        p.StandardInput.Write(wiadomosc.Replace("\n", "\r\n"));
        // Closing stdin marks the end of the message; without it doveadm keeps reading and
        // WaitForExit never returns.
        p.StandardInput.Close();
        p.WaitForExit();
        // A failed delivery stops the test here instead of surfacing later as a wrong message
        // count.
        Assert.Equal(0, p.ExitCode);
      }
    }

    /// <summary>
    /// Sums files in both the new and cur Maildir folders and skips folders that do not exist. A
    /// result of 0 therefore means the server holds no messages for that login.
    /// </summary>
    private static int NaSerwerze(string login) =>
      new[] { "new", "cur" }.Select(f => Path.Combine(Skrzynki, login, "Maildir", f)).Where(Directory.Exists).Sum(f => Directory.GetFiles(f).Length);

    /// <summary>
    /// Builds a message with two To addresses, one of them with a display name, and one Cc address.
    /// Without czesci the body is plain text. Otherwise it is multipart/mixed with boundary GR: a
    /// text part, then the given parts, then the closing boundary.
    /// </summary>
    private static string Wiadomosc(string temat, string messageId, string czesci = null) =>
      $"From: Jan Nadawca <jan@nadawca.pl>\nTo: Anna Odbiorca <anna@firma.pl>, biuro@firma.pl\nCc: kopia@firma.pl\nSubject: {temat}\n"
      + $"Message-ID: <{messageId}>\nDate: Mon, 14 Dec 2026 10:00:00 +0100\nMIME-Version: 1.0\n"
      + (czesci == null ? "Content-Type: text/plain\n\nTreść\n" : $"Content-Type: multipart/mixed; boundary=\"GR\"\n\n--GR\nContent-Type: text/plain\n\nTreść\n{czesci}--GR--\n");

    /// <summary>
    /// Each part starts with its own boundary line, so several results can be concatenated into the
    /// czesci argument of Wiadomosc.
    /// </summary>
    private static string Zalacznik(string nazwa, string tresc) =>
      $"--GR\nContent-Type: application/octet-stream\nContent-Disposition: attachment; filename=\"{nazwa}\"\nContent-Transfer-Encoding: base64\n\n{Convert.ToBase64String(Encoding.ASCII.GetBytes(tresc))}\n";

    /// <summary>
    /// Runs the task in-process with the same database settings the tests use, collecting every
    /// callback message into the returned list.
    /// </summary>
    private static async Task<List<string>> Uruchom(int idFirmy)
    {
      var log = new List<string>();
      var polaczenie = new Dictionary<string, string> { [PP.Serwer] = Srodowisko.Serwer, [PP.Baza] = Srodowisko.Baza, [PP.Uzytkownik] = Srodowisko.Uzytkownik, [PP.Haslo] = Srodowisko.Haslo };
      await new ZadaniePocztaPobierz().WykonajAsync(polaczenie, new Dictionary<string, string> { [StaleInterfejsow.ParametryZadania.IdFirmy] = idFirmy.ToString() }, log.Add);
      return log;
    }

    /// <summary>
    /// The task's own daily log file in _Logi under the test binaries; the path is fixed once when
    /// the class is first used.
    /// </summary>
    private static readonly string PlikLogu = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_Logi", $"PocztaPobierz_{DateTime.Today:yyyy-MM-dd}.log");

    /// <summary>
    /// Uruchamia zadanie i zwraca to, co dopisało do swojego pliku logu.
    /// </summary>
    private static async Task<string> UruchomZLogiem(int idFirmy)
    {
      // Records the file size before the run, or 0 if the file is missing, so that only the bytes
      // appended by this run are returned.
      var przed = File.Exists(PlikLogu) ? new FileInfo(PlikLogu).Length : 0;
      await Uruchom(idFirmy);
      return Encoding.UTF8.GetString(File.ReadAllBytes(PlikLogu).Skip((int)przed).ToArray());
    }

    private static List<object[]> LogBazy(int idFirmy) => Sql("select ZLO_TYP, ZLO_KOMUNIKAT from ZADANIA_LOG where ZLO_ID_FIRMY = @p0 order by ZLO_ID_ZADANIA_LOG", idFirmy);

    [Fact]
    public async Task Pobiera_ZapisujeNadawceAdresatowZalaczniki_UsuwaZSerwera_Loguje()
    {
      var login = "poczta_" + _znacznik;
      var id = Skrzynki_Ustaw((login, "haslo"))[0];
      // The first message carries a PDF and an attachment with an unrecognised extension; the
      // second is plain text.
      Doreczenie(login, Wiadomosc("Faktura " + _znacznik, $"1.{_znacznik}@nadawca.pl", Zalacznik("faktura.pdf", "%PDF-1.4") + Zalacznik("dane.xyz", "abc")));
      Doreczenie(login, Wiadomosc("Pismo " + _znacznik, $"2.{_znacznik}@nadawca.pl"));

      var plikLogu = await UruchomZLogiem(5001);

      // Ordering by subject puts the message with attachments first, so poczta[0] is that message.
      // Column 4 is the id of its stored raw copy.
      var poczta = Sql("select POC_ID_POCZTA, POC_TEMAT, POC_NADAWCA_NAZWA, POC_NADAWCA_ADRES, POC_ID_DANE_BIN_CALY_EMAIL from POCZTA where POC_ID_POCZTA_SKRZYNKI = @p0 order by POC_TEMAT", id);
      Assert.Equal(new[] { "Faktura " + _znacznik, "Pismo " + _znacznik }, poczta.Select(p => (string)p[1]));
      Assert.All(poczta, p => Assert.Equal(new object[] { "Jan Nadawca", "jan@nadawca.pl" }, p.Skip(2).Take(2)));
      var adresaci = Sql("select POA_TYP, POA_ADRES_EMAIL, POA_NAZWA from POCZTA_ADRESACI where POA_ID_POCZTA = @p0 order by POA_TYP, POA_ADRES_EMAIL", poczta[0][0]);
      // A missing display name comes back null and joins as an empty string, which is why two
      // entries end with a space. DO sorts before DW.
      Assert.Equal(new[] { "DO anna@firma.pl Anna Odbiorca", "DO biuro@firma.pl ", "DW kopia@firma.pl " }, adresaci.Select(a => string.Join(" ", a)));
      var zalaczniki = Sql("select POZ_NAZWA, POZ_ID_S_FORMATOW_PLIKOW from POCZTA_ZALACZNIKI where POZ_ID_POCZTA = @p0 order by POZ_NAZWA", poczta[0][0]);
      // The .pdf file maps to format PDF and the unknown extension maps to NIEOKRESLONY.
      Assert.Equal(new[] { "dane.xyz NIEOKRESLONY", "faktura.pdf PDF" }, zalaczniki.Select(z => string.Join(" ", z)));

      // Cała wiadomość jest zapisana skompresowana ZLIB (2 bajty nagłówka, deflate, Adler-32).
      var zlib = (byte[])Sql("select DBI_DANE from DANE_BIN where DBI_ID_DANE_BIN = @p0", poczta[0][4])[0][0];
      // DeflateStream reads raw deflate, so the two header bytes are skipped; the trailing
      // checksum is never read.
      using (var deflate = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 2), CompressionMode.Decompress))
        Assert.Contains("Subject: Faktura " + _znacznik, new StreamReader(deflate).ReadToEnd());

      // 0 means both messages were deleted from the server after being saved.
      Assert.Equal(0, NaSerwerze(login));
      Assert.Equal(new[] { "I Uruchomione", "I Zakończone" }, LogBazy(5001).Select(l => string.Join(" ", l)));
      Assert.Contains("===== START PocztaPobierz (ZadaniePocztaPobierz ", plikLogu);
      Assert.EndsWith("===== KONIEC PocztaPobierz", plikLogu.TrimEnd());
    }

    [Fact]
    public async Task BladLogowania_NastepnaSkrzynkaPobrana_JuzZapisanaPominieta()
    {
      var login = "poczta_" + _znacznik;
      // The first mailbox has credentials the server rejects and the second is valid, so the bad
      // box is tried before the good one.
      var ids = Skrzynki_Ustaw(("zly_" + _znacznik, "zle_haslo"), (login, "haslo"));
      var wiadomosc = Wiadomosc("Raz " + _znacznik, $"3.{_znacznik}@nadawca.pl");
      Doreczenie(login, wiadomosc);
      await Uruchom(5002);
      // Delivers the same message again, with the same Message-ID, after the first run has already
      // fetched and removed it.
      Doreczenie(login, wiadomosc);

      await Uruchom(5002);

      // Only one row exists although the message was delivered twice, so the already stored copy
      // was not saved again.
      Assert.Single(Sql("select 1 from POCZTA where POC_ID_POCZTA_SKRZYNKI = @p0", ids[1]));
      // The duplicate stays on the server rather than being deleted.
      Assert.Equal(1, NaSerwerze(login));
      var log = LogBazy(5002);
      // Each of the two runs logs one authentication error for the bad box and still reaches
      // Zakończone, so a failing mailbox does not stop the run.
      Assert.Equal(2, log.Count(l => (string)l[0] == "B" && ((string)l[1]).Contains("Uwierzytelnianie")));
      Assert.Equal(2, log.Count(l => (string)l[1] == "Zakończone"));
    }

    [Fact]
    public void Biblioteka_BezZapisywaczaIBezLoggera_BezSsl3()
    {
      var login = "poczta_" + _znacznik;
      Doreczenie(login, Wiadomosc("Bez " + _znacznik, $"6.{_znacznik}@nadawca.pl"));
      var konfig = new EmailKonfiguracja { Pop_Serwer = "127.0.0.1", Pop_Port = 10110, Pop_Login = login, Pop_Haslo = "haslo" };
      var log = new List<string>();

      // With no saver, the library logs that message 1 was not saved and leaves it on the server.
      Poczta.PobierzPoczte(konfig, null, new EmailLogger(log.Add));
      Assert.Contains("Nie zapisano e-maila nr: 1", log);
      Assert.Equal(1, NaSerwerze(login));
      // After the call, SSL 3 is not among the enabled security protocols.
      Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);

      var tematy = new List<string>();
      // The saver callback records the subject and sets usun to true and przerwij to false; after
      // this the message is gone from the server.
      Poczta.PobierzPoczte(konfig, new EmailZapisywacz((IEmailZapisywacz z, EmailWiadomosc w, out bool usun, out bool przerwij) => { tematy.Add(w.Temat); usun = true; przerwij = false; }, (z, m, d, t) => false, null) { CzyZapisywac = true }, null);
      Assert.Equal(new[] { "Bez " + _znacznik }, tematy);
      Assert.Equal(0, NaSerwerze(login));
    }

    [Fact]
    public async Task InnePolaczenieTrzymaLock_SkrzynkaPominieta()
    {
      var login = "poczta_" + _znacznik;
      var id = Skrzynki_Ustaw((login, "haslo"))[0];
      Doreczenie(login, Wiadomosc("Lock " + _znacznik, $"4.{_znacznik}@nadawca.pl"));
      // A separate connection is kept open for the whole run, so the global temporary table it
      // creates exists while the task works.
      using (var conn = new SqlConnection($"Data Source={Srodowisko.Serwer};Initial Catalog={Srodowisko.Baza};User ID={Srodowisko.Uzytkownik};Password={Srodowisko.Haslo};Pooling=false"))
      {
        conn.Open();
        // While this global temporary table exists, the task reports that someone else is fetching
        // mail and skips the mailbox.
        new SqlCommand("create table ##POBIERANIE_POCZTY_8A24DA4A (dane varchar(1000))", conn).ExecuteNonQuery();

        var plikLogu = await UruchomZLogiem(5003);
        Assert.Contains("Pocztę pobiera aktualnie ktoś inny", plikLogu);
      }

      // Nothing was stored and the message is still on the server, because the task skipped the
      // mailbox.
      Assert.Empty(Sql("select 1 from POCZTA where POC_ID_POCZTA_SKRZYNKI = @p0", id));
      Assert.Equal(1, NaSerwerze(login));
    }

    [Fact]
    public async Task Harmonogram_WyzwalaczZadania_PobieraPoczte()
    {
      var login = "poczta_" + _znacznik;
      var idSkrzynki = Skrzynki_Ustaw((login, "haslo"))[0];
      Doreczenie(login, Wiadomosc("Harmonogram " + _znacznik, $"5.{_znacznik}@nadawca.pl"));
      // Registers a trigger for the PocztaPobierz task under company 5004 and keeps its id for
      // waiting on and removing it.
      var id = HarmonogramTests.DodajWyzwalacz("PocztaPobierz", 5004, HarmonogramTests.KonfiguracjaZa(5), null);
      var parametry = HarmonogramTests.Polaczenie();
      // Kopie w tle (xunit) kładą zestawy osobno, więc zadań szukamy w folderze testów.
      parametry.SciezkiWyszukiwaniaZadan = AppDomain.CurrentDomain.BaseDirectory;
      var harmonogram = new Harmonogram.Harmonogram(parametry, false);
      try
      {
        await harmonogram.Start();
        // Blocks until the trigger has a result and expects its status to be OK.
        Assert.Equal(Stale.Wyzwalacze.Statusy.OK, HarmonogramTests.CzekajNaWynik(5004, id).HWZ_STATUS);
      }
      finally
      {
        // Runs even when the wait fails, so the scheduler is stopped and the trigger removed
        // before any later test.
        await harmonogram.Stop();
        HarmonogramTests.UsunWyzwalacz(id);
      }

      Assert.Single(Sql("select 1 from POCZTA where POC_ID_POCZTA_SKRZYNKI = @p0", idSkrzynki));
      Assert.Equal(new[] { "I Uruchomione", "I Zakończone" }, LogBazy(5004).Select(l => string.Join(" ", l)));
    }
  }
}
