/*
 * Gathers the scheduler's settings: first it encrypts the secure settings section if needed, then
 * reads plain values from appSettings and the login and password from the secure section.
 */
using Dravodor.Harmonogram.Wspolne.Interfejsy;
using Dravodor.Harmonogram.Wspolne.Klasy;
using System.Configuration;

namespace Dravodor.Harmonogram.Wspolne.Providers
{
  public class ParametryHarmonogramuProvider
  {
    public IParametryHarmonogramu OdczytajParametryHarmonogramu()
    {
      // Runs before the reads because ProtectSection saves the file and resets the configuration
      // cache; it throws ApplicationException when the section is missing.
      ConfigurationHelper.ProtectSection(ConfigurationHelper.SECURE_APP_SETTINGS);

      return new ParametryHarmonogramu()
      {
        Serwer = ConfigurationManager.AppSettings["Serwer"],
        Baza = ConfigurationManager.AppSettings["Baza"],
        Uzytkownik = ConfigurationHelper.SecureAppSettings["Uzytkownik"],
        Haslo = ConfigurationHelper.SecureAppSettings["Haslo"],
        IntegratedSecurity = ConfigurationManager.AppSettings["IntegratedSecurity"],
        TrustServerCertificate = ConfigurationManager.AppSettings["TrustServerCertificate"],
        SciezkiWyszukiwaniaZadan = ConfigurationManager.AppSettings["SciezkiWyszukiwaniaZadan"]
      };
    }
  }
}
