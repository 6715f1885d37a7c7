using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace Dravodor.Harmonogram.Wspolne.Klasy
{

  /// <summary>
  /// The secure section is encrypted with the DPAPI provider, so the saved file can be decrypted
  /// only on the machine that encrypted it.
  /// </summary>
  public static class ConfigurationHelper
  {

    // Name of the configuration section
    public static readonly string SECURE_APP_SETTINGS = "secureAppSettings";

    /// <summary>
    /// Protects the specified application settings section.
    /// </summary>
    /// <param name="sectionName">The name of the configuration section.</param>
    public static void ProtectSection(string sectionName)
    {
      // Open the configuration.
      Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

      // Get the specified section from the configuration file.
      var applicationSettings = config.GetSection(sectionName);

      // GetSection returns null when the section is not declared in the config file.
      if (applicationSettings == null)
        throw new ApplicationException("Odczyt sekcji \"" + sectionName + "\" pliku konfiguracyjnego nie powiódł się.");

      // Protect the section by using the DpapiProtectedConfigurationProvider.
      if (!applicationSettings.SectionInformation.IsProtected)
        applicationSettings.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");

      // Save the application configuration file to disk.
      config.Save();

      // Reset the configuration manager
      ResetConfigMechanism();
    }

    /// <summary>
    /// Retrieves the application settings as a NameValueCollection
    /// object.
    /// </summary>
    /// <returns>NameValueCollection</returns>
    public static NameValueCollection SecureAppSettings
    {
      // Null when the section is missing or its handler does not yield a NameValueCollection.
      get { return ConfigurationManager.GetSection(SECURE_APP_SETTINGS) as NameValueCollection; }
    }

    // Helper method to ensure that the application settings will be
    // decrypted and read from the encrypted section.
    static private void ResetConfigMechanism()
    {
      // Clears private static state of ConfigurationManager so the next read reloads the file just
      // saved and decrypts the section. This relies on internal field names: Mono's
      // ConfigurationManager has only configSystem, whose cfg field caches the file, and .NET
      // Framework has the three fields below.
      var monoConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
      if (monoConfigSystem != null)
      {
        monoConfigSystem.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(monoConfigSystem, null);
        return;
      }

      typeof(ConfigurationManager)
          .GetField("s_initState", BindingFlags.NonPublic |
                                   BindingFlags.Static)
          .SetValue(null, 0);

      typeof(ConfigurationManager)
          .GetField("s_configSystem", BindingFlags.NonPublic |
                                      BindingFlags.Static)
          .SetValue(null, null);

      // First throws if ClientConfigPaths is not found in the assembly.
      typeof(ConfigurationManager).Assembly.GetTypes()
          .Where(x => x.FullName == "System.Configuration.ClientConfigPaths")
          .First()
          .GetField("s_current", BindingFlags.NonPublic |
                                 BindingFlags.Static)
          .SetValue(null, null);
    }
  }
}
