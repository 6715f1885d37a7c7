/*
 * Runs the three KSeF tasks (send, session status, download) against a local KSeF API and the test
 * database. It checks their effects with direct SQL on KSEF_FIRMY, KSEF_SESJE, KSEF_FAKTURY and
 * ZADANIA_LOG. Firma resets one company and Faktura queues an outgoing invoice. Uruchom calls a
 * task as the scheduler would, with connection settings and an optional IdFirmy. Each test uses
 * its own companies from 701 to 704. The main test chains the tasks: 701 sends as seller, and then
 * 702, whose NIP is the buyer's, downloads the same invoices.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dravodor.eArchiwum.Harmonogram.ZadanieKSeF;
using Dravodor.Harmonogram.Interfejsy;
using Xunit;
using PP = Dravodor.Harmonogram.Interfejsy.StaleInterfejsow.ParametryPolaczenia;

namespace Dravodor.Testy
{
  /// <summary>
  /// Zadania KSeF na zaślepkach: API KSeF (stubs/Ksef, port 18080) i SQL Server. Firmy 701-704.
  /// </summary>
  public class KsefTests
  {
    private const string NipSprzedawcy = "7010000001", NipNabywcy = "7020000002";

    private static List<object[]> Sql(string sql, params object[] wartosci)
    {
      var wiersze = new List<object[]>();
      using (var conn = new SqlConnection($"Data Source={Srodowisko.Serwer};Initial Catalog={Srodowisko.Baza};User ID={Srodowisko.Uzytkownik};Password={Srodowisko.Haslo};Pooling=false"))
      using (var cmd = new SqlCommand(sql, conn))
      {
        for (int i = 0; i < wartosci.Length; i++)
          cmd.Parameters.AddWithValue("@p" + i, wartosci[i] ?? DBNull.Value);
        conn.Open();
        using (var r = cmd.ExecuteReader())
          while (r.Read())
          {
            var w = new object[r.FieldCount];
            r.GetValues(w);
            wiersze.Add(w.Select(v => v is DBNull ? null : v).ToArray());
          }
      }
      return wiersze;
    }

    /// <summary>
    /// Invoices and sessions are deleted before the company row, so the test starts from an empty
    /// state. The same token serves both downloading and sending. A null token leaves both empty,
    /// which the authentication-error test relies on.
    /// </summary>
    private static void Firma(int id, string nip, string token)
    {
      Sql("delete from KSEF_FAKTURY where KFA_ID_FIRMY = @p0", id);
      Sql("delete from KSEF_SESJE where KSE_ID_FIRMY = @p0", id);
      Sql("delete from KSEF_FIRMY where KFI_ID_FIRMY = @p0", id);
      Sql("insert into KSEF_FIRMY (KFI_ID_FIRMY, KFI_NIP, KFI_TOKEN_POBIERANIE, KFI_TOKEN_WYSYLANIE, KFI_ADRES_API, KFI_DATA_POBRANIA) values (@p0, @p1, @p2, @p2, @p3, @p4)",
        id, nip, token, "http://127.0.0.1:18080/api/v2", DateTime.UtcNow);
    }

    private static void Faktura(int idFirmy, string nipSprzedawcy, string numer)
    {
      // The buyer is always NipNabywcy and the issue date is always 2026-12-01. That date shows up
      // in the KSeF numbers, for example seller NIP + "-20261201-".
      var xml = $"<Faktura xmlns=\"http://crd.gov.pl/wzor/2025/06/25/13775/\"><Podmiot1><DaneIdentyfikacyjne><NIP>{nipSprzedawcy}</NIP></DaneIdentyfikacyjne></Podmiot1>"
        + $"<Podmiot2><DaneIdentyfikacyjne><NIP>{NipNabywcy}</NIP></DaneIdentyfikacyjne></Podmiot2><Fa><P_1>2026-12-01</P_1><P_2>{numer}</P_2></Fa></Faktura>";
      Sql("insert into KSEF_FAKTURY (KFA_ID_FIRMY, KFA_KIERUNEK, KFA_XML) values (@p0, 'W', @p1)", idFirmy, xml);
    }

    private static async Task<List<string>> Uruchom(IHarmonogramZadanie zadanie, int? idFirmy)
    {
      var log = new List<string>();
      var polaczenie = new Dictionary<string, string> { [PP.Serwer] = Srodowisko.Serwer, [PP.Baza] = Srodowisko.Baza, [PP.Uzytkownik] = Srodowisko.Uzytkownik, [PP.Haslo] = Srodowisko.Haslo };
      var parametry = new Dictionary<string, string>();
      // Without a company id the IdFirmy parameter is left out entirely, not set to an empty
      // value.
      if (idFirmy != null)
        parametry[StaleInterfejsow.ParametryZadania.IdFirmy] = idFirmy.ToString();
      await zadanie.WykonajAsync(polaczenie, parametry, log.Add);
      return log;
    }

    [Fact]
    public async Task Wyslij_SprawdzStatusSesji_Pobierz()
    {
      Firma(701, NipSprzedawcy, "token-701");
      Firma(702, NipNabywcy, "token-702");
      Faktura(701, NipSprzedawcy, "FV/701/1");
      Faktura(701, NipSprzedawcy, "FV/701/2");

      await Uruchom(new ZadanieKSeFWyslij(), 701);
      // Both invoices of 701 go out in a single session, and each gets that session's reference
      // and its own reference matching 8 digits followed by "-EE-".
      var sesja = (string)Assert.Single(Sql("select KSE_NR_REF from KSEF_SESJE where KSE_ID_FIRMY = 701"))[0];
      var wyslane = Sql("select KFA_NR_REF_SESJI, KFA_NR_REF from KSEF_FAKTURY where KFA_ID_FIRMY = 701");
      Assert.Equal(2, wyslane.Count);
      Assert.All(wyslane, w => { Assert.Equal(sesja, w[0]); Assert.Matches(@"^\d{8}-EE-", (string)w[1]); });

      await Uruchom(new ZadanieKSeFSprawdzStatusSesji(), 701);
      var stany = Sql("select KFA_KOD_STATUSU, KFA_NUMER_KSEF, KFA_XML from KSEF_FAKTURY where KFA_ID_FIRMY = 701 order by KFA_ID");
      // Status 200 and a KSeF number starting with the seller NIP and the issue date mean each
      // invoice was accepted.
      Assert.All(stany, w => { Assert.Equal(200, w[0]); Assert.StartsWith(NipSprzedawcy + "-20261201-", (string)w[1]); });
      var stanSesji = Assert.Single(Sql("select KSE_KOD_STATUSU, KSE_ZAKONCZONA, KSE_UPO from KSEF_SESJE where KSE_ID_FIRMY = 701"));
      Assert.Equal(200, stanSesji[0]);
      Assert.Equal(true, stanSesji[1]);
      // The session is closed and its UPO text must contain both KSeF numbers.
      Assert.Contains((string)stany[0][1], (string)stanSesji[2]);
      Assert.Contains((string)stany[1][1], (string)stanSesji[2]);

      await Uruchom(new ZadanieKSeFPobierz(), 702);
      var pobrane = Sql("select KFA_NUMER_KSEF, KFA_NIP_SPRZEDAWCY, KFA_XML, KFA_NUMER_FAKTURY from KSEF_FAKTURY where KFA_ID_FIRMY = 702 and KFA_KIERUNEK = 'P' order by KFA_NUMER_FAKTURY");
      // Company 702 downloads, as buyer, the invoices 701 sent. They keep the same KSeF numbers
      // and XML in number order.
      Assert.Equal(stany.Select(w => w[1]), pobrane.Select(w => w[0]));
      Assert.Equal(stany.Select(w => w[2]), pobrane.Select(w => w[2]));
      Assert.All(pobrane, w => Assert.Equal(NipSprzedawcy, w[1]));

      await Uruchom(new ZadanieKSeFPobierz(), 702);
      // A second download adds no rows, so invoices already stored are not downloaded again.
      Assert.Equal(2, Sql("select KFA_ID from KSEF_FAKTURY where KFA_ID_FIRMY = 702").Count);
    }

    [Fact]
    public async Task SprawdzStatusSesji_FakturaOdrzucona_SesjaZakonczonaBezUpo()
    {
      // Here the company's NIP differs from the seller NIP written in the invoice.
      Firma(703, "7030000003", "token-703");
      Faktura(703, NipSprzedawcy, "FV/703/1");

      await Uruchom(new ZadanieKSeFWyslij(), 703);
      await Uruchom(new ZadanieKSeFSprawdzStatusSesji(), 703);

      var faktura = Assert.Single(Sql("select KFA_KOD_STATUSU, KFA_NUMER_KSEF from KSEF_FAKTURY where KFA_ID_FIRMY = 703"));
      // The invoice ends with code 410 and no KSeF number. The session ends closed with code 445
      // and no UPO.
      Assert.Equal(new object[] { 410, null }, faktura);
      var sesja = Assert.Single(Sql("select KSE_KOD_STATUSU, KSE_ZAKONCZONA, KSE_UPO from KSEF_SESJE where KSE_ID_FIRMY = 703"));
      Assert.Equal(new object[] { 445, true, null }, sesja);
    }

    [Fact]
    public async Task Wyslij_BladUwierzytelnienia_FakturaCzekaDalej()
    {
      // The company has no token, so sending fails at authentication. The invoice keeps a null
      // reference and stays queued.
      Firma(704, "7040000004", null);
      Faktura(704, "7040000004", "FV/704/1");

      await Uruchom(new ZadanieKSeFWyslij(), 704);

      Assert.Null(Assert.Single(Sql("select KFA_NR_REF from KSEF_FAKTURY where KFA_ID_FIRMY = 704"))[0]);
      Assert.Empty(Sql("select KSE_NR_REF from KSEF_SESJE where KSE_ID_FIRMY = 704"));
      // The error log entry must mention code 450.
      Assert.Contains(Sql("select ZLO_KOMUNIKAT from ZADANIA_LOG where ZLO_ID_FIRMY = 704 and ZLO_TYP = 'B'"), w => ((string)w[0]).Contains("450"));
    }

    [Fact]
    public async Task Pobierz_BezIdFirmy_LogujeBladIKoniec()
    {
      var log = await Uruchom(new ZadanieKSeFPobierz(), null);

      Assert.Equal("ZAKOŃCZONO ZadanieKSeFPobierz", log.Last());
      // Rows are read newest first, so wpisy[0] is the end entry and wpisy[1] the error written
      // before it.
      var wpisy = Sql("select ZLO_TYP, ZLO_KOMUNIKAT from ZADANIA_LOG where ZLO_METODA = 'Ksef_Pobierz' and ZLO_ID_FIRMY is null order by ZLO_ID_ZADANIA_LOG desc");
      Assert.Equal(new object[] { "I", "Zakończone" }, wpisy[0]);
      Assert.Equal("B", wpisy[1][0]);
    }
  }
}
