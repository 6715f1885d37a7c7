/*
 * Row type for the binary data insert result, whose key is ID_DANE_BIN as text.
 */
using System;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;

namespace Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL.Dane
{
    public class DANE_BIN_DODAJ : Dana
    {
        private String _ID_str;

        public Int32? ID_DANE_BIN { get; set; }

        public override String WartoscKlucza()
        {
            // Cached on the first call; a null id gives an empty string, and later changes to the
            // id are not seen.
            if (_ID_str == null)
            {
                _ID_str = ID_DANE_BIN.ToString();
            }
            return _ID_str;
        }
    }
}
