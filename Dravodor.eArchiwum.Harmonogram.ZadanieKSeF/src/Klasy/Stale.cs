/*
 * Method-name strings, each equal to its own field name through nameof; the method classes pass
 * them to the database log.
 */
namespace Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Klasy
{
	internal static class Stale
	{
		public static class Metody
		{
			public static string Ksef_Pobierz = nameof(Ksef_Pobierz);
			public static string Ksef_Wyslij = nameof(Ksef_Wyslij);
			public static string Ksef_SprawdzStatusSesji = nameof(Ksef_SprawdzStatusSesji);
			public static string Ksef_SprawdzStatusFaktur = nameof(Ksef_SprawdzStatusFaktur);
		}
	}
}
