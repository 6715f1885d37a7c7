/*
 * Tests HarmonogramDAL against the database named in Srodowisko, with connection settings from
 * HarmonogramTests.Polaczenie. Triggers are added, edited, cloned and deleted, and each change is
 * read back through ZwrocListeZadanDoWykonania, which returns triggers whose timestamp is later
 * than a given time. A timestamp from one read becomes the cutoff for the next, with a short sleep
 * between, so each read should hold only the latest change. Each test works under its own company
 * ids from 3001 to 3006, keeping its monitoring rows apart from other tests.
 */
using System;
using System.Linq;
using System.Threading;
using Dravodor.Harmonogram.DAL;
using Dravodor.Harmonogram.Wspolne.Klasy;
using Xunit;

namespace Dravodor.Testy
{
  /// <summary>
  /// HarmonogramDAL na zaślepce SQL Server (firmy 3001..3010).
  /// </summary>
  public class HarmonogramDALTests
  {
    /// <summary>
    /// wTransakcji is passed to the DAL constructor. Transakcja_ZmianyTylkoPoCommit expects an
    /// insert made under it to be visible later only after Commit.
    /// </summary>
    static HarmonogramDAL Dal(bool wTransakcji = false) => new HarmonogramDAL(HarmonogramTests.Polaczenie(), wTransakcji);

    /// <summary>
    /// Looks up the UruchomProgram task by name and adds an active trigger for the company with
    /// description "opis", no parameters and user 1. A null configuration becomes a default
    /// KonfiguracjaWyzwalacza serialised to XML. id.Value throws if the DAL returns no id.
    /// </summary>
    static int Dodaj(HarmonogramDAL dal, int idFirmy, KonfiguracjaWyzwalacza konfiguracja = null)
    {
      var idZadania = dal.ZwrocZadanieWgNazwy(Stale.Zadania.UruchomProgram.NazwaZadania).HSZ_ID_HARM_S_ZADAN;
      dal.WyzwalaczDodaj(idZadania, idFirmy, true, (konfiguracja ?? new KonfiguracjaWyzwalacza()).ExtObjToXml(), "opis", null, 1, out int? id);
      return id.Value;
    }

    /// <summary>
    /// Ids of the triggers whose timestamp is later than czas, in the order the DAL returns them.
    /// </summary>
    static int[] ZmienionePo(HarmonogramDAL dal, DateTime czas) => dal.ZwrocListeZadanDoWykonania(czas).Select(w => w.HWZ_ID_HARM_WYZWALACZE_ZADAN).ToArray();

    [Fact]
    public void WyzwalaczDodanyZmienionySklonowanyIUsuniety_WidacWListachZmian()
    {
      using (var dal = Dal())
      {
        var id = Dodaj(dal, 3001);
        // 1900-01-01 works as a cutoff before any timestamp, so the list holds every trigger,
        // including those of other tests.
        var wszystkie = dal.ZwrocListeZadanDoWykonania(new DateTime(1900, 1, 1));
        var dodany = wszystkie.Single(w => w.HWZ_ID_HARM_WYZWALACZE_ZADAN == id);
        Assert.Equal(Stale.Zadania.UruchomProgram.NazwaKlasy, dodany.HSZ_NAZWA_KLASY);
        Assert.True(dodany.HWZ_CZY_AKTYWNY);

        // The last timestamp becomes the cutoff, and the 20 ms sleep gives the following change a
        // later timestamp than czas. Single() then asserts that only this trigger changed.
        var czas = wszystkie.Last().HWZ_TIMESTAMP;
        Thread.Sleep(20);
        dal.WyzwalaczZmien(id, false, new KonfiguracjaWyzwalacza { MINUTA = 7 }.ExtObjToXml(), "zmieniony", 2);
        var zmieniony = dal.ZwrocListeZadanDoWykonania(czas).Single();
        Assert.Equal(id, zmieniony.HWZ_ID_HARM_WYZWALACZE_ZADAN);
        Assert.False(zmieniony.HWZ_CZY_AKTYWNY);
        Assert.Equal(7, KonfiguracjaWyzwalacza.WczytajZXml(zmieniony.HWZ_KONFIGURACJA).MINUTA);

        czas = zmieniony.HWZ_TIMESTAMP;
        Thread.Sleep(20);
        var parametry = new Parametry();
        parametry.Dodaj("Program", "/bin/true");
        dal.WyzwalaczZmienParametry(id, parametry.ExtObjToXml(), 2);
        // Changing only the parameters also moves the trigger past the cutoff.
        Assert.Equal(new[] { id }, ZmienionePo(dal, czas));

        czas = dal.ZwrocListeZadanDoWykonania(czas).Single().HWZ_TIMESTAMP;
        Thread.Sleep(20);
        // The trigger is reactivated before cloning, yet the clone is asserted inactive. It still
        // carries the parameters set above.
        dal.WyzwalaczZmien(id, true, zmieniony.HWZ_KONFIGURACJA, "zmieniony", 2);
        dal.WyzwalaczKlonuj(id, 2, out int? idKlonu);
        var klon = dal.ZwrocListeZadanDoWykonania(czas).Single(w => w.HWZ_ID_HARM_WYZWALACZE_ZADAN == idKlonu);
        Assert.False(klon.HWZ_CZY_AKTYWNY);
        Assert.Equal("/bin/true", klon.HWZ_PARAMETRY.ExtXmlToObj<Parametry>().ParametryList.Single().wartosc);

        // Cloning an id that does not exist gives a null id rather than an exception.
        dal.WyzwalaczKlonuj(-1, 2, out int? brak);
        Assert.Null(brak);

        // Last() is used because both the edit and the clone are newer than the previous cutoff.
        czas = dal.ZwrocListeZadanDoWykonania(czas).Last().HWZ_TIMESTAMP;
        Thread.Sleep(20);
        dal.WyzwalaczUsun(id, 2);
        // A deleted trigger still comes back as a changed row, with HWZ_CZY_AKTYWNY false.
        var usuniety = dal.ZwrocListeZadanDoWykonania(czas).Single();
        Assert.Equal(id, usuniety.HWZ_ID_HARM_WYZWALACZE_ZADAN);
        Assert.False(usuniety.HWZ_CZY_AKTYWNY);
      }
    }

    [Fact]
    public void StatusyIMonitoring_DataZostajePrzyNullIUsunietyUruchomionyWidoczny()
    {
      using (var dal = Dal())
      {
        var id = Dodaj(dal, 3002);
        var inny = Dodaj(dal, 3003);
        var start = new DateTime(2030, 1, 2, 3, 4, 5);

        dal.ZadanieZmienStatus(id, start, Stale.Wyzwalacze.Statusy.URUCHOMIONY, null);
        dal.ZadanieZmienStatus(id, null, Stale.Wyzwalacze.Statusy.BLAD, "awaria");
        var stan = dal.MonitoringLista(3002).Single();
        Assert.Equal(id, stan.HWZ_ID_HARM_WYZWALACZE_ZADAN);
        Assert.Equal(start, stan.HWZ_DATA_OSTATNIEGO_URUCHOMIENIA);
        Assert.Equal("Błąd", stan.STATUS_OPIS);
        Assert.Equal("awaria", stan.HWZ_KOMUNIKAT);
        // A null company id lists monitoring rows of every company, here including the trigger of
        // 3003.
        Assert.Contains(dal.MonitoringLista(null), m => m.HWZ_ID_HARM_WYZWALACZE_ZADAN == inny);

        // While a deleted trigger is URUCHOMIONY it stays in monitoring; once its status turns OK
        // it drops out.
        dal.ZadanieZmienStatus(id, null, Stale.Wyzwalacze.Statusy.URUCHOMIONY, null);
        dal.WyzwalaczUsun(id, 2);
        Assert.Equal("Uruchomione", dal.MonitoringLista(3002).Single().STATUS_OPIS);
        dal.ZadanieZmienStatus(id, null, Stale.Wyzwalacze.Statusy.OK, null);
        Assert.Empty(dal.MonitoringLista(3002));
      }
    }

    [Fact]
    public void WyzwalaczeDlaZadania_DatyZKonfiguracjiBezUsunietych()
    {
      using (var dal = Dal())
      {
        var id = Dodaj(dal, 3004, new KonfiguracjaWyzwalacza { DATA_ROZPOCZECIA = new DateTime(2030, 5, 6, 7, 8, 9) });
        // The second trigger of 3004 is deleted at once, so Single() below proves deleted triggers
        // are left out.
        dal.WyzwalaczUsun(Dodaj(dal, 3004), 2);
        var zadanie = dal.ZwrocZadanieWgNazwy(Stale.Zadania.UruchomProgram.NazwaZadania);

        var w = dal.ZwrocWyzwalaczeDlaZadania(zadanie.HSZ_ID_HARM_S_ZADAN, 3004).Single();
        Assert.Equal(id, w.HWZ_ID_HARM_WYZWALACZE_ZADAN);
        // DATA_ROZPOCZECIA comes back as text taken from the configuration XML, formatted
        // "yyyy-MM-dd HH:mm:ss". DATA_ZAKONCZENIA is null because the configuration never set it.
        Assert.Equal("2030-05-06 07:08:09", w.DATA_ROZPOCZECIA);
        Assert.Null(w.DATA_ZAKONCZENIA);
        Assert.Equal(Stale.Wyzwalacze.ParametryWymaganeOpcjonalne.Wymagane, w.HSZ_PARAMETRY_WYMAGANE_OPCJONALNE);
        Assert.Null(dal.ZwrocZadanieWgNazwy("NieMaTakiegoZadania"));
      }
    }

    [Fact]
    public void Transakcja_ZmianyTylkoPoCommit()
    {
      using (var dal = Dal(true))
        Dodaj(dal, 3005);
      using (var dal = Dal(true))
      {
        Dodaj(dal, 3006);
        dal.Commit();
      }
      using (var dal = Dal())
      {
        Assert.Empty(dal.MonitoringLista(3005));
        Assert.Single(dal.MonitoringLista(3006));
      }
    }

    [Theory]
    [InlineData("", "Harmonogram", "sa", "haslo", "Nie podano serwera bazy danych")]
    [InlineData(Srodowisko.Serwer, " ", "sa", "haslo", "Nie podano bazy danych")]
    [InlineData(Srodowisko.Serwer, "Harmonogram", null, "haslo", "Nie podano użytkownika bazy danych")]
    [InlineData(Srodowisko.Serwer, "Harmonogram", "sa", "", "Nie podano hasła do bazy danych")]
    public void BrakUstawieniaPolaczenia_KomunikatDAL(string serwer, string baza, string uzytkownik, string haslo, string komunikat)
    {
      var p = new ParametryHarmonogramu { Serwer = serwer, Baza = baza, Uzytkownik = uzytkownik, Haslo = haslo };
      // Each row leaves one setting empty, null or blank; a single space counts as missing for the
      // database name. The constructor throws a plain Exception, so Assert.Throws needs that exact
      // type.
      Assert.Equal(komunikat, Assert.Throws<Exception>(() => new HarmonogramDAL(p)).Message);
    }
  }
}
