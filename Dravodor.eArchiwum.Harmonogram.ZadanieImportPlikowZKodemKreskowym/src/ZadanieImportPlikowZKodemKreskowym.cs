/*
 * Connects the scheduler to the barcode file import. The base class prepares the context, then
 * WykonajInternal runs the synchronous import over it.
 */
using Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy;
using Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Uzytki;
using System.Threading.Tasks;

using Model = Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Model;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym
{
    public class ZadanieImportPlikowZKodemKreskowym : ZadanieWzor
    {
        protected override async Task WykonajInternal()
        {
            var metoda = new Model.Metody.ImportPlikowZKodemKreskowym(_kontekstAplikacji);
            metoda.Wykonaj();

            // The import above has already finished here, and this only gives the async method an
            // await.
            await Task.Delay(0);
        }
    }
}
