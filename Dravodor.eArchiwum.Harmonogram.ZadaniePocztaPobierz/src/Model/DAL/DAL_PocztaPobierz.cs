/*
 * Wraps the database routines the mail download task calls: inserting binary data, messages,
 * recipients and attachments, listing mailboxes and file formats, and checking for an already
 * stored message. Each routine has public overloads that differ only in how the connection is
 * supplied, and they all forward to one private method. That method names the routine, builds a
 * list of SqlParameter whose names match the routine's parameters, and hands both to the inherited
 * ExecuteReader or ExecuteNonQuery. Output values are read back from the same parameter objects
 * after the call returns. POCZTA_SPRAWDZ_MESSAGE_ID has no overloads and never takes a connection
 * or transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Serialization;
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL.Dane;
using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;

namespace Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL
{
    class DAL_PocztaPobierz : Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL.DAL
    {
        /// <summary>
        /// Passes the application context to the base DAL, which supplies the ExecuteReader and
        /// ExecuteNonQuery used by every method below.
        /// </summary>
        public DAL_PocztaPobierz(KontekstAplikacji kontekstAplikacji) : base(kontekstAplikacji)
        {
        }

        /// <summary>
        /// The SqlTransaction overload reads sqlTran.Connection, so it needs a non-null
        /// transaction. The flag and no-argument overloads pass no connection, and only the flag
        /// overload can pass wTransakcji as true. The same four overloads repeat for every routine
        /// here except POCZTA_SPRAWDZ_MESSAGE_ID.
        /// </summary>
        public IList<DANE_BIN_DODAJ> DANE_BIN_DODAJ(Guid? AltDaneBin, byte[] Dane, String TypKompr, Boolean wTransakcji) { return DANE_BIN_DODAJ(AltDaneBin, Dane, TypKompr, null, null, wTransakcji); }
        public IList<DANE_BIN_DODAJ> DANE_BIN_DODAJ(Guid? AltDaneBin, byte[] Dane, String TypKompr) { return DANE_BIN_DODAJ(AltDaneBin, Dane, TypKompr, null, null, false); }
        public IList<DANE_BIN_DODAJ> DANE_BIN_DODAJ(Guid? AltDaneBin, byte[] Dane, String TypKompr, SqlTransaction sqlTran) { return DANE_BIN_DODAJ(AltDaneBin, Dane, TypKompr, sqlTran.Connection, sqlTran, false); }
        public IList<DANE_BIN_DODAJ> DANE_BIN_DODAJ(Guid? AltDaneBin, byte[] Dane, String TypKompr, SqlConnection sqlConn) { return DANE_BIN_DODAJ(AltDaneBin, Dane, TypKompr, sqlConn, null, false); }
        /// <summary>
        /// Stores one byte array with its alternate Guid and compression type name, and returns the
        /// routine's result set mapped to DANE_BIN_DODAJ rows, each keyed by ID_DANE_BIN.
        /// </summary>
        private IList<DANE_BIN_DODAJ> DANE_BIN_DODAJ(Guid? AltDaneBin, byte[] Dane, String TypKompr, SqlConnection sqlConn, SqlTransaction sqlTran, Boolean wTransakcji = false)
        {
            var nazwaFunkcji = "DANE_BIN_DODAJ";
            var czyZwraca = true;

            var lParam = new List<SqlParameter>();
            // A null argument leaves the parameter's Value null, which ADO.NET treats as not
            // supplied rather than as DBNull. The routine then falls back on its declared default
            // for that parameter or reports it missing. This holds for every nullable argument
            // passed this way below.
            lParam.Add(new SqlParameter("@P_ALT_DANE_BIN", AltDaneBin));
            lParam.Add(new SqlParameter("@P_DANE", Dane));
            lParam.Add(new SqlParameter("@P_TYP_KOMPR", TypKompr));

            return ExecuteReader<DANE_BIN_DODAJ>(nazwaFunkcji, czyZwraca, lParam, sqlConn, sqlTran, wTransakcji);
        }

        public void POCZTA_ADRESACI_DODAJ(String PoaTyp, String PoaAdresEmail, String PoaNazwa, Decimal? PoaIdPoczta) { POCZTA_ADRESACI_DODAJ(PoaTyp, PoaAdresEmail, PoaNazwa, PoaIdPoczta, null, null, false); }
        public void POCZTA_ADRESACI_DODAJ(String PoaTyp, String PoaAdresEmail, String PoaNazwa, Decimal? PoaIdPoczta, Boolean wTransakcji) { POCZTA_ADRESACI_DODAJ(PoaTyp, PoaAdresEmail, PoaNazwa, PoaIdPoczta, null, null, wTransakcji); }
        public void POCZTA_ADRESACI_DODAJ(String PoaTyp, String PoaAdresEmail, String PoaNazwa, Decimal? PoaIdPoczta, SqlTransaction sqlTran) { POCZTA_ADRESACI_DODAJ(PoaTyp, PoaAdresEmail, PoaNazwa, PoaIdPoczta, sqlTran.Connection, sqlTran, false); }
        public void POCZTA_ADRESACI_DODAJ(String PoaTyp, String PoaAdresEmail, String PoaNazwa, Decimal? PoaIdPoczta, SqlConnection sqlConn) { POCZTA_ADRESACI_DODAJ(PoaTyp, PoaAdresEmail, PoaNazwa, PoaIdPoczta, sqlConn, null, false); }
        /// <summary>
        /// Adds one recipient row from its type, address and name, linked by PoaIdPoczta. No result
        /// is read back, yet czyZwraca is set to true here as in every method.
        /// </summary>
        private void POCZTA_ADRESACI_DODAJ(String PoaTyp, String PoaAdresEmail, String PoaNazwa, Decimal? PoaIdPoczta, SqlConnection sqlConn, SqlTransaction sqlTran, Boolean wTransakcji = false)
        {
            var nazwaFunkcji = "POCZTA_ADRESACI_DODAJ";
            var czyZwraca = true;

            var lParam = new List<SqlParameter>();
            lParam.Add(new SqlParameter("@P_POA_TYP", PoaTyp));
            lParam.Add(new SqlParameter("@P_POA_ADRES_EMAIL", PoaAdresEmail));
            lParam.Add(new SqlParameter("@P_POA_NAZWA", PoaNazwa));
            lParam.Add(new SqlParameter("@P_POA_ID_POCZTA", PoaIdPoczta));

            ExecuteNonQuery(nazwaFunkcji, czyZwraca, lParam, sqlConn, sqlTran, wTransakcji);
        }

        /// <summary>
        /// Every overload forwards the ref OPocIdPoczta, so the caller gets the new id whichever
        /// connection form it uses.
        /// </summary>
        public void POCZTA_DODAJ(DateTime? PocDataOdebrania, String PocNadawcaNazwa, String PocNadawcaAdres, String PocTemat, String PocDo, String PocDw, DateTime? PocDataWiadomosci, String PocMessageId, String PocTrescTekst, String PocTrescHtml, Decimal? PocPriorytet, Decimal? PocIdPocztaSkrzynki, Decimal? PocIdDaneBinCalyEmail, Decimal? IdUzytkLog, ref Decimal? OPocIdPoczta) { POCZTA_DODAJ(PocDataOdebrania, PocNadawcaNazwa, PocNadawcaAdres, PocTemat, PocDo, PocDw, PocDataWiadomosci, PocMessageId, PocTrescTekst, PocTrescHtml, PocPriorytet, PocIdPocztaSkrzynki, PocIdDaneBinCalyEmail, IdUzytkLog, ref OPocIdPoczta, null, null, false); }
        public void POCZTA_DODAJ(DateTime? PocDataOdebrania, String PocNadawcaNazwa, String PocNadawcaAdres, String PocTemat, String PocDo, String PocDw, DateTime? PocDataWiadomosci, String PocMessageId, String PocTrescTekst, String PocTrescHtml, Decimal? PocPriorytet, Decimal? PocIdPocztaSkrzynki, Decimal? PocIdDaneBinCalyEmail, Decimal? IdUzytkLog, ref Decimal? OPocIdPoczta, Boolean wTransakcji) { POCZTA_DODAJ(PocDataOdebrania, PocNadawcaNazwa, PocNadawcaAdres, PocTemat, PocDo, PocDw, PocDataWiadomosci, PocMessageId, PocTrescTekst, PocTrescHtml, PocPriorytet, PocIdPocztaSkrzynki, PocIdDaneBinCalyEmail, IdUzytkLog, ref OPocIdPoczta, null, null, wTransakcji); }
        public void POCZTA_DODAJ(DateTime? PocDataOdebrania, String PocNadawcaNazwa, String PocNadawcaAdres, String PocTemat, String PocDo, String PocDw, DateTime? PocDataWiadomosci, String PocMessageId, String PocTrescTekst, String PocTrescHtml, Decimal? PocPriorytet, Decimal? PocIdPocztaSkrzynki, Decimal? PocIdDaneBinCalyEmail, Decimal? IdUzytkLog, ref Decimal? OPocIdPoczta, SqlTransaction sqlTran) { POCZTA_DODAJ(PocDataOdebrania, PocNadawcaNazwa, PocNadawcaAdres, PocTemat, PocDo, PocDw, PocDataWiadomosci, PocMessageId, PocTrescTekst, PocTrescHtml, PocPriorytet, PocIdPocztaSkrzynki, PocIdDaneBinCalyEmail, IdUzytkLog, ref OPocIdPoczta, sqlTran.Connection, sqlTran, false); }
        public void POCZTA_DODAJ(DateTime? PocDataOdebrania, String PocNadawcaNazwa, String PocNadawcaAdres, String PocTemat, String PocDo, String PocDw, DateTime? PocDataWiadomosci, String PocMessageId, String PocTrescTekst, String PocTrescHtml, Decimal? PocPriorytet, Decimal? PocIdPocztaSkrzynki, Decimal? PocIdDaneBinCalyEmail, Decimal? IdUzytkLog, ref Decimal? OPocIdPoczta, SqlConnection sqlConn) { POCZTA_DODAJ(PocDataOdebrania, PocNadawcaNazwa, PocNadawcaAdres, PocTemat, PocDo, PocDw, PocDataWiadomosci, PocMessageId, PocTrescTekst, PocTrescHtml, PocPriorytet, PocIdPocztaSkrzynki, PocIdDaneBinCalyEmail, IdUzytkLog, ref OPocIdPoczta, sqlConn, null, false); }
        /// <summary>
        /// Stores one message from its sender, subject, PocDo and PocDw lines, dates, plain and
        /// HTML bodies, priority, mailbox id, the id of the stored whole message data and the user
        /// id for logging. The routine's output comes back through OPocIdPoczta.
        /// </summary>
        private void POCZTA_DODAJ(DateTime? PocDataOdebrania, String PocNadawcaNazwa, String PocNadawcaAdres, String PocTemat, String PocDo, String PocDw, DateTime? PocDataWiadomosci, String PocMessageId, String PocTrescTekst, String PocTrescHtml, Decimal? PocPriorytet, Decimal? PocIdPocztaSkrzynki, Decimal? PocIdDaneBinCalyEmail, Decimal? IdUzytkLog, ref Decimal? OPocIdPoczta, SqlConnection sqlConn, SqlTransaction sqlTran, Boolean wTransakcji = false)
        {
            var nazwaFunkcji = "POCZTA_DODAJ";
            var czyZwraca = true;

            var lParam = new List<SqlParameter>();
            lParam.Add(new SqlParameter("@P_POC_DATA_ODEBRANIA", PocDataOdebrania));
            lParam.Add(new SqlParameter("@P_POC_NADAWCA_NAZWA", PocNadawcaNazwa));
            lParam.Add(new SqlParameter("@P_POC_NADAWCA_ADRES", PocNadawcaAdres));
            lParam.Add(new SqlParameter("@P_POC_TEMAT", PocTemat));
            lParam.Add(new SqlParameter("@P_POC_DO", PocDo));
            lParam.Add(new SqlParameter("@P_POC_DW", PocDw));
            lParam.Add(new SqlParameter("@P_POC_DATA_WIADOMOSCI", PocDataWiadomosci));
            lParam.Add(new SqlParameter("@P_POC_MESSAGE_ID", PocMessageId));
            lParam.Add(new SqlParameter("@P_POC_TRESC_TEKST", PocTrescTekst));
            lParam.Add(new SqlParameter("@P_POC_TRESC_HTML", PocTrescHtml));
            lParam.Add(new SqlParameter("@P_POC_PRIORYTET", PocPriorytet));
            lParam.Add(new SqlParameter("@P_POC_ID_POCZTA_SKRZYNKI", PocIdPocztaSkrzynki));
            lParam.Add(new SqlParameter("@P_POC_ID_DANE_BIN_CALY_EMAIL", PocIdDaneBinCalyEmail));
            lParam.Add(new SqlParameter("@P_ID_UZYTK_LOG", IdUzytkLog));
            // InputOutput sends the caller's incoming OPocIdPoczta as well as receiving the
            // routine's value. DbType is set explicitly because a null incoming value gives
            // nothing to infer the type from.
            lParam.Add(new SqlParameter("@O_POC_ID_POCZTA", OPocIdPoczta) { Direction = ParameterDirection.InputOutput, Size = 9, DbType = DbType.Decimal });

            ExecuteNonQuery(nazwaFunkcji, czyZwraca, lParam, sqlConn, sqlTran, wTransakcji);

            // The list still holds the same parameter object, so after ExecuteNonQuery its Value
            // is whatever the routine wrote. DBNull becomes null; otherwise the boxed value is
            // cast to Decimal, so an output of 157 gives OPocIdPoczta = 157m.
            var pOPocIdPoczta = lParam.FirstOrDefault(x => x.ParameterName == "@O_POC_ID_POCZTA");
            OPocIdPoczta = pOPocIdPoczta.Value == DBNull.Value ? null : (Decimal?)pOPocIdPoczta.Value;
        }

        public IList<POCZTA_SKRZYNKI_DO_POBRANIA_LISTA> POCZTA_SKRZYNKI_DO_POBRANIA_LISTA(Boolean wTransakcji) { return POCZTA_SKRZYNKI_DO_POBRANIA_LISTA(null, null, wTransakcji); }
        public IList<POCZTA_SKRZYNKI_DO_POBRANIA_LISTA> POCZTA_SKRZYNKI_DO_POBRANIA_LISTA() { return POCZTA_SKRZYNKI_DO_POBRANIA_LISTA(null, null, false); }
        public IList<POCZTA_SKRZYNKI_DO_POBRANIA_LISTA> POCZTA_SKRZYNKI_DO_POBRANIA_LISTA(SqlTransaction sqlTran) { return POCZTA_SKRZYNKI_DO_POBRANIA_LISTA(sqlTran.Connection, sqlTran, false); }
        public IList<POCZTA_SKRZYNKI_DO_POBRANIA_LISTA> POCZTA_SKRZYNKI_DO_POBRANIA_LISTA(SqlConnection sqlConn) { return POCZTA_SKRZYNKI_DO_POBRANIA_LISTA(sqlConn, null, false); }
        /// <summary>
        /// Takes no parameters and returns one row per mailbox with the PSW_ and POS_ columns of
        /// POCZTA_SKRZYNKI_DO_POBRANIA_LISTA, including login and password, each keyed by
        /// POS_ID_POCZTA_SKRZYNKI.
        /// </summary>
        private IList<POCZTA_SKRZYNKI_DO_POBRANIA_LISTA> POCZTA_SKRZYNKI_DO_POBRANIA_LISTA(SqlConnection sqlConn, SqlTransaction sqlTran, Boolean wTransakcji = false)
        {
            var nazwaFunkcji = "POCZTA_SKRZYNKI_DO_POBRANIA_LISTA";
            var czyZwraca = true;

            var lParam = new List<SqlParameter>();

            return ExecuteReader<Dane.POCZTA_SKRZYNKI_DO_POBRANIA_LISTA>(nazwaFunkcji, czyZwraca, lParam, sqlConn, sqlTran, wTransakcji);
        }

        /// <summary>
        /// Asks the routine whether a message matching the mailbox id, message id, date and subject
        /// is already stored, and returns the answer through OJest. The method is internal and
        /// always runs with a null connection, a null transaction and wTransakcji false.
        /// </summary>
        internal void POCZTA_SPRAWDZ_MESSAGE_ID(Decimal? PocIdPocztaSkrzynki, String MessageId, DateTime? DataWiadomosci, String Temat, ref Boolean? OJest)
        {
            var nazwaFunkcji = "POCZTA_SPRAWDZ_MESSAGE_ID";
            var czyZwraca = true;

            var lParam = new List<SqlParameter>();
            // Unlike the other methods, each parameter here is created with an explicit SqlDbType,
            // so the server type does not depend on the runtime type of the value. The Decimal?
            // mailbox id is sent as Int.
            lParam.Add(new SqlParameter("@P_POC_ID_POCZTA_SKRZYNKI", SqlDbType.Int) { Value = PocIdPocztaSkrzynki });
            lParam.Add(new SqlParameter("@P_MESSAGE_ID", SqlDbType.VarChar) { Value = MessageId });
            lParam.Add(new SqlParameter("@P_DATA_WIADOMOSCI", SqlDbType.DateTime) { Value = DataWiadomosci });
            lParam.Add(new SqlParameter("@P_TEMAT", SqlDbType.VarChar) { Value = Temat });
            // A Bit InputOutput parameter of size 1 lets the routine write its answer back; the
            // incoming OJest is sent as well.
            lParam.Add(new SqlParameter("@O_JEST", SqlDbType.Bit) { Value = OJest, Direction = ParameterDirection.InputOutput, Size = 1 });

            ExecuteNonQuery(nazwaFunkcji, czyZwraca, lParam, null, null, false);

            var pOJest = lParam.FirstOrDefault(x => x.ParameterName == "@O_JEST");
            // Same read-back as in POCZTA_DODAJ: DBNull gives null, otherwise the bit arrives as a
            // Boolean, so a routine output of 1 gives OJest = true.
            OJest = pOJest.Value == DBNull.Value ? null : (Boolean?)pOJest.Value;
        }

        public void POCZTA_ZALACZNIKI_DODAJ(String PozNazwa, Decimal? PozRozmiar, String PozIdSFormatowPlikow, Decimal? PozIdPoczta, Decimal? PozIdDaneBin) { POCZTA_ZALACZNIKI_DODAJ(PozNazwa, PozRozmiar, PozIdSFormatowPlikow, PozIdPoczta, PozIdDaneBin, null, null, false); }
        public void POCZTA_ZALACZNIKI_DODAJ(String PozNazwa, Decimal? PozRozmiar, String PozIdSFormatowPlikow, Decimal? PozIdPoczta, Decimal? PozIdDaneBin, Boolean wTransakcji) { POCZTA_ZALACZNIKI_DODAJ(PozNazwa, PozRozmiar, PozIdSFormatowPlikow, PozIdPoczta, PozIdDaneBin, null, null, wTransakcji); }
        public void POCZTA_ZALACZNIKI_DODAJ(String PozNazwa, Decimal? PozRozmiar, String PozIdSFormatowPlikow, Decimal? PozIdPoczta, Decimal? PozIdDaneBin, SqlTransaction sqlTran) { POCZTA_ZALACZNIKI_DODAJ(PozNazwa, PozRozmiar, PozIdSFormatowPlikow, PozIdPoczta, PozIdDaneBin, sqlTran.Connection, sqlTran, false); }
        public void POCZTA_ZALACZNIKI_DODAJ(String PozNazwa, Decimal? PozRozmiar, String PozIdSFormatowPlikow, Decimal? PozIdPoczta, Decimal? PozIdDaneBin, SqlConnection sqlConn) { POCZTA_ZALACZNIKI_DODAJ(PozNazwa, PozRozmiar, PozIdSFormatowPlikow, PozIdPoczta, PozIdDaneBin, sqlConn, null, false); }
        /// <summary>
        /// Adds one attachment row from its name, size, file format id, PozIdPoczta and
        /// PozIdDaneBin. PozIdSFormatowPlikow is a string, the same type as
        /// S_FORMATOW_PLIKOW_LISTA.ID_S_FORMATOW_PLIKOW.
        /// </summary>
        private void POCZTA_ZALACZNIKI_DODAJ(String PozNazwa, Decimal? PozRozmiar, String PozIdSFormatowPlikow, Decimal? PozIdPoczta, Decimal? PozIdDaneBin, SqlConnection sqlConn, SqlTransaction sqlTran, Boolean wTransakcji = false)
        {
            var nazwaFunkcji = "POCZTA_ZALACZNIKI_DODAJ";
            var czyZwraca = true;

            var lParam = new List<SqlParameter>();
            lParam.Add(new SqlParameter("@P_POZ_NAZWA", PozNazwa));
            lParam.Add(new SqlParameter("@P_POZ_ROZMIAR", PozRozmiar));
            lParam.Add(new SqlParameter("@P_POZ_ID_S_FORMATOW_PLIKOW", PozIdSFormatowPlikow));
            lParam.Add(new SqlParameter("@P_POZ_ID_POCZTA", PozIdPoczta));
            lParam.Add(new SqlParameter("@P_POZ_ID_DANE_BIN", PozIdDaneBin));

            ExecuteNonQuery(nazwaFunkcji, czyZwraca, lParam, sqlConn, sqlTran, wTransakcji);
        }

        public IList<S_FORMATOW_PLIKOW_LISTA> S_FORMATOW_PLIKOW_LISTA(Boolean wTransakcji) { return S_FORMATOW_PLIKOW_LISTA(null, null, wTransakcji); }
        public IList<S_FORMATOW_PLIKOW_LISTA> S_FORMATOW_PLIKOW_LISTA() { return S_FORMATOW_PLIKOW_LISTA(null, null, false); }
        public IList<S_FORMATOW_PLIKOW_LISTA> S_FORMATOW_PLIKOW_LISTA(SqlTransaction sqlTran) { return S_FORMATOW_PLIKOW_LISTA(sqlTran.Connection, sqlTran, false); }
        public IList<S_FORMATOW_PLIKOW_LISTA> S_FORMATOW_PLIKOW_LISTA(SqlConnection sqlConn) { return S_FORMATOW_PLIKOW_LISTA(sqlConn, null, false); }
        /// <summary>
        /// Takes no parameters and returns the file format list as S_FORMATOW_PLIKOW_LISTA rows,
        /// each keyed by ID_S_FORMATOW_PLIKOW.
        /// </summary>
        private IList<S_FORMATOW_PLIKOW_LISTA> S_FORMATOW_PLIKOW_LISTA(SqlConnection sqlConn, SqlTransaction sqlTran, Boolean wTransakcji = false)
        {
            var nazwaFunkcji = "S_FORMATOW_PLIKOW_LISTA";
            var czyZwraca = true;

            var lParam = new List<SqlParameter>();

            return ExecuteReader<Dane.S_FORMATOW_PLIKOW_LISTA>(nazwaFunkcji, czyZwraca, lParam, sqlConn, sqlTran, wTransakcji);
        }

    }
}
