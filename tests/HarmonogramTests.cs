/*
 * Runs the scheduler itself against the test database: in-process through Harmonogram.Start and
 * Wykonaj, and as a service under mono-service. The static helpers add a trigger through
 * HarmonogramDAL, poll the monitoring list until a run finishes, and delete the trigger. The KSeF
 * tests and the DAL tests reuse Polaczenie. Each test uses its own company id from 4001 to 4006
 * and a fresh temp folder. Each test runs a /bin/sh script that writes wynik.txt, so success shows
 * both as status OK and as that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dravodor.Harmonogram.DAL;
using Dravodor.Harmonogram.DAL.Dane;
using Dravodor.Harmonogram.Wspolne.Klasy;
using Xunit;
using UruchomProgram = Dravodor.Harmonogram.Wspolne.Klasy.Stale.Zadania.UruchomProgram;

namespace Dravodor.Testy
{
  /// <summary>
  /// Harmonogram na zaślepce SQL Server. Pomocnicze metody statyczne służą też testom zadań.
  /// </summary>
  public class HarmonogramTests
  {
    public static ParametryHarmonogramu Polaczenie() => new ParametryHarmonogramu
    {
      Serwer = Srodowisko.Serwer, Baza = Srodowisko.Baza, Uzytkownik = Srodowisko.Uzytkownik, Haslo = Srodowisko.Haslo
    };

    /// <summary>
    /// Konfiguracja odpalająca co minutę w sekundzie, która nastąpi za zaSekund sekund.
    /// </summary>
    public static KonfiguracjaWyzwalacza KonfiguracjaZa(int zaSekund) => new KonfiguracjaWyzwalacza
    {
      SEKUNDA = DateTime.Now.AddSeconds(zaSekund).Second, MINUTA_POWTARZAJ = true, MINUTA_POWTARZAJ_ILOSC = 1
    };

    /// <summary>
    /// Dodaje aktywny wyzwalacz zadania o podanej nazwie i zwraca jego id.
    /// </summary>
    public static int DodajWyzwalacz(string nazwaZadania, int idFirmy, KonfiguracjaWyzwalacza konfiguracja, Parametry parametry)
    {
      using (var dal = new HarmonogramDAL(Polaczenie()))
      {
        // For an unknown task name ZwrocZadanieWgNazwy returns null, as the DAL tests assert, so
        // this line then throws NullReferenceException.
        var idZadania = dal.ZwrocZadanieWgNazwy(nazwaZadania).HSZ_ID_HARM_S_ZADAN;
        // Added active by user 1. A null parametry gives a trigger with no parameters, which the
        // scheduler records as BLAD.
        dal.WyzwalaczDodaj(idZadania, idFirmy, true, konfiguracja.ExtObjToXml(), "test", parametry?.ExtObjToXml(), 1, out int? id);
        return id.Value;
      }
    }

    /// <summary>
    /// Deleting a trigger that is still URUCHOMIONY leaves it in monitoring until its status
    /// changes, as the DAL tests show.
    /// </summary>
    public static void UsunWyzwalacz(int id)
    {
      using (var dal = new HarmonogramDAL(Polaczenie()))
        dal.WyzwalaczUsun(id, 1);
    }

    /// <summary>
    /// Single() throws when the trigger is not in the company's monitoring list, for example after
    /// it was deleted and is no longer running.
    /// </summary>
    public static MONITORING_LISTA Stan(int idFirmy, int id)
    {
      using (var dal = new HarmonogramDAL(Polaczenie()))
        return dal.MonitoringLista(idFirmy).Single(m => m.HWZ_ID_HARM_WYZWALACZE_ZADAN == id);
    }

    /// <summary>
    /// Czeka, aż wyzwalacz zostanie uruchomiony i zakończony (status inny niż URUCHOMIONY).
    /// </summary>
    public static MONITORING_LISTA CzekajNaWynik(int idFirmy, int id, int sekund = 30)
    {
      // Polls every 250 ms, so 30 seconds make about 120 reads. When the deadline passes, the last
      // state is returned without an exception and the caller's asserts report the failure.
      for (var koniec = DateTime.Now.AddSeconds(sekund); ; Thread.Sleep(250))
      {
        var stan = Stan(idFirmy, id);
        // A run counts as finished when it has a run date, or has status BLAD without one, and is
        // not URUCHOMIONY. The BLAD case covers a trigger without parameters, which fails before
        // any run date is stored.
        if ((stan.HWZ_DATA_OSTATNIEGO_URUCHOMIENIA != null || stan.HWZ_STATUS == Stale.Wyzwalacze.Statusy.BLAD) && stan.HWZ_STATUS != Stale.Wyzwalacze.Statusy.URUCHOMIONY
            || DateTime.Now > koniec)
          return stan;
      }
    }

    private static Parametry Program(string skrypt, string folder)
    {
      var p = new Parametry();
      p.Dodaj(UruchomProgram.NazwyParametrowZadania.Program, "/bin/sh");
      // The script is wrapped in double quotes, so it must not contain any of its own.
      p.Dodaj(UruchomProgram.NazwyParametrowZadania.Parametry, $"-c \"{skrypt}\"");
      p.Dodaj(UruchomProgram.NazwyParametrowZadania.FolderRoboczy, folder);
      return p;
    }

    private static string NowyFolder()
    {
      // A new GUID per call keeps one test's wynik.txt out of another's folder.
      var folder = Path.Combine(Path.GetTempPath(), "harmonogram_test_" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      return folder;
    }

    [Fact]
    public async Task Wyzwalacz_UruchamiaProgram_ZapisujeOKLubBLAD()
    {
      var harmonogram = new Harmonogram.Harmonogram(Polaczenie(), false);
      var folder = NowyFolder();
      // All three triggers fall on the same second, 5 s ahead. Separate companies let Stan pick
      // each row by company.
      var ok = DodajWyzwalacz(UruchomProgram.NazwaZadania, 4001, KonfiguracjaZa(5), Program("echo ok > wynik.txt", folder));
      var blad = DodajWyzwalacz(UruchomProgram.NazwaZadania, 4002, KonfiguracjaZa(5), Program("exit 3", folder));
      var bezParametrow = DodajWyzwalacz(UruchomProgram.NazwaZadania, 4003, KonfiguracjaZa(5), null);
      try
      {
        await harmonogram.Start();

        var stanOk = CzekajNaWynik(4001, ok);
        Assert.Equal(Stale.Wyzwalacze.Statusy.OK, stanOk.HWZ_STATUS);
        // The run date must be within the last minute, so it comes from this run and not from an
        // earlier one.
        Assert.True(stanOk.HWZ_DATA_OSTATNIEGO_URUCHOMIENIA > DateTime.Now.AddMinutes(-1));
        Assert.Equal("ok", File.ReadAllText(Path.Combine(folder, "wynik.txt")).Trim());

        var stanBlad = CzekajNaWynik(4002, blad);
        Assert.Equal(Stale.Wyzwalacze.Statusy.BLAD, stanBlad.HWZ_STATUS);
        // "exit 3" makes /bin/sh return 3, which the scheduler puts into the message.
        Assert.Equal("Program /bin/sh zakończył się kodem 3", stanBlad.HWZ_KOMUNIKAT);

        var stanBezParametrow = CzekajNaWynik(4003, bezParametrow);
        Assert.Equal(Stale.Wyzwalacze.Statusy.BLAD, stanBezParametrow.HWZ_STATUS);
        Assert.Contains("wymaga parametrów", stanBezParametrow.HWZ_KOMUNIKAT);
        Assert.Null(stanBezParametrow.HWZ_DATA_OSTATNIEGO_URUCHOMIENIA);
      }
      finally
      {
        // The scheduler is stopped before the triggers are deleted, so it does not act on a
        // trigger while it is being deleted.
        await harmonogram.Stop();
        UsunWyzwalacz(ok);
        UsunWyzwalacz(blad);
        UsunWyzwalacz(bezParametrow);
      }
    }

    [Fact]
    public async Task WyzwalaczNieaktywny_PoOdczycieZmianNieOdpala()
    {
      var harmonogram = new Harmonogram.Harmonogram(Polaczenie(), false);
      var folder = NowyFolder();
      var konfiguracja = KonfiguracjaZa(5);
      var id = DodajWyzwalacz(UruchomProgram.NazwaZadania, 4004, konfiguracja, Program("echo ok > wynik.txt", folder));
      try
      {
        await harmonogram.Start();

        // Deactivating through the DAL alone does not reach the running scheduler; OdczytajZmiany
        // makes it read the change. The trigger was due in 5 s, so the 7 s wait passes its time.
        using (var dal = new HarmonogramDAL(Polaczenie()))
          dal.WyzwalaczZmien(id, false, konfiguracja.ExtObjToXml(), "test", 1);
        await harmonogram.OdczytajZmiany();

        Thread.Sleep(7000);
        Assert.Null(Stan(4004, id).HWZ_DATA_OSTATNIEGO_URUCHOMIENIA);
        Assert.False(File.Exists(Path.Combine(folder, "wynik.txt")));
      }
      finally
      {
        await harmonogram.Stop();
        UsunWyzwalacz(id);
      }
    }

    [Theory]
    [InlineData(false, "2024-01-01", false)] // tydzień 1: nieparzysty
    [InlineData(false, "2024-01-08", true)]  // tydzień 2: parzysty
    [InlineData(true, "2024-05-30", false)]  // czwartek, ostatni roboczy to piątek 31
    [InlineData(true, "2024-05-31", true)]
    public async Task Regula_DzienSpozaRegulyNieUruchamiaZadania(bool ostatniDzien, string dzis, bool uruchomione)
    {
      // 2024-01-01 is the Monday of ISO week 1 and 2024-01-08 the Monday of week 2, so only the
      // second matches Monday in even weeks. 2024-05-31 is a Friday and the month's last working
      // day; Thursday the 30th is not.
      var konfiguracja = ostatniDzien
        ? new KonfiguracjaWyzwalacza { WYBRANE_DNI = KonfiguracjaWyzwalacza.WybraneDniEnum.OstatniDzienMiesiaca, DNI_ROBOCZE = true }
        : new KonfiguracjaWyzwalacza { WYBRANE_DNI = KonfiguracjaWyzwalacza.WybraneDniEnum.WybraneDniTygodnia, DT_PN = true, TYGODNIE_PARZYSTE = true };
      var folder = NowyFolder();
      var id = DodajWyzwalacz(UruchomProgram.NazwaZadania, 4005, konfiguracja, Program("echo ok > wynik.txt", folder));
      try
      {
        HARM_WYZWALACZE_ZADAN_LISTA wiersz;
        using (var dal = new HarmonogramDAL(Polaczenie()))
          wiersz = dal.ZwrocListeZadanDoWykonania(new DateTime(1900, 1, 1)).Single(w => w.HWZ_ID_HARM_WYZWALACZE_ZADAN == id);

        // Stop zamyka log harmonogramu (pod Mono plik logu jest otwarty na wyłączność).
        var harmonogram = new Harmonogram.Harmonogram(Polaczenie(), false);
        await harmonogram.Start();
        // Wykonaj runs the trigger for the given date as "today" instead of waiting for the timer.
        // Whether the program runs depends only on the day rule.
        await harmonogram.Wykonaj(wiersz, konfiguracja, DateTime.Parse(dzis));
        await harmonogram.Stop();

        Assert.Equal(uruchomione, File.Exists(Path.Combine(folder, "wynik.txt")));
        // A run counts only when status OK and a run date are both set; a skipped day must leave
        // neither.
        Assert.Equal(uruchomione, Stan(4005, id).HWZ_STATUS == Stale.Wyzwalacze.Statusy.OK && Stan(4005, id).HWZ_DATA_OSTATNIEGO_URUCHOMIENIA != null);
      }
      finally
      {
        UsunWyzwalacz(id);
      }
    }

    [Fact]
    public void Usluga_MonoService_PiszeLogIUruchamiaWyzwalacz()
    {
      // The service's Debug net48 build is found four folders above the test output and must exist
      // before the test runs.
      var folderUslugi = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../Dravodor.Harmonogram/bin/Debug/net48"));
      var plikBlokady = Path.Combine(Path.GetTempPath(), "Dravodor.Harmonogram.test.lock");
      // The log name carries today's date. A run that crosses midnight would read the wrong file.
      var log = Path.Combine(folderUslugi, "_Logi", DateTime.Now.ToString("yyyy-MM-dd") + "_Harmonogram.log");
      var folder = NowyFolder();
      // 10 s gives mono-service time to start, and the 70 s wait allows for a start that takes
      // longer.
      var id = DodajWyzwalacz(UruchomProgram.NazwaZadania, 4006, KonfiguracjaZa(10), Program("echo ok > wynik.txt", folder));
      try
      {
        // Polecenie z README.
        Powloka($"cd {folderUslugi} && MONO_IOMAP=all mono-service -l:{plikBlokady} -d:. Dravodor.Harmonogram.exe");

        var stan = CzekajNaWynik(4006, id, 70);
        Assert.Equal(Stale.Wyzwalacze.Statusy.OK, stan.HWZ_STATUS);
        Assert.True(File.Exists(Path.Combine(folder, "wynik.txt")));
      }
      finally
      {
        Powloka($"kill $(cat {plikBlokady}); while [ -e {plikBlokady} ]; do sleep 0.2; done");
        UsunWyzwalacz(id);
      }
      var tekst = File.ReadAllText(log);
      Assert.Contains($"Wyzwalacz {id}: status {Stale.Wyzwalacze.Statusy.OK}", tekst);
      // The last log line must be the stop message, which shows the service shut down in order.
      Assert.EndsWith("Harmonogram zatrzymany", tekst.TrimEnd());
    }

    /// <summary>
    /// The command is wrapped in double quotes for bash -c, so it must not contain any of its own.
    /// WaitForExit returns when bash exits.
    /// </summary>
    private static void Powloka(string polecenie)
    {
      using (var p = Process.Start(new ProcessStartInfo("/bin/bash", $"-c \"{polecenie}\"") { UseShellExecute = false }))
        p.WaitForExit();
    }
  }
}
