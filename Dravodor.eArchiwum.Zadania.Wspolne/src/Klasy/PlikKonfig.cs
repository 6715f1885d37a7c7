using System.Xml.Serialization;

namespace Dravodor.eArchiwum.Zadania.Wspolne.Klasy
{
    /// <summary>
    /// Wspólna część pliku konfiguracji zadania (element główny Konfig).
    /// </summary>
    [XmlRoot("Konfig")]
    public class PlikKonfig
    {
        public string LoginZadania { get; set; }
        public bool CzyPelnyLog { get; set; }
        public string ProxyAdres { get; set; }
    }
}
