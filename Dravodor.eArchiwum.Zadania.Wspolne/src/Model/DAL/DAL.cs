using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL
{
    /// <summary>
    /// Wywołania procedur składowanych bazy, z połączeniem zbudowanym z konfiguracji zadania.
    /// </summary>
    public class DAL
    {
        protected readonly KontekstAplikacji _kontekstAplikacji;

        public DAL(KontekstAplikacji kontekstAplikacji)
        {
            _kontekstAplikacji = kontekstAplikacji;
        }

        /// <summary>
        /// Nieotwarte połączenie; użytkownik i firma, gdy podane, trafiają do nazwy aplikacji sesji.
        /// </summary>
        public SqlConnection UtworzConn(int? idUzytkownika = null, int? idFirmy = null)
        {
            var konfig = _kontekstAplikacji.Konfig;
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = konfig.Serwer;
            builder.InitialCatalog = konfig.Baza;
            builder.IntegratedSecurity = konfig.IntegratedSecurity;
            if (!konfig.IntegratedSecurity)
            {
                builder.UserID = konfig.Uzytkownik;
                builder.Password = konfig.Haslo;
            }
            builder.TrustServerCertificate = konfig.TrustServerCertificate;
            builder.ApplicationName = "Zadania"
                + (idUzytkownika != null ? ";IdUzytkownika=" + idUzytkownika : "")
                + (idFirmy != null ? ";IdFirmy=" + idFirmy : "");
            // Bez puli: zamknięcie połączenia kończy sesję, a z nią jej tabele tymczasowe (locki).
            builder.Pooling = false;

            return new SqlConnection(builder.ConnectionString);
        }

        /// <summary>
        /// Procedura zwracająca wiersze; czyZwraca = false wykonuje ją bez czytania wierszy.
        /// Bez połączenia i transakcji używa własnego połączenia (we własnej transakcji, gdy wTransakcji).
        /// </summary>
        protected IList<T> ExecuteReader<T>(string nazwaFunkcji, bool czyZwraca, List<SqlParameter> lParam, SqlConnection sqlConn, SqlTransaction sqlTran, bool wTransakcji) where T : new()
        {
            var lista = new List<T>();
            Wykonaj(nazwaFunkcji, lParam, sqlConn, sqlTran, wTransakcji, cmd =>
            {
                if (!czyZwraca)
                {
                    cmd.ExecuteNonQuery();
                    return;
                }
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        lista.Add(MapujWiersz<T>(dr));
                    }
                }
            });
            return lista;
        }

        /// <summary>
        /// Procedura bez wierszy; wartości parametrów wyjściowych wracają w lParam.
        /// </summary>
        protected void ExecuteNonQuery(string nazwaFunkcji, bool czyZwraca, List<SqlParameter> lParam, SqlConnection sqlConn, SqlTransaction sqlTran, bool wTransakcji)
        {
            Wykonaj(nazwaFunkcji, lParam, sqlConn, sqlTran, wTransakcji, cmd => cmd.ExecuteNonQuery());
        }

        private void Wykonaj(string nazwaFunkcji, List<SqlParameter> lParam, SqlConnection sqlConn, SqlTransaction sqlTran, bool wTransakcji, Action<SqlCommand> wykonanie)
        {
            var wlasnePolaczenie = sqlConn == null;
            var conn = sqlConn ?? UtworzConn(_kontekstAplikacji.Konfig.IdUzytkownika, _kontekstAplikacji.Konfig.IdFirmy);
            var otwarte = conn.State == ConnectionState.Closed;
            try
            {
                if (otwarte)
                    conn.Open();

                var tran = sqlTran ?? (wTransakcji ? conn.BeginTransaction() : null);
                using (var cmd = new SqlCommand(nazwaFunkcji, conn, tran))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 600;
                    foreach (var par in lParam)
                    {
                        // Null jest wysyłany jako SQL NULL, tak jak w HarmonogramDAL.
                        if (par.Value == null)
                            par.Value = DBNull.Value;
                        cmd.Parameters.Add(par);
                    }

                    wykonanie(cmd);
                    // Parametry wracają do listy wywołującego, więc odpinamy je od polecenia.
                    cmd.Parameters.Clear();
                }

                if (sqlTran == null && tran != null)
                    tran.Commit();
            }
            finally
            {
                if (wlasnePolaczenie)
                    conn.Dispose();
                else if (otwarte)
                    conn.Close();
            }
        }

        /// <summary>
        /// Mapuje bieżący wiersz na T po nazwach właściwości, jak HarmonogramDAL.
        /// </summary>
        private T MapujWiersz<T>(IDataReader dr) where T : new()
        {
            var obj = new T();
            foreach (PropertyInfo prop in typeof(T).GetProperties())
            {
                object val;
                try
                {
                    val = dr[prop.Name];
                }
                catch (IndexOutOfRangeException)
                {
                    throw new Exception($"Brak pola '{prop.Name}' w zwróconych danych");
                }
                if (!object.Equals(val, DBNull.Value))
                {
                    prop.SetValue(obj, val, null);
                }
            }
            return obj;
        }

        /// <summary>
        /// Dane potrzebne przy starcie zadania: użytkownik zadania i ustawienia z bazy.
        /// </summary>
        public class ProcesUruchamiania : DAL
        {
            public ProcesUruchamiania(KontekstAplikacji kontekstAplikacji) : base(kontekstAplikacji)
            {
            }

            /// <summary>
            /// Id użytkownika o podanym loginie; null, gdy takiego nie ma.
            /// </summary>
            public int? ZwrocIdUzytkownika(SqlConnection sqlConn, string login)
            {
                var lParam = new List<SqlParameter>();
                lParam.Add(new SqlParameter("@P_LOGIN", login));
                lParam.Add(new SqlParameter("@O_ID_UZYTKOWNIKA", SqlDbType.Int) { Direction = ParameterDirection.Output });

                ExecuteNonQuery("UZYTKOWNICY_ZWROC_ID", true, lParam, sqlConn, null, false);

                var wynik = lParam[1].Value;
                return wynik == DBNull.Value ? null : (int?)Convert.ToInt32(wynik);
            }

            /// <summary>
            /// Wartość ustawienia o podanej nazwie; null, gdy go nie ma.
            /// </summary>
            public string Konfig(string nazwa)
            {
                var lParam = new List<SqlParameter>();
                lParam.Add(new SqlParameter("@P_NAZWA", nazwa));
                lParam.Add(new SqlParameter("@O_WARTOSC", SqlDbType.VarChar, 1000) { Direction = ParameterDirection.Output });

                ExecuteNonQuery("KONFIG_ZWROC", true, lParam, null, null, false);

                var wynik = lParam[1].Value;
                return wynik == DBNull.Value ? null : (string)wynik;
            }
        }
    }
}
