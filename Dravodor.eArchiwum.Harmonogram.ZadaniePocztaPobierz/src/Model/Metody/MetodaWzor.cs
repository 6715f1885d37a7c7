/*
 * Base for the task's method classes. The constructor takes the database log, file log and
 * configuration from the application context and creates one DAL_PocztaPobierz. Derived classes
 * share these through the protected fields.
 */
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL;
using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;
using Dravodor.eArchiwum.Zadania.Wspolne.Uzytki;
using System.Data.SqlClient;

namespace Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.Metody
{
    internal class MetodaWzor
    {
        protected readonly KontekstAplikacji _kontekstAplikacji;
        protected readonly LogBaza _LogBaza;
        protected readonly LogPlik _LogPlik;
        protected readonly Konfig _Konfig;
        protected readonly DAL_PocztaPobierz _dal;
        public MetodaWzor(KontekstAplikacji kontekstAplikacji)
        {
            _kontekstAplikacji = kontekstAplikacji;
            _LogBaza = _kontekstAplikacji.LogBaza;
            _LogPlik = _kontekstAplikacji.LogPlik;
            _Konfig = _kontekstAplikacji.Konfig;
            _dal = new DAL_PocztaPobierz(kontekstAplikacji);
        }

        /// <summary>
        /// Passes the configured user id and the given idFirmyLog to the DAL, unlike the null, null
        /// connections that Poczta_Pobierz opens directly.
        /// </summary>
        protected SqlConnection UtworzConnection(int idFirmyLog)
        {
            return _dal.UtworzConn(_Konfig.IdUzytkownika, idFirmyLog);
        }

        protected void Loguj_MetodaDoPrzekazania(string s)
        {
            // Prefixes the managed thread id, e.g. "(7) text", so that lines written by different
            // threads can be told apart in the file log.
            _LogPlik.Loguj(string.Format("({0}) {1}", System.Threading.Thread.CurrentThread.ManagedThreadId, s));
        }
    }
}
