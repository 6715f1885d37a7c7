/*
 * Scheduler task whose WykonajInternal runs Ksef_SprawdzStatusSesji, the session-status check,
 * blocking until it ends.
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
	public class ZadanieKSeFSprawdzStatusFaktur : ZadanieWzor
	{
		protected override async Task WykonajInternal()
		{
			var metoda = new Ksef_SprawdzStatusSesji(_kontekstAplikacji);
			metoda.Wykonaj();

			// Awaiting an already completed delay adds no wait and no thread switch.
			await Task.Delay(0).ConfigureAwait(false);
		}
	}
}
