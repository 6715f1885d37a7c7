using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL
{
    /// <summary>
    /// Log zadania w bazie (tabela ZADANIA_LOG): start, koniec i błędy metod.
    /// </summary>
    public class LogBaza : DAL
    {
        public LogBaza(KontekstAplikacji kontekstAplikacji) : base(kontekstAplikacji)
        {
        }

        public void Loguj(string metoda, string komunikat)
        {
            // P_TYP is "I" for information and "B" for errors.
            Dodaj(metoda, "I", komunikat, null);
        }

        public void LogujBlad(string metoda, Exception ex)
        {
            // The message is the whole chain, for example "A ==> B". The details hold ToString()
            // with the stack traces.
            LogujBlad(metoda, ex.ExtZwrocWyjatki(), ex.ToString());
        }

        public void LogujBlad(string metoda, string komunikat, string szczegoly)
        {
            Dodaj(metoda, "B", komunikat, szczegoly);
        }

        private void Dodaj(string metoda, string typ, string komunikat, string szczegoly)
        {
            var lParam = new List<SqlParameter>();
            lParam.Add(new SqlParameter("@P_METODA", metoda));
            lParam.Add(new SqlParameter("@P_TYP", typ));
            lParam.Add(new SqlParameter("@P_KOMUNIKAT", komunikat));
            // Loguj passes a null szczegoly as a C# null, not DBNull.Value, and ADO.NET then sends
            // no value for that parameter.
            lParam.Add(new SqlParameter("@P_SZCZEGOLY", szczegoly));
            lParam.Add(new SqlParameter("@P_ID_UZYTKOWNIKA", _kontekstAplikacji.Konfig.IdUzytkownika));
            lParam.Add(new SqlParameter("@P_ID_FIRMY", _kontekstAplikacji.Konfig.IdFirmy));

            ExecuteNonQuery("ZADANIA_LOG_DODAJ", false, lParam, null, null, false);
        }
    }
}
