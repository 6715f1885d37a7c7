/*
 * Scheduler task that runs the automatic KSeF send, blocking inside WykonajInternal until it
 * finishes.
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
	public class ZadanieKSeFWyslij : ZadanieWzor
	{
		protected override async Task WykonajInternal()
		{
			var metoda = new Ksef_Wyslij(_kontekstAplikacji);
			metoda.Wykonaj();

			// A completed zero delay, so the await does not yield.
			await Task.Delay(0).ConfigureAwait(false);
		}
	}
}
