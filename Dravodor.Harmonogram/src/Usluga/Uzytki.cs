using System.Configuration;

namespace Dravodor.Harmonogram.Usluga
{
    class Uzytki
    {
        /// <summary>
        /// Zwraca nazwę usługi z pliku konfiguracyjnego
        /// </summary>
        /// <returns>Nazwa usługi</returns>
        public static string ZwrocNazweUslugiZPlikuConfig()
        {
            string serviceName = ConfigurationManager.AppSettings["ServiceName"];

            // A missing or empty ServiceName setting falls back to the default, so the service and
            // installer always get a non-empty name.
            if (string.IsNullOrEmpty(serviceName))
                serviceName = "Dravodor.Harmonogram.Usluga";

            return serviceName;
        }
    }
}
