/*
 * Scheduler task that runs the KSeF session-status check synchronously inside WykonajInternal.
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
	public class ZadanieKSeFSprawdzStatusSesji : ZadanieWzor
	{
		protected override async Task WykonajInternal()
		{
			var metoda = new Ksef_SprawdzStatusSesji(_kontekstAplikacji);
			metoda.Wykonaj();

			// The zero delay is already completed, so the await continues immediately on the same
			// thread.
			await Task.Delay(0).ConfigureAwait(false);
		}
	}
}
