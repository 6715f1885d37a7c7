using System;

namespace Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL
{
    /// <summary>
    /// Wiersz zwracany przez procedurę: jedna właściwość na kolumnę.
    /// </summary>
    public abstract class Dana
    {
        public abstract String WartoscKlucza();
    }
}
