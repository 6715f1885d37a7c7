/*
 * Row type for the list of mailboxes to download, holding connection and login columns and keyed
 * by POS_ID_POCZTA_SKRZYNKI.
 */
using System;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;

namespace Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL.Dane
{
    public class POCZTA_SKRZYNKI_DO_POBRANIA_LISTA : Dana
    {
        private String _ID_str;

        public String PSW_NAZWA { get; set; }
        public String POS_NAZWA { get; set; }
        public String PSW_ADRES { get; set; }
        public Int32? PSW_PORT { get; set; }
        public String POS_LOGIN { get; set; }
        public String POS_HASLO { get; set; }
        public Int32? POS_ID_POCZTA_SKRZYNKI { get; set; }

        public override String WartoscKlucza()
        {
            // The id's text is built once and cached; a null id gives an empty string, and id 12
            // gives "12".
            if (_ID_str == null)
            {
                _ID_str = POS_ID_POCZTA_SKRZYNKI.ToString();
            }
            return _ID_str;
        }
    }
}
