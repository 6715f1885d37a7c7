using System;

namespace Dravodor.Harmonogram.Wspolne.Klasy
{
  /// <summary>
  /// Numer tygodnia wg ISO 8601 (tydzień zaczyna się w poniedziałek, pierwszy tydzień roku zawiera czwartek).
  /// </summary>
  public static class ISOWeek
  {
    public static int GetWeekOfYear(DateTime date)
    {
      // Czwartek tego samego tygodnia wyznacza rok i numer tygodnia.
      int dzienTygodnia = ((int)date.DayOfWeek + 6) % 7;
      var czwartek = date.Date.AddDays(3 - dzienTygodnia);
      return (czwartek.DayOfYear - 1) / 7 + 1;
    }
  }
}
