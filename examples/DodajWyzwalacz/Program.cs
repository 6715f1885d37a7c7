using Dravodor.Harmonogram.DAL;
using Dravodor.Harmonogram.Wspolne.Klasy;
using System;

namespace Dravodor.Harmonogram.Przyklady
{
  /// <summary>
  /// Przykład programu zarządzającego harmonogramem: dodaje wyzwalacz zadania wskazanego nazwą
  /// (codziennie o podanej godzinie) i wypisuje listę monitorowania.
  /// Użycie: DodajWyzwalacz serwer baza użytkownik hasło nazwaZadania idFirmy godzina [nazwa=wartość ...]
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      // Arguments 0 to 6 are required. Anything from index 7 on is a task parameter.
      if (args.Length < 7)
      {
        Console.WriteLine("Użycie: DodajWyzwalacz serwer baza użytkownik hasło nazwaZadania idFirmy godzina [nazwa=wartość ...]");
        return 1;
      }

      var parametryHarmonogramu = new ParametryHarmonogramu { Serwer = args[0], Baza = args[1], Uzytkownik = args[2], Haslo = args[3] };
      var idFirmy = int.Parse(args[5]);

      // The start date of today becomes the trigger's StartAt when the scheduler plans it.
      var konfiguracja = new KonfiguracjaWyzwalacza { DATA_ROZPOCZECIA = DateTime.Today, WYBRANE_GODZINY = true };
      // The hour picks a property by name, so "7" sets G_07. A name with no such property makes
      // SetValue fail on null.
      typeof(KonfiguracjaWyzwalacza).GetProperty($"G_{int.Parse(args[6]):00}").SetValue(konfiguracja, true);

      string parametryZadania = null;
      if (args.Length > 7)
      {
        var parametry = new Parametry();
        for (int i = 7; i < args.Length; i++)
        {
          // Splits at the first '=' only: "a=b=c" gives name "a" and value "b=c". No '=' gives an
          // empty value.
          var p = args[i].Split(new[] { '=' }, 2);
          parametry.Dodaj(p[0], p.Length > 1 ? p[1] : "");
        }
        parametryZadania = parametry.ExtObjToXml();
      }

      using (var dal = new HarmonogramDAL(parametryHarmonogramu))
      {
        var zadanie = dal.ZwrocZadanieWgNazwy(args[4]);
        if (zadanie == null)
        {
          Console.WriteLine($"Nie ma zadania {args[4]}");
          return 2;
        }

        // parametryZadania is null when no task parameters were given.
        dal.WyzwalaczDodaj(zadanie.HSZ_ID_HARM_S_ZADAN, idFirmy, true, konfiguracja.ExtObjToXml(), konfiguracja.ZwrocOpis(), parametryZadania, 0, out int? idWyzwalacza);
        Console.WriteLine($"Dodano wyzwalacz {idWyzwalacza} zadania {zadanie.HSZ_NAZWA_ZADANIA}: {konfiguracja.ZwrocOpis()}");

        foreach (var w in dal.MonitoringLista(idFirmy))
          Console.WriteLine($"{w.HWZ_ID_HARM_WYZWALACZE_ZADAN}\t{w.HSZ_NAZWA_ZADANIA}\t{(w.HWZ_CZY_AKTYWNY ? "aktywny" : "nieaktywny")}\t{w.STATUS_OPIS}\t{w.HWZ_OPIS_WYZWALACZA}");
      }
      return 0;
    }
  }
}
