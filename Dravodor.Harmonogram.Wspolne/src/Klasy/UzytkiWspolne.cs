/*
 * Finds and instantiates schedule task classes by full type name, and adds calendar helpers.
 * UtworzObiektZadaniaWgNazwyKlasy hands the lookup to ZnajdzTypZadaniaWgNazwyAsync. That method
 * tries Type.GetType first and otherwise scans Zadanie*.dll files in the folders returned by
 * ZwrocSciezkiWyszukiwaniaZadan, logging load problems through the optional callback.
 * OstatniDzienMiesiaca builds on DzienRoboczy and IsEvenWeek builds on WeekOfYear, and the class
 * keeps no state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dravodor.Harmonogram.Wspolne.Klasy
{
  public class UzytkiWspolne
  {
    public async Task<Harmonogram.Interfejsy.IHarmonogramZadanie> UtworzObiektZadaniaWgNazwyKlasy(string nazwaKlasyZadania, Action<string> logujAction, string sciezkiWyszukiwaniaZadan)
    {
      var typZadania = await ZnajdzTypZadaniaWgNazwyAsync(nazwaKlasyZadania, logujAction, sciezkiWyszukiwaniaZadan);
      // Activator.CreateInstance needs a public parameterless constructor. A type found by
      // Type.GetType skips the interface check, so this cast can throw InvalidCastException.
      return (Harmonogram.Interfejsy.IHarmonogramZadanie)Activator.CreateInstance(typZadania);
    }

    public async Task<Type> ZnajdzTypZadaniaWgNazwyAsync(string nazwaKlasyZadania, Action<string> logujAction, string sciezkiWyszukiwaniaZadan)
    {
      // Pobranie typu zadania na podstawie nazwy klasy
      Type zadanieType = Type.GetType(nazwaKlasyZadania);

      if (zadanieType == null)
      {
        // Pobranie folderów do przeszukania
        var foldersToSearch = ZwrocSciezkiWyszukiwaniaZadan(sciezkiWyszukiwaniaZadan);

        // Przeszukiwanie folderów w poszukiwaniu DLL
        foreach (var folder in foldersToSearch)
        {
          if (Directory.Exists(folder))
          {
            // Subfolders are included, and only files whose names start with Zadanie are tried.
            var dllFiles = Directory.GetFiles(folder, "Zadanie*.dll", System.IO.SearchOption.AllDirectories);
            foreach (var dllFile in dllFiles)
            {
              try
              {
                // Ładuj DLL i szukaj klasy
                var assembly = Assembly.LoadFrom(dllFile);

                // GetTypes can throw ReflectionTypeLoadException when dependencies are missing;
                // the catch logs it and moves to the next file. The FullName match is exact and
                // case-sensitive.
                var type = assembly.GetTypes().FirstOrDefault(t =>
                typeof(Harmonogram.Interfejsy.IHarmonogramZadanie).IsAssignableFrom(t) //Interfejs, który klasa powinna implementować
                   && !t.IsAbstract && !t.IsInterface
                   && t.FullName.Equals(nazwaKlasyZadania)); //nazwa klasy w pliku dll

                // A DLL match returns here without setting zadanieType, so the later null check
                // only reflects the Type.GetType result.
                if (type != null)
                {
                  // Zwracamy pierwszy znaleziony typ
                  return type;
                }
              }
              catch (Exception ex)
              {
                // Logowanie błędu przy problemach z DLL
                logujAction?.Invoke($"Błąd podczas przetwarzania pliku DLL: {dllFile}. Szczegóły: {ex.Message}");
              }
            }

          }
          else
          {
            logujAction?.Invoke($"Folder {folder} nie istnieje.");
          }
        }
      }

      if (zadanieType == null)
      {
        await Task.Delay(0);
        throw new Exception($"Nie znaleziono DLL dla zadania: '{nazwaKlasyZadania}'");
      }

      return zadanieType;
    }

    private IList<string> ZwrocSciezkiWyszukiwaniaZadan(string sciezkiWyszukiwaniaZadan)
    {
      var folderyUzytkownika = new List<string>();

      //aktualna ścieżka
      folderyUzytkownika.Add(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

      //ze zmiennych srodowiska
      if (!sciezkiWyszukiwaniaZadan.ExtIsNullOrWhitespace())
      {
        // Entries are separated by semicolons. Relative entries resolve against the current
        // working directory, and folders that do not exist are dropped without logging.
        foreach (var folder in sciezkiWyszukiwaniaZadan.Split(';'))
        {
          if (folder.ExtIsNullOrWhitespace())
          {
            continue;
          }
          var folderFull = Path.GetFullPath(folder);
          if (!folderFull.ExtIsNullOrWhitespace() && Directory.Exists(folderFull))
          {
            folderyUzytkownika.Add(folderFull);
          }
        }
      }

      return folderyUzytkownika;
    }

    public bool DzienRoboczy(DateTime dt)
    {
      return dt.DayOfWeek != DayOfWeek.Sunday && dt.DayOfWeek != DayOfWeek.Saturday;
    }

    /// <summary>
    /// Walks back from the month's last day to the first day of the requested kind. For February
    /// 2025, whose 28th is a Friday, true returns the 28th and false returns Sunday the 23rd. The
    /// time of dt is dropped.
    /// </summary>
    public DateTime OstatniDzienMiesiaca(DateTime dt, bool dzienRoboczy)
    {
      int year = dt.Year;
      int month = dt.Month;

      // dni miesiąca od ostatniego do pierwszego, aż do dnia o żądanym rodzaju
      for (int day = DateTime.DaysInMonth(year, month); day > 0; day--)
      {
        var biezacaDT = new DateTime(year, month, day);
        if (DzienRoboczy(biezacaDT) == dzienRoboczy)
        {
          return biezacaDT;
        }
      }

      // pierwszy dzień
      return new DateTime(year, month, 1);
    }
    public int WeekOfYear(DateTime dt)
    {
      return ISOWeek.GetWeekOfYear(dt);
    }
    /// <summary>
    /// ISO weeks run from 1 to 53, so after a 53-week year, week 53 and week 1 are both odd.
    /// </summary>
    public bool IsEvenWeek(DateTime dt)
    {
      return (this.WeekOfYear(dt) % 2) == 0;
    }

    public string ZwrocSciezkeAplikacji()
    {
      return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }
  }
}
