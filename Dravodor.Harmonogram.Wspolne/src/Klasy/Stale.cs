/*
 * Holds fixed strings shared across the schedule: date format patterns, the name, type name and
 * parameter keys of the program-launching task, and one-letter codes for trigger statuses and
 * parameter requirement levels.
 */
namespace Dravodor.Harmonogram.Wspolne.Klasy
{
  public static class Stale
  {
    public static class Daty
    {
      /// <summary>
      /// These are custom .NET format patterns, and HH is a 24-hour clock, so 2:05 PM prints as
      /// 14:05:00.
      /// </summary>
      public static readonly string FORMAT_DATA = "yyyy-MM-dd";
      public static readonly string FORMAT_DATA_CZAS = "yyyy-MM-dd HH:mm:ss";
    }

    public static class Zadania
    {
      public static class UruchomProgram
      {
        public static readonly string NazwaZadania = "UruchomProgram";
        /// <summary>
        /// This is a namespace-qualified name in the form ZnajdzTypZadaniaWgNazwyAsync compares
        /// with Type.FullName.
        /// </summary>
        public static readonly string NazwaKlasy = "Dravodor.Harmonogram.Zadanie.UruchomProgram.ZadanieUruchomProgram";

        public static class NazwyParametrowZadania
        {
          public static readonly string Program = "Program";
          public static readonly string Parametry = "Parametry";
          public static readonly string FolderRoboczy = "FolderRoboczy";
        }
      }
    }

    public static class Wyzwalacze
    {
      public static class Statusy
      {
        public static readonly string OK = "O";
        public static readonly string BLAD = "B";
        public static readonly string URUCHOMIONY = "U";
      }

      public static class ParametryWymaganeOpcjonalne
      {
        /// <summary>
        /// "O" also means Statusy.OK, so a code only makes sense within its group.
        /// </summary>
        public static readonly string Wymagane = "W";
        public static readonly string Opcjonalne = "O";
        public static readonly string NieUzywane = "N";
      }
    }
  }
}
