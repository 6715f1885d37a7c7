/*
 * Row type for the file format list, with id, name, description and extension columns, keyed by
 * ID_S_FORMATOW_PLIKOW.
 */
using System;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;

namespace Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL.Dane
{
    public class S_FORMATOW_PLIKOW_LISTA : Dana
    {
        private String _ID_str;

        public String ID_S_FORMATOW_PLIKOW { get; set; }
        public String NAZWA { get; set; }
        public String OPIS { get; set; }
        public String ROZSZERZENIA { get; set; }

        public override String WartoscKlucza()
        {
            // The id is already a string, so ToString returns its own value, which is cached after
            // the first call.
            if (_ID_str == null)
            {
                _ID_str = ID_S_FORMATOW_PLIKOW.ToString();
            }
            return _ID_str;
        }
    }
}
