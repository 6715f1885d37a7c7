using System.Xml.Serialization;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy
{
    /// <summary>
    /// Root element must be Konfig for the config file to deserialize into this class.
    /// </summary>
    [XmlRoot("Konfig")]
    public class PlikKonfigWlasny
    {
        /// <summary>
        /// sciezka po ktorej szukamy plikow do importu.
        /// </summary>
        public string PlikiDoImportu_Sciezka { get; set; }
    }
}
