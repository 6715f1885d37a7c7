/*
 * Declares the read-write string settings of a schedule: server, database, login and password, two
 * connection flags and the task search paths.
 */
namespace Dravodor.Harmonogram.Wspolne.Interfejsy
{
  public interface IParametryHarmonogramu
  {
    string Serwer { get; set; }
    string Baza { get; set; }
    string Uzytkownik { get; set; }
    string Haslo { get; set; }
    string IntegratedSecurity { get; set; }
    string TrustServerCertificate { get; set; }
    string SciezkiWyszukiwaniaZadan { get; set; }
  }
}
