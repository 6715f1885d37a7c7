namespace Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy
{
    /// <summary>
    /// Task-specific settings, filled from PlikKonfigWlasny and checked before use.
    /// </summary>
    public class KonfigWlasny
    {
        /// <summary>
        /// sciezka po ktorej szukamy plikow do importu.
        /// </summary>
        public string PlikiDoImportu_Sciezka { get; set; }
    }
}
