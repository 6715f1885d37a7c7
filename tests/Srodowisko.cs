using Xunit;

// Testy korzystają ze wspólnej bazy i serwerów z stubs/, więc biegną po kolei.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravodor.Testy
{
  /// <summary>
  /// Adresy serwerów, które tests/run.sh uruchamia przed testami.
  /// </summary>
  public static class Srodowisko
  {
    public const string Serwer = "127.0.0.1,14333";
    public const string Baza = "Harmonogram";
    public const string Uzytkownik = "sa";
    public const string Haslo = "haslo";
  }
}
