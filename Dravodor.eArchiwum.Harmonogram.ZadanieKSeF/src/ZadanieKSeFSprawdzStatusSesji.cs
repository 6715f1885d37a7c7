using Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Klasy;
using Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Model.Metody;
using System.Threading.Tasks;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieKSeF
{
	/// <summary>
	/// Klasa obsługująca wykonywanie zadania uruchamiającego  <para/>
	/// 
	/// </summary>
	public class ZadanieKSeFSprawdzStatusSesji : ZadanieWzor
	{
		/// <summary>
		/// Runs the session status check to completion before returning to the scheduler.
		/// </summary>
		protected override async Task WykonajInternal()
		{
			var Klasa = new Ksef_SprawdzStatusSesji(_kontekstAplikacji);
			Klasa.Wykonaj();

			// Completes at once and exists to satisfy the async signature.
			await Task.Delay(0).ConfigureAwait(false);
		}
	}
}
