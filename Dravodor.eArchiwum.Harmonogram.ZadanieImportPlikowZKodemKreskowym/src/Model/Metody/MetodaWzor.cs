/*
 * Gives import methods a base that copies the database log, file log and configuration out of the
 * shared application context, and creates its own data access object. The references are copied
 * once, at construction. So the context must already hold them when a method object is built, as
 * ZadanieWzor ensures before WykonajInternal.
 */
using Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Uzytki;
using Dravodor.eArchiwum.PlikiOczekujaceZKodem;
using System.Data.SqlClient;
using System.Threading;
using static Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Klasy.Stale;
using eArchZadaniaWspolne = Dravodor.eArchiwum.Zadania.Wspolne;

namespace Dravodor.eArchiwum.Harmonogram.ZadanieImportPlikowZKodemKreskowym.Model.Metody
{
    internal class MetodaWzor
    {
        protected readonly eArchZadaniaWspolne.Klasy.KontekstAplikacji _kontekstAplikacji;
        protected readonly eArchZadaniaWspolne.Model.DAL.LogBaza _LogBaza;
        protected readonly eArchZadaniaWspolne.Uzytki.LogPlik _LogPlik;
        protected readonly eArchZadaniaWspolne.Klasy.Konfig _Konfig;
        protected readonly eArchZadaniaWspolne.Model.DAL.DAL _dal;

        public MetodaWzor(eArchZadaniaWspolne.Klasy.KontekstAplikacji kontekstAplikacji)
        {
            _kontekstAplikacji = kontekstAplikacji;
            _LogBaza = _kontekstAplikacji.LogBaza;
            _LogPlik = _kontekstAplikacji.LogPlik;
            _Konfig = _kontekstAplikacji.Konfig;

            _dal = new eArchZadaniaWspolne.Model.DAL.DAL(kontekstAplikacji);
        }

        protected SqlConnection UtworzConnection(int idFirmyLog)
        {
            return _dal.UtworzConn(_Konfig.IdUzytkownika, idFirmyLog);
        }

        protected void Loguj_MetodaDoPrzekazania(string s)
        {
            // Prefixes each line with the managed thread id, for example "(7) text", so lines from
            // different threads can be told apart.
            _LogPlik.Loguj($"({Thread.CurrentThread.ManagedThreadId}) {s}");
        }
    }
}
