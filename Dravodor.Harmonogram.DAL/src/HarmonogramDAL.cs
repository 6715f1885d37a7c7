/*
 * Wraps one SQL Server connection for reading and writing scheduler trigger rows in
 * HARM_WYZWALACZE_ZADAN and task rows in HARM_S_ZADAN. The constructor opens the connection and
 * can also start a transaction. Each public method builds a parameterised SQL text and a fresh
 * parameter list, then passes them with Conn and Tran to a private executor. The executor turns
 * null values into DBNull, sets a 600-second timeout and, for queries, maps result columns by name
 * onto properties of the requested row type. Because Conn is already open, the executors leave it
 * open. A transaction started in the constructor ends with Commit or Rollback; otherwise Dispose
 * disposes it before the connection.
 */
using Dravodor.Harmonogram.DAL.Dane;
using Dravodor.Harmonogram.Wspolne.Interfejsy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;

using Dravodor.Harmonogram.Wspolne.Klasy;

namespace Dravodor.Harmonogram.DAL
{
    /// <summary>
    /// Klasa DAL (klasa do pracy z bazą danych).
    /// </summary>
    public class HarmonogramDAL : IDisposable
    {
        /// <summary>
        /// Połączenie z bazą danych
        /// </summary>
        public SqlConnection Conn { get; set; }

        /// <summary>
        /// Używana transakcja
        /// </summary>
        public SqlTransaction Tran { get; set; }


        /// <summary>
        /// Konstruktor DAL
        /// </summary>
        /// <param name="wTransakcji">Jeśli true, połączenie zostanie otwarte w transakcji.</param>
        public HarmonogramDAL(IParametryHarmonogramu parametry, bool wTransakcji = false)
        {
            // The connection is opened at once, so missing settings and connection failures
            // surface as exceptions from the constructor.
            UtworzConnection(parametry, wTransakcji);
        }

        /// <summary>
        /// Zatwierdza transakcję
        /// </summary>
        public void Commit()
        {
            // Requires a transaction started by the constructor; with Tran null this fails with a
            // NullReferenceException. After the commit the transaction is disposed and cleared, so
            // later commands run without one and Dispose has nothing left to dispose.
            Tran.Commit();
            Tran.Dispose();
            Tran = null;
        }

        /// <summary>
        /// Anuluje transakcję
        /// </summary>
        internal void Rollback()
        {
            // Same rule as Commit: the transaction must exist, and it is cleared afterwards so
            // later commands run outside it.
            Tran.Rollback();
            Tran.Dispose();
            Tran = null;
        }

        /// <summary>
        /// Destruktor Dispose
        /// </summary>
        ~HarmonogramDAL()
        {
            // The finalizer passes false, so only the disposed flag is set; Conn and Tran are
            // managed objects and are not touched here.
            Dispose(false);
        }


        /// <summary>
        /// Guards Dispose(bool), so a second call, explicit or from the finalizer, does nothing.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal the finalizer has no work left, so it is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The transaction is disposed before its connection. Disposing a
                    // SqlTransaction that was neither committed nor rolled back rolls it back, so
                    // pending changes are discarded.
                    if (Tran != null)
                    {
                        Tran.Dispose();
                        Tran = null;
                    }
                    if (Conn != null)
                    {
                        Conn.Dispose();
                        // Both references are nulled, so a method called after Dispose fails on a
                        // null Conn when the executor reads its State.
                        Conn = null;
                    }
                }
                disposed = true;
            }
        }



        #region Wewnętrzne...

        private void UtworzConnection(IParametryHarmonogramu parametry, bool wTransakcji)
        {
            string connString = UtworzConnectionString(parametry);
            Conn = new SqlConnection(connString);
            Conn.Open();

            // With wTransakcji the transaction starts right after Open, so every statement of this
            // instance takes part in it until Commit or Rollback.
            if (wTransakcji)
            {
                Tran = Conn.BeginTransaction();
            }
        }

        private string UtworzConnectionString(IParametryHarmonogramu parametry)
        {

            // Server and database are always required. User and password are required only when
            // IntegratedSecurity is not true per ExtIsBoolTrue. Each check throws a plain
            // Exception with a Polish message.
            if (string.IsNullOrWhiteSpace(parametry.Serwer))
                throw new Exception("Nie podano serwera bazy danych");

            if (string.IsNullOrWhiteSpace(parametry.Baza))
                throw new Exception("Nie podano bazy danych");

            if (!parametry.IntegratedSecurity.ExtIsBoolTrue())
            {
                if (string.IsNullOrWhiteSpace(parametry.Uzytkownik))
                    throw new Exception("Nie podano użytkownika bazy danych");

                if (string.IsNullOrWhiteSpace(parametry.Haslo))
                    throw new Exception("Nie podano hasła do bazy danych");
            }

            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = parametry.Serwer;
            builder.InitialCatalog = parametry.Baza;
            builder.IntegratedSecurity = parametry.IntegratedSecurity.ExtIsBoolTrue();
            // With integrated security the user name and password are set to empty even when they
            // were given, so only the integrated login is used.
            builder.UserID = parametry.IntegratedSecurity.ExtIsBoolTrue() ? "" : parametry.Uzytkownik;
            builder.Password = parametry.IntegratedSecurity.ExtIsBoolTrue() ? "" : parametry.Haslo;
            // The application name is sent with the connection and shows in the server's session
            // information.
            builder.ApplicationName = "Harmonogram";
            builder.TrustServerCertificate = parametry.TrustServerCertificate.ExtIsBoolTrue();
            // Allows more than one open result set on the single shared connection.
            builder.MultipleActiveResultSets = true;

            return builder.ConnectionString;
        }

        /// <summary>
        /// Mapuje wiersze z IDataReader na listę obiektów typu T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dr"></param>
        private List<T> __DataReaderMapToList<T>(IDataReader dr)
        {
            var lista = new List<T>();
            T obj = default(T);

            // One new T is created per row with its parameterless constructor, and each public
            // property is filled from the column of exactly the same name.
            while (dr.Read())
            {
                obj = Activator.CreateInstance<T>();
                foreach (PropertyInfo prop in obj.GetType().GetProperties())
                {
                    // Properties named X_ZAZNACZENIE, or whose ExtLeft(2) is "__", are not read
                    // from the row and keep the values set by the constructor.
                    if (prop.Name != "X_ZAZNACZENIE" && prop.Name.ExtLeft(2) != "__")
                    {
                        object val;
                        try
                        {
                            // The reader's name indexer throws IndexOutOfRangeException for a
                            // missing column. It is rethrown as an Exception naming the property,
                            // so a row type with a property the SELECT lacks fails on the first
                            // row.
                            val = dr[prop.Name];
                        }
                        catch (IndexOutOfRangeException)
                        {
                            throw new Exception($"Brak pola '{prop.Name}' w zwróconych danych");
                        }
                        // NULL columns are skipped and the property keeps its default; for
                        // example, a NULL HWZ_KOMUNIKAT leaves a string property null. Non-null
                        // values are assigned as returned, so the property type must accept the
                        // column's .NET type (a bit column arrives as bool), or SetValue throws.
                        if (!object.Equals(val, DBNull.Value))
                        {
                            prop.SetValue(obj, val, null);
                        }
                    }
                }
                lista.Add(obj);
            }
            return lista;
        }

        /// <summary>
        /// DAL.NET do wywoływania poleceń, które nie zwracają danych.
        /// </summary>
        private void __ExecuteNonQuery(string sql, bool czyProcedura, List<SqlParameter> parametry, SqlConnection con, SqlTransaction trans)
        {
            // Only a connection found Closed is opened here and closed again in finally. An
            // already open Conn, as after the constructor, stays open, so the transaction and
            // later calls keep using it.
            bool mConOpened = (con.State == ConnectionState.Closed);
            try
            {
                if (mConOpened)
                    con.Open();

                // Passing trans is needed because a command on a connection with a pending local
                // transaction must carry that transaction, or SqlClient refuses to run it.
                using (SqlCommand cmd = new SqlCommand(sql, con, trans))
                {
                    if (czyProcedura)
                        cmd.CommandType = CommandType.StoredProcedure;

                    if (parametry != null)
                    {
                        foreach (SqlParameter par in parametry)
                        {
                            cmd.Parameters.Add(par);
                            // A parameter whose Value is null is not sent by SqlClient, so it is
                            // set to DBNull.Value. For example, MonitoringLista(null) sends
                            // @idFirmy as SQL NULL.
                            if (par.Value == null)
                            {
                                par.Value = DBNull.Value;
                            }
                        }
                    }
                    // The timeout is in seconds, so 600 gives each statement up to ten minutes.
                    cmd.CommandTimeout = 600;
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                if (mConOpened)
                    con.Close();
            }
        }

        /// <summary>
        /// DAL.NET do wywoływania procedur typu SELECT z bazy danych.
        /// </summary>
        private IList<T> __ExecuteReader<T>(string sql, bool czyProcedura, List<SqlParameter> parametry, SqlConnection con, SqlTransaction trans)
        {
            // Stays null when the result has no rows, and is replaced below by an empty list, so
            // callers never receive null.
            IList<T> lista = null;
            bool mConOpened = (con.State == ConnectionState.Closed);
            try
            {
                if (mConOpened)
                    con.Open();

                using (SqlCommand cmd = new SqlCommand(sql, con, trans))
                {
                    if (czyProcedura)
                        cmd.CommandType = CommandType.StoredProcedure;
                    if (parametry != null)
                    {
                        foreach (SqlParameter par in parametry)
                        {
                            cmd.Parameters.Add(par);
                            if (par.Value == null)
                            {
                                par.Value = DBNull.Value;
                            }
                        }

                    }
                    cmd.CommandTimeout = 600;

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.HasRows)
                        {
                            // Only the first result set is read. Mapping finishes while the reader
                            // is still open, before finally may close the connection.
                            lista = this.__DataReaderMapToList<T>(dr);
                        }
                    }
                }
            }
            finally
            {
                if (mConOpened)
                    con.Close();
            }

            if (lista == null)
                lista = new List<T>();

            return lista;
        }

        /// <summary>
        /// DAL.NET do wywoływania (typu SELECT) procedur, które zwracają wartość w postaci text.
        /// </summary>
        private string __ExecuteToString(string sql, bool czyProcedura, SqlParameter[] parametry, SqlConnection con, SqlTransaction trans)
        {
            // Starts as an empty string, but a result with no rows yields null, so callers must
            // tell null (no rows) from "" (rows whose strings are empty).
            string wynik = "";
            bool mConOpened = (con.State == ConnectionState.Closed);
            try
            {
                if (mConOpened)
                    con.Open();

                using (SqlCommand cmd = new SqlCommand(sql, con, trans))
                {
                    if (czyProcedura)
                        cmd.CommandType = CommandType.StoredProcedure;
                    if (parametry != null)
                    {
                        foreach (SqlParameter par in parametry)
                        {
                            cmd.Parameters.Add(par);
                            if (par.Value == null)
                            {
                                par.Value = DBNull.Value;
                            }
                        }

                    }
                    cmd.CommandTimeout = 600;

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.HasRows)
                        {
                            var sb = new StringBuilder();
                            while (dr.Read())
                            {
                                // The first column of every row is appended with no separator, so
                                // rows 'ab' and 'cd' give 'abcd'. GetString needs a non-NULL
                                // string value in that column.
                                sb.Append(dr.GetString(0));
                            }
                            wynik = sb.ToString();
                        }
                        else
                        {
                            wynik = null;
                        }
                    }
                }
            }
            finally
            {
                if (mConOpened)
                    con.Close();
            }
            return wynik;
        }

        /// <summary>
        /// DAL.NET do wywoływania (typu SELECT) procedur, które zwracają wartość w postaci tablicy byte[].
        /// </summary>
        private byte[] __ExecuteToByteArray(string sql, bool czyProcedura, SqlParameter[] parametry, SqlConnection con, SqlTransaction trans)
        {
            byte[] wynik = null;
            bool mConOpened = (con.State == ConnectionState.Closed);
            try
            {
                if (mConOpened)
                    con.Open();

                using (SqlCommand cmd = new SqlCommand(sql, con, trans))
                {
                    if (czyProcedura)
                        cmd.CommandType = CommandType.StoredProcedure;
                    if (parametry != null)
                    {
                        foreach (SqlParameter par in parametry)
                        {
                            cmd.Parameters.Add(par);
                            if (par.Value == null)
                            {
                                par.Value = DBNull.Value;
                            }
                        }

                    }
                    cmd.CommandTimeout = 600;

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                // Each row overwrites the previous one, so with several rows the
                                // first column of the last row is returned; no rows gives null.
                                wynik = (byte[])dr[0];
                            }
                        }
                        else
                        {
                            wynik = null;
                        }
                    }
                }
            }
            finally
            {
                if (mConOpened)
                    con.Close();
            }
            return wynik;
        }


        #endregion


        #region Procedury...

        public void WyzwalaczKlonuj(int idWyzwalacza, int idUzytk, out int? oIdWyzwalaczaNowego)
        {
            var s = Environment.NewLine;
            // Copies one trigger row with insert ... select. Task, firm, configuration,
            // description, message and parameters are copied. The copy starts inactive, not
            // deleted, with status 'O' and no last-run date, and its creation date, timestamp and
            // creator are set from getdate() and idUzytk.
            var sql = $@"insert dbo.HARM_WYZWALACZE_ZADAN ({s}"
                    + $@"    HWZ_ID_HARM_S_ZADAN{s}"
                    + $@"    ,HWZ_ID_FIRMY{s}"
                    + $@"    ,HWZ_CZY_AKTYWNY{s}"
                    + $@"    ,HWZ_TIMESTAMP{s}"
                    + $@"    ,HWZ_KONFIGURACJA{s}"
                    + $@"    ,HWZ_OPIS_WYZWALACZA{s}"
                    + $@"    ,HWZ_DATA_UTW{s}"
                    + $@"    ,HWZ_ID_UZYTK_UTW{s}"
                    + $@"    ,HWZ_CZY_USUNIETY{s}"
                    + $@"    ,HWZ_KOMUNIKAT{s}"
                    + $@"    ,HWZ_DATA_OSTATNIEGO_URUCHOMIENIA{s}"
                    + $@"    ,HWZ_STATUS{s}"
                    + $@"    ,HWZ_PARAMETRY{s}"
                    + $@") select {s}"
                    + $@"    HWZ_ID_HARM_S_ZADAN{s}"
                    + $@"    ,HWZ_ID_FIRMY{s}"
                    + $@"    ,HWZ_CZY_AKTYWNY = 0{s}"
                    + $@"    ,HWZ_TIMESTAMP = getdate(){s}"
                    + $@"    ,HWZ_KONFIGURACJA{s}"
                    + $@"    ,HWZ_OPIS_WYZWALACZA{s}"
                    + $@"    ,HWZ_DATA_UTW = getdate(){s}"
                    + $@"    ,HWZ_ID_UZYTK_UTW = @idUzytk{s}"
                    + $@"    ,HWZ_CZY_USUNIETY = 0{s}"
                    + $@"    ,HWZ_KOMUNIKAT{s}"
                    + $@"    ,HWZ_DATA_OSTATNIEGO_URUCHOMIENIA = null{s}"
                    + $@"    ,HWZ_STATUS = 'O'{s}"
                    + $@"    ,HWZ_PARAMETRY{s}"
                    + $@" from dbo.HARM_WYZWALACZE_ZADAN{s}"
                    + $@" where HWZ_ID_HARM_WYZWALACZE_ZADAN = @idWyzwalacza{s}"
                    + $@";{s}"
                    + $@"set @OIdWyzwalacza = scope_identity();";
            var parametry = new List<SqlParameter>();

            // The out parameter must be assigned before it serves as the parameter's initial
            // value; the executor then sends this null as DBNull.
            oIdWyzwalaczaNowego = null;
            parametry.Add(new SqlParameter("@idWyzwalacza", idWyzwalacza));
            parametry.Add(new SqlParameter("@idUzytk", idUzytk));
            // Input-output Int32 that receives scope_identity() of the inserted copy. If no row
            // has @idWyzwalacza, nothing is inserted, scope_identity() is NULL and the out value
            // ends up null.
            var PARAM_OIdWyzwalacza = new SqlParameter("@OIdWyzwalacza", oIdWyzwalaczaNowego) { Direction = ParameterDirection.InputOutput, Size = 4, DbType = DbType.Int32 };
            parametry.Add(PARAM_OIdWyzwalacza);

            __ExecuteNonQuery(sql, false, parametry, Conn, Tran);

            // DBNull maps to null; otherwise the Int32 parameter type makes the value come back as
            // an int that fits int?.
            oIdWyzwalaczaNowego = PARAM_OIdWyzwalacza.Value == DBNull.Value ? null : (int?)PARAM_OIdWyzwalacza.Value;
        }

        public void WyzwalaczUsun(int idWyzwalacza, int idUzytk)
        {
            var s = Environment.NewLine;
            // Soft delete: the row stays, flagged as deleted and inactive. Its HWZ_TIMESTAMP is
            // refreshed, so ZwrocListeZadanDoWykonania returns it again, there with
            // HWZ_CZY_AKTYWNY forced to 0.
            var sql = $@"update dbo.HARM_WYZWALACZE_ZADAN set{s}"
                    + $@"     HWZ_CZY_AKTYWNY = 0{s}"
                    + $@"    ,HWZ_CZY_USUNIETY = 1{s}"
                    + $@"    ,HWZ_TIMESTAMP = getdate(){s}"
                    + $@"    ,HWZ_DATA_MOD = getdate(){s}"
                    + $@"    ,HWZ_ID_UZYTK_MOD = @idUzytk{s}"
                    + $@"where HWZ_ID_HARM_WYZWALACZE_ZADAN = @idWyzwalacza{s}"
                    + $@";";
            var parametry = new List<SqlParameter>();

            parametry.Add(new SqlParameter("@idWyzwalacza", idWyzwalacza));
            parametry.Add(new SqlParameter("@idUzytk", idUzytk));

            __ExecuteNonQuery(sql, false, parametry, Conn, Tran);
        }

        public void WyzwalaczZmienParametry(int idWyzwalacza, string parametryZadania, int idUzytk)
        {
            var s = Environment.NewLine;
            // Only the trigger parameters change; a null parametryZadania stores NULL. As in the
            // other trigger edits, HWZ_TIMESTAMP is refreshed so that timestamp-based reads pick
            // up the change.
            var sql = $@"update dbo.HARM_WYZWALACZE_ZADAN set{s}"
                    + $@"    HWZ_PARAMETRY = @parametry{s}"
                    + $@"    ,HWZ_TIMESTAMP = getdate(){s}"
                    + $@"    ,HWZ_DATA_MOD = getdate(){s}"
                    + $@"    ,HWZ_ID_UZYTK_MOD = @idUzytk{s}"
                    + $@"where HWZ_ID_HARM_WYZWALACZE_ZADAN = @idWyzwalacza{s}"
                    + $@";";
            var parametry = new List<SqlParameter>();

            parametry.Add(new SqlParameter("@idWyzwalacza", idWyzwalacza));
            parametry.Add(new SqlParameter("@parametry", parametryZadania));
            parametry.Add(new SqlParameter("@idUzytk", idUzytk));

            __ExecuteNonQuery(sql, false, parametry, Conn, Tran);
        }

        public void WyzwalaczZmien(int idWyzwalacza, bool czyAktywny, string konfiguracja, string opisWyzwalacza, int idUzytk)
        {
            var s = Environment.NewLine;
            // Updates the active flag, configuration and description in one statement, leaving
            // parameters and status untouched. If no row matches idWyzwalacza, nothing changes and
            // no error is raised, because the affected-row count is not checked.
            var sql = $@"update dbo.HARM_WYZWALACZE_ZADAN set{s}"
                    + $@"     HWZ_CZY_AKTYWNY = @czyAktywny{s}"
                    + $@"    ,HWZ_TIMESTAMP = getdate(){s}"
                    + $@"    ,HWZ_KONFIGURACJA = @konfiguracja{s}"
                    + $@"    ,HWZ_OPIS_WYZWALACZA = @opisWyzwalacza{s}"
                    + $@"    ,HWZ_DATA_MOD = getdate(){s}"
                    + $@"    ,HWZ_ID_UZYTK_MOD = @idUzytk{s}"
                    + $@"where HWZ_ID_HARM_WYZWALACZE_ZADAN = @idWyzwalacza{s}"
                    + $@";";
            var parametry = new List<SqlParameter>();

            parametry.Add(new SqlParameter("@idWyzwalacza", idWyzwalacza));
            parametry.Add(new SqlParameter("@czyAktywny", czyAktywny));
            parametry.Add(new SqlParameter("@konfiguracja", konfiguracja));
            parametry.Add(new SqlParameter("@opisWyzwalacza", opisWyzwalacza));
            parametry.Add(new SqlParameter("@idUzytk", idUzytk));

            __ExecuteNonQuery(sql, false, parametry, Conn, Tran);
        }

        public void WyzwalaczDodaj(int idSHarmZadan, int idFirmy, bool czyAktywny, string konfiguracja, string opisWyzwalacza, string parametryZadania, int idUzytk, out int? oIdWyzwalacza)
        {
            var s = Environment.NewLine;
            // An insert ... select without FROM inserts exactly one row built from the arguments.
            // Status starts as 'O', message and last-run date as NULL, and the deleted flag as 0.
            var sql = $@"insert dbo.HARM_WYZWALACZE_ZADAN ({s}"
                    + $@"    HWZ_ID_HARM_S_ZADAN{s}"
                    + $@"    ,HWZ_ID_FIRMY{s}"
                    + $@"    ,HWZ_CZY_AKTYWNY{s}"
                    + $@"    ,HWZ_TIMESTAMP{s}"
                    + $@"    ,HWZ_KONFIGURACJA{s}"
                    + $@"    ,HWZ_OPIS_WYZWALACZA{s}"
                    + $@"    ,HWZ_DATA_UTW{s}"
                    + $@"    ,HWZ_ID_UZYTK_UTW{s}"
                    + $@"    ,HWZ_CZY_USUNIETY{s}"
                    + $@"    ,HWZ_KOMUNIKAT{s}"
                    + $@"    ,HWZ_DATA_OSTATNIEGO_URUCHOMIENIA{s}"
                    + $@"    ,HWZ_STATUS{s}"
                    + $@"    ,HWZ_PARAMETRY{s}"
                    + $@") select {s}"
                    + $@"    HWZ_ID_HARM_S_ZADAN = @idSHarmZadan{s}"
                    + $@"    ,HWZ_ID_FIRMY = @idFirmy{s}"
                    + $@"    ,HWZ_CZY_AKTYWNY = @czyAktywny{s}"
                    + $@"    ,HWZ_TIMESTAMP = getdate(){s}"
                    + $@"    ,HWZ_KONFIGURACJA = @konfiguracja{s}"
                    + $@"    ,HWZ_OPIS_WYZWALACZA = @opisWyzwalacza{s}"
                    + $@"    ,HWZ_DATA_UTW = getdate(){s}"
                    + $@"    ,HWZ_ID_UZYTK_UTW = @idUzytk{s}"
                    + $@"    ,HWZ_CZY_USUNIETY = 0{s}"
                    + $@"    ,HWZ_KOMUNIKAT = null{s}"
                    + $@"    ,HWZ_DATA_OSTATNIEGO_URUCHOMIENIA = null{s}"
                    + $@"    ,HWZ_STATUS = 'O'{s}"
                    + $@"    ,HWZ_PARAMETRY = @parametry{s}"
                    + $@";{s}"
                    + $@"set @idWyzwalacza = scope_identity();";
            var parametry = new List<SqlParameter>();

            oIdWyzwalacza = null;
            parametry.Add(new SqlParameter("@idSHarmZadan", idSHarmZadan));
            parametry.Add(new SqlParameter("@idFirmy", idFirmy));
            parametry.Add(new SqlParameter("@czyAktywny", czyAktywny));
            parametry.Add(new SqlParameter("@konfiguracja", konfiguracja));
            parametry.Add(new SqlParameter("@opisWyzwalacza", opisWyzwalacza));
            parametry.Add(new SqlParameter("@idUzytk", idUzytk));
            parametry.Add(new SqlParameter("@parametry", parametryZadania));
            // Here @idWyzwalacza is the output parameter that receives the new identity; in
            // WyzwalaczKlonuj the same name carries the id of the source row.
            var PARAM_OIdWyzwalacza = new SqlParameter("@idWyzwalacza", oIdWyzwalacza) { Direction = ParameterDirection.InputOutput, Size = 4, DbType = DbType.Int32 };
            parametry.Add(PARAM_OIdWyzwalacza);

            __ExecuteNonQuery(sql, false, parametry, Conn, Tran);

            oIdWyzwalacza = PARAM_OIdWyzwalacza.Value == DBNull.Value ? null : (int?)PARAM_OIdWyzwalacza.Value;
        }

        public void ZadanieZmienStatus(int HWZ_ID_HARM_WYZWALACZE_ZADAN, DateTime? HWZ_DATA_OSTATNIEGO_URUCHOMIENIA, string HWZ_STATUS, string HWZ_KOMUNIKAT)
        {
            var s = Environment.NewLine;
            // Records a run's status and message; a null message stores NULL. A null date is sent
            // as NULL and isnull keeps the stored last-run date, so a call with no date leaves the
            // previous one in place. HWZ_TIMESTAMP is not changed, so a status update does not
            // make the row reappear in ZwrocListeZadanDoWykonania.
            var sql = $@"update dbo.HARM_WYZWALACZE_ZADAN set{s}"
                    + $@"     HWZ_DATA_OSTATNIEGO_URUCHOMIENIA = isnull(@HWZ_DATA_OSTATNIEGO_URUCHOMIENIA, HWZ_DATA_OSTATNIEGO_URUCHOMIENIA){s}"
                    + $@"    ,HWZ_STATUS = @HWZ_STATUS{s}"
                    + $@"    ,HWZ_KOMUNIKAT = @HWZ_KOMUNIKAT{s}"
                    + $@"where HWZ_ID_HARM_WYZWALACZE_ZADAN = @HWZ_ID_HARM_WYZWALACZE_ZADAN{s}"
                    + $@";";
            var parametry = new List<SqlParameter>();

            parametry.Add(new SqlParameter("@HWZ_ID_HARM_WYZWALACZE_ZADAN", HWZ_ID_HARM_WYZWALACZE_ZADAN));
            parametry.Add(new SqlParameter("@HWZ_DATA_OSTATNIEGO_URUCHOMIENIA", HWZ_DATA_OSTATNIEGO_URUCHOMIENIA));
            parametry.Add(new SqlParameter("@HWZ_STATUS", HWZ_STATUS));
            parametry.Add(new SqlParameter("@HWZ_KOMUNIKAT", HWZ_KOMUNIKAT));

            __ExecuteNonQuery(sql, false, parametry, Conn, Tran);
        }

        public IList<MONITORING_LISTA> MonitoringLista(int? idFirmy)
        {
            var s = Environment.NewLine;
            // A null idFirmy becomes SQL NULL and the first condition then admits every firm;
            // otherwise only that firm's triggers are listed. Deleted triggers are still shown
            // while their status is 'U'. Statuses 'O', 'B' and 'U' get a text in STATUS_OPIS, and
            // any other value gets '?????'.
            var sql = $@"select{s}"
                    + $@"  hsz.HSZ_NAZWA_ZADANIA{s}"
                    + $@"  ,hsz.HSZ_OPIS_ZADANIA{s}"
                    + $@"  ,hwz.HWZ_CZY_AKTYWNY{s}"
                    + $@"  ,hwz.HWZ_ID_FIRMY{s}"
                    + $@"  ,hwz.HWZ_TIMESTAMP{s}"
                    + $@"  ,hwz.HWZ_DATA_OSTATNIEGO_URUCHOMIENIA{s}"
                    + $@"  ,hwz.HWZ_STATUS{s}"
                    + $@"  , STATUS_OPIS = case hwz.HWZ_STATUS{s}"
                    + $@"          when 'O' then 'OK'{s}"
                    + $@"          when 'B' then 'Błąd'{s}"
                    + $@"          when 'U' then 'Uruchomione'{s}"
                    + $@"          else '?????'{s}"
                    + $@"      end{s}"
                    + $@"  ,hwz.HWZ_KOMUNIKAT{s}"
                    + $@"  ,hwz.HWZ_PARAMETRY{s}"
                    + $@"  ,hwz.HWZ_KONFIGURACJA{s}"
                    + $@"  ,hwz.HWZ_OPIS_WYZWALACZA{s}"
                    + $@"  ,hsz.HSZ_ID_HARM_S_ZADAN{s}"
                    + $@"  ,hwz.HWZ_ID_HARM_WYZWALACZE_ZADAN{s}"
                    + $@"from HARM_S_ZADAN hsz{s}"
                    + $@"join HARM_WYZWALACZE_ZADAN hwz{s}"
                    + $@"  on hsz.HSZ_ID_HARM_S_ZADAN = hwz.HWZ_ID_HARM_S_ZADAN{s}"
                    + $@"where (@idFirmy is null or hwz.HWZ_ID_FIRMY = @idFirmy){s}"
                    + $@"  and (hwz.HWZ_CZY_USUNIETY = 0 or hwz.HWZ_STATUS = 'U'){s}"
                    + $@"order by hsz.HSZ_NAZWA_ZADANIA, hwz.HWZ_ID_HARM_WYZWALACZE_ZADAN{s}"
                    + $@"; ";
            var parametry = new List<SqlParameter>();

            parametry.Add(new SqlParameter("@idFirmy", idFirmy));

            // Each mapped property of MONITORING_LISTA needs a column of the same name in this
            // SELECT; extra columns are ignored by the mapper.
            return __ExecuteReader<MONITORING_LISTA>(sql, false, parametry, Conn, Tran);
        }

        public IList<HARM_S_ZADAN_LISTA> ZwrocListeZadan()
        {
            var s = Environment.NewLine;
            var sql = $@"select{s}"
                    + $@"    hsz.HSZ_ID_HARM_S_ZADAN{s}"
                    + $@"    ,hsz.HSZ_NAZWA_ZADANIA{s}"
                    + $@"    ,hsz.HSZ_OPIS_ZADANIA{s}"
                    + $@"    ,hsz.HSZ_NAZWA_KLASY{s}"
                    + $@"    ,hsz.HSZ_PARAMETRY_WYMAGANE_OPCJONALNE{s}"
                    + $@"    ,hsz.HSZ_CZY_AKTYWNE{s}"
                    + $@"from dbo.HARM_S_ZADAN hsz{s}"
                    + $@"order by hsz.HSZ_NAZWA_ZADANIA{s}"
                    + $@";";

            // HSZ_CZY_AKTYWNE is not filtered, so inactive tasks are listed too. A null parameter
            // list adds no parameters.
            return __ExecuteReader<HARM_S_ZADAN_LISTA>(sql, false, null, Conn, Tran);
        }

        public IList<HARM_WYZWALACZE_DLA_ZADANIA_LISTA> ZwrocWyzwalaczeDlaZadania(int idSHarmZadan, int idFirmy)
        {
            var s = Environment.NewLine;
            // DATA_ROZPOCZECIA and DATA_ZAKONCZENIA are read from the XML in HWZ_KONFIGURACJA as
            // datetimeoffset and converted with style 120 into varchar(19). That keeps 'yyyy-mm-dd
            // hh:mi:ss' and drops any offset, and a missing element yields NULL, leaving the
            // property at its default. Deleted triggers are excluded.
            var sql = $@"select{s}"
                    + $@"     hwz.HWZ_ID_HARM_WYZWALACZE_ZADAN{s}"
                    + $@"    ,hwz.HWZ_ID_HARM_S_ZADAN{s}"
                    + $@"    ,hwz.HWZ_ID_FIRMY{s}"
                    + $@"    ,hwz.HWZ_CZY_AKTYWNY{s}"
                    + $@"    ,hwz.HWZ_TIMESTAMP{s}"
                    + $@"    ,hwz.HWZ_KONFIGURACJA{s}"
                    + $@"    ,hwz.HWZ_PARAMETRY{s}"
                    + $@"    ,hwz.HWZ_OPIS_WYZWALACZA{s}"
                    + $@"    ,DATA_ROZPOCZECIA = convert(varchar(19), cast(HWZ_KONFIGURACJA as xml).value('/KonfiguracjaWyzwalacza[1]/DATA_ROZPOCZECIA[1]', 'datetimeoffset'), 120){s}"
                    + $@"    ,DATA_ZAKONCZENIA = convert(varchar(19), cast(HWZ_KONFIGURACJA as xml).value('/KonfiguracjaWyzwalacza[1]/DATA_ZAKONCZENIA[1]', 'datetimeoffset'), 120){s}"
                    + $@"    ,HSZ_PARAMETRY_WYMAGANE_OPCJONALNE{s}"
                    + $@"from dbo.HARM_WYZWALACZE_ZADAN hwz{s}"
                    + $@"join dbo.HARM_S_ZADAN hsz on hwz.HWZ_ID_HARM_S_ZADAN = hsz.HSZ_ID_HARM_S_ZADAN{s}"
                    + $@"where {s}"
                    + $@"    hwz.HWZ_ID_HARM_S_ZADAN = @idSHarmZadan{s}"
                    + $@"and hwz.HWZ_ID_FIRMY = @idFirmy{s}"
                    + $@"and hwz.HWZ_CZY_USUNIETY = 0{s}"
                    + $@"order by hwz.HWZ_ID_HARM_WYZWALACZE_ZADAN{s}"
                    + $@";";
            var parametry = new List<SqlParameter>();

            parametry.Add(new SqlParameter("@idSHarmZadan", idSHarmZadan));
            parametry.Add(new SqlParameter("@idFirmy", idFirmy));

            return __ExecuteReader<HARM_WYZWALACZE_DLA_ZADANIA_LISTA>(sql, false, parametry, Conn, Tran);
        }

        public HARM_S_ZADAN_DANE ZwrocZadanieWgNazwy(string nazwaZadania)
        {
            var s = Environment.NewLine;
            var sql = $@"select{s}"
                    + $@"    hsz.HSZ_ID_HARM_S_ZADAN{s}"
                    + $@"    ,hsz.HSZ_NAZWA_ZADANIA{s}"
                    + $@"    ,hsz.HSZ_OPIS_ZADANIA{s}"
                    + $@"    ,hsz.HSZ_NAZWA_KLASY{s}"
                    + $@"    ,hsz.HSZ_PARAMETRY_WYMAGANE_OPCJONALNE{s}"
                    + $@"    ,hsz.HSZ_CZY_AKTYWNE{s}"
                    + $@"from dbo.HARM_S_ZADAN hsz{s}"
                    + $@"where {s}"
                    + $@"    hsz.HSZ_NAZWA_ZADANIA = @nazwaZadania{s}"
                    + $@";";
            var parametry = new List<SqlParameter>();

            parametry.Add(new SqlParameter("@nazwaZadania", nazwaZadania));

            // Names are compared under the database collation. With no match the result is the
            // type's default, and with several matches it is whichever row the server returns
            // first, since there is no ORDER BY.
            return __ExecuteReader<HARM_S_ZADAN_DANE>(sql, false, parametry, Conn, Tran).FirstOrDefault();
        }

        public IList<HARM_WYZWALACZE_ZADAN_LISTA> ZwrocListeZadanDoWykonania(DateTime timestamp)
        {
            var s = Environment.NewLine;
            // Returns triggers whose HWZ_TIMESTAMP is strictly later than @timestamp, including
            // deleted ones, which report HWZ_CZY_AKTYWNY as 0 so that deletion reads as
            // deactivation. A row stamped exactly at @timestamp is not returned again. Ascending
            // order puts the latest change last in the result.
            var sql = $@"select{s}"
                    + $@"     hwz.HWZ_ID_HARM_WYZWALACZE_ZADAN{s}"
                    + $@"    ,hwz.HWZ_ID_HARM_S_ZADAN{s}"
                    + $@"    ,hwz.HWZ_ID_FIRMY{s}"
                    + $@"    ,HWZ_CZY_AKTYWNY =  cast(case when hwz.HWZ_CZY_USUNIETY = 0 then hwz.HWZ_CZY_AKTYWNY else 0 end as bit){s}"
                    + $@"    ,hwz.HWZ_TIMESTAMP{s}"
                    + $@"    ,hwz.HWZ_KONFIGURACJA{s}"
                    + $@"    ,hsz.HSZ_NAZWA_ZADANIA{s}"
                    + $@"    ,hsz.HSZ_OPIS_ZADANIA{s}"
                    + $@"    ,hsz.HSZ_NAZWA_KLASY{s}"
                    + $@"    ,hsz.HSZ_PARAMETRY_WYMAGANE_OPCJONALNE{s}"
                    + $@"    ,hwz.HWZ_PARAMETRY{s}"
                    + $@"from dbo.HARM_WYZWALACZE_ZADAN hwz{s}"
                    + $@"join dbo.HARM_S_ZADAN hsz on hwz.HWZ_ID_HARM_S_ZADAN = hsz.HSZ_ID_HARM_S_ZADAN{s}"
                    + $@"where {s}"
                    + $@"    nullif(@timestamp, '') is null {s}"
                    + $@"    or hwz.HWZ_TIMESTAMP > @timestamp{s}"
                    + $@"order by hwz.HWZ_TIMESTAMP{s}"
                    + $@";";
            var parametry = new List<SqlParameter>();

            parametry.Add(new SqlParameter("@timestamp", timestamp));

            return __ExecuteReader<HARM_WYZWALACZE_ZADAN_LISTA>(sql, false, parametry, Conn, Tran);
        }

        #endregion
    }
}
