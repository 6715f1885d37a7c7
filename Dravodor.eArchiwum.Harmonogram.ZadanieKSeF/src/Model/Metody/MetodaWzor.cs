/*
 * Base for the KSeF method classes. It caches the context's logs and config at construction. It
 * also supplies a connection factory and a logging callback to hand to the KSeF library.
 */
using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;
using Dravodor.eArchiwum.Zadania.Wspolne.Uzytki;
using System.Data.SqlClient;
using System.Threading;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieKSeF.Model.Metody
{
	internal class MetodaWzor
	{
		protected readonly KontekstAplikacji _kontekstAplikacji;
		protected readonly LogBaza _LogBaza;
		protected readonly LogPlik _LogPlik;
		protected readonly Konfig _Konfig;
		protected readonly DAL _dal;

		public MetodaWzor(KontekstAplikacji kontekstAplikacji)
		{
			_kontekstAplikacji = kontekstAplikacji;
			// Copied once, so the context's logs must already exist when a method object is
			// constructed.
			_LogBaza = _kontekstAplikacji.LogBaza;
			_LogPlik = _kontekstAplikacji.LogPlik;
			_Konfig = _kontekstAplikacji.Konfig;
			_dal = new DAL(kontekstAplikacji);
		}

		protected SqlConnection UtworzConnection(int idFirmyLog)
		{
			return _dal.UtworzConn(_Konfig.IdUzytkownika, idFirmyLog);
		}

		protected void Loguj_MetodaDoPrzekazania(string s)
		{
			// Prefixes the managed thread id, e.g. "(7) text".
			_LogPlik.Loguj($"({Thread.CurrentThread.ManagedThreadId}) {s}");
		}
	}
}
