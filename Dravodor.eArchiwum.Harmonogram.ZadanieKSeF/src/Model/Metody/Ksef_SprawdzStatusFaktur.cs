/*
 * Method object built on the shared context; its Wykonaj has an empty body and returns at once.
 */
using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Model.Metody
{
	internal class Ksef_SprawdzStatusFaktur : MetodaWzor
	{
		public Ksef_SprawdzStatusFaktur(KontekstAplikacji kontekstAplikacji) : base(kontekstAplikacji)
		{
		}

		public void Wykonaj()
		{
		}
	}
}
