using Dravodor.Harmonogram.Wspolne.Interfejsy;

namespace Dravodor.Harmonogram.Wspolne.Klasy
{
  /// <summary>
  /// All values are raw config strings, null when the key is missing. Uzytkownik and Haslo come
  /// from the encrypted section, the others from appSettings. IntegratedSecurity and
  /// TrustServerCertificate are not parsed here.
  /// </summary>
  public class ParametryHarmonogramu : IParametryHarmonogramu
  {
    /// <summary>
    /// Serwer, na którym zainstalowana jest baza danych Harmonogramu
    /// </summary>
    public string Serwer { get; set; }

    /// <summary>
    /// Baza danych Harmonogramu
    /// </summary>
    public string Baza { get; set; }

    /// <summary>
    /// Identyfikator logowania (synamiczny parametr)
    /// </summary>
    public string Uzytkownik { get; set; }

    /// <summary>
    ///  Hasło do identyfikatora logowania (synamiczny parametr)
    /// </summary>
    public string Haslo { get; set; }


    /// <summary>
    ///  True lub False albo brak wartości (statyczny parametr przekazywany do łańcuchów połączeniowych przez XSD)
    /// </summary>
    public string IntegratedSecurity { get; set; }

    /// <summary>
    ///  True lub False albo brak wartości (statyczny parametr przekazywany do łańcuchów połączeniowych przez XSD)
    /// </summary>
    public string TrustServerCertificate { get; set; }

    /// <summary>
    ///  Parametr SciezkiWyszukiwaniaZadan, określa miejsca, gdzie zaczynamy szukać plików wykonywalnych
    /// </summary>
    public string SciezkiWyszukiwaniaZadan { get; set; }

  }
}
