/*
 * Scheduled task entry point that runs the mail download synchronously. Poczta_Pobierz.Wykonaj
 * blocks until every mailbox is processed, and the awaited Task.Delay(0) is already complete, so
 * WykonajInternal returns finished.
 */
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Klasy;
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.Metody;
using Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy;
using System;
using System.Threading.Tasks;

namespace Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz
{
    public class ZadaniePocztaPobierz : ZadanieWzor
    {
        protected override async Task WykonajInternal()
        {
            Poczta_Pobierz metoda = new Poczta_Pobierz(_kontekstAplikacji);
            metoda.Wykonaj();

            await Task.Delay(0).ConfigureAwait(false);
        }
    }
}
