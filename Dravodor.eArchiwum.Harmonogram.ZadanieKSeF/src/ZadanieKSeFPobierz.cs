/*
 * Scheduler task that runs the KSeF download method synchronously within WykonajInternal.
 */
using Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Klasy;
using Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Model.Metody;
using System.Threading.Tasks;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieKSeF
{
	/// <summary>
	/// metoda obsługująca wykonywanie zadania uruchamiającego  <para/>
	/// 
	/// </summary>
	public class ZadanieKSeFPobierz : ZadanieWzor
	{
		protected override async Task WykonajInternal()
		{
			var metoda = new Ksef_Pobierz(_kontekstAplikacji);
			metoda.Wykonaj();

			// Task.Delay(0) is already complete, so the await resumes at once and the whole method
			// runs synchronously.
			await Task.Delay(0).ConfigureAwait(false);
		}
	}
}
