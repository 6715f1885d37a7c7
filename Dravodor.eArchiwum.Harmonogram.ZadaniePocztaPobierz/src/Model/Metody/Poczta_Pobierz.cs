/*
 * Downloads mail from every mailbox the database lists and stores each message, its recipients and
 * its compressed attachments in the database. Wykonaj walks the mailbox list. For each mailbox it
 * builds a POP configuration and an EmailZapisywacz_Automat wired to three callbacks here
 * (ZapisEmaila, SprawdzCzyJuzPobrany, ZapiszBladDoBazy), takes a server-wide lock through
 * RozpocznijPobieraniePoczty, and only then calls Poczta.PobierzPoczte. The callbacks cast the
 * writer back to EmailZapisywacz_Automat to read the mailbox id, so they work only with that
 * writer type. Errors are logged to file and database and kept within one mailbox or one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dravodor.eArchiwum.Zadania;
using Dravodor.eArchiwum.Zadania.Wspolne;

using Dravodor.eArchiwum.Zadania.Wspolne.Uzytki;
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL;
using Dravodor.eArchiwum.Zadania.Wspolne.Klasy;
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Klasy;
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL.Dane;
using Poczta = Dravodor.ObslugaEmail.Poczta;
using Dravodor.ObslugaEmail.Klasy;
using System.Data.SqlClient;
using System.IO;
using Dravodor.ObslugaEmail.Interfejsy;

namespace Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.Metody
{
    internal class Poczta_Pobierz : MetodaWzor
    {
        public Poczta_Pobierz(KontekstAplikacji kontekstAplikacji)
            : base(kontekstAplikacji)
        {
        }

        /// <summary>
        /// The outer finally logs the end even if starting the file log fails. The inner catch
        /// covers a failure to read the mailbox list, and the catch inside the loop keeps one
        /// failing mailbox from stopping the rest.
        /// </summary>
        public void Wykonaj()
        {
            string aktualnaMetoda = Stale.Metody.Poczta_Pobierz;

            try
            {
                /* Pobranie nazwy i wersji assembly */
                string wersja = UzytkiWspolne.WersjaAssembly(Assembly.GetExecutingAssembly());

                _LogPlik.WystartujLog(wersja);

                try
                {
                    _LogBaza.Loguj(aktualnaMetoda, "Uruchomione");

                    IList<POCZTA_SKRZYNKI_DO_POBRANIA_LISTA> listaSkrzynek = _dal.POCZTA_SKRZYNKI_DO_POBRANIA_LISTA();

                    // One logger serves all mailboxes. Every detail flag follows the single
                    // CzyPelnyLog setting, and its output goes through Loguj_MetodaDoPrzekazania,
                    // which prefixes the thread id.
                    IEmailLogger loggerEmaili = new EmailLogger((s) => Loguj_MetodaDoPrzekazania(s))
                    {
                        CzyLogowacKlienta = _Konfig.CzyPelnyLog,
                        CzyLogowacSerwer = _Konfig.CzyPelnyLog,
                        CzyLogowacUri = _Konfig.CzyPelnyLog,
                        CzyLogowacTekst = _Konfig.CzyPelnyLog
                    };

                    foreach (var skrzynka in listaSkrzynek)
                    {
                        _LogPlik.Loguj(String.Format("+++++ Serwer poczty: {0} [{1}:{2}], Skrzynka: {3} [{4}]", skrzynka.PSW_NAZWA, skrzynka.PSW_ADRES, skrzynka.PSW_PORT, skrzynka.POS_NAZWA, skrzynka.POS_LOGIN));
                        try
                        {
                            // PSW_PORT.Value throws InvalidOperationException when the port is
                            // null. The per-mailbox catch logs that and moves on to the next
                            // mailbox.
                            IEmailKonfiguracja konfiguracja = new EmailKonfiguracja() 
                            { 
                                Pop_Serwer = skrzynka.PSW_ADRES,
                                Pop_Port = skrzynka.PSW_PORT.Value,
                                Pop_Login = skrzynka.POS_LOGIN,
                                Pop_Haslo = skrzynka.POS_HASLO
                            };

                            // The mailbox id travels on the writer so that the callbacks can read
                            // it back through a cast.
                            IEmailZapisywacz zapisywacz = new EmailZapisywacz_Automat(ZapisEmaila, SprawdzCzyJuzPobrany, ZapiszBladDoBazy, skrzynka.POS_ID_POCZTA_SKRZYNKI.Value) 
                            {
                                CzyZapisywac = true
                            };


                            // The lock is taken anew for each mailbox. A null result means the
                            // lock or the connection could not be obtained, and the reason has
                            // already been logged. The mailbox is then skipped without raising an
                            // error here.
                            using (IDisposable polaczenie = RozpocznijPobieraniePoczty(Loguj_MetodaDoPrzekazania))
                            {
                                if (polaczenie != null)
                                {
                                    Poczta.PobierzPoczte(konfiguracja, zapisywacz, loggerEmaili);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _LogPlik.LogujBlad(ex, "Błąd podczas pobierania poczty ze skrzynki: " + skrzynka.POS_NAZWA + " [" + skrzynka.POS_LOGIN + "]");
                            _LogBaza.LogujBlad(aktualnaMetoda, ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _LogPlik.LogujBlad(ex, "");
                    _LogBaza.LogujBlad(aktualnaMetoda, ex);
                }
            }
            finally
            {
                _LogBaza.Loguj(aktualnaMetoda, "Zakończone");
            }
        }

        /// <summary>
        /// Uses a global temporary table in tempdb, visible to every session on the server, as a
        /// lock. If it already exists, raiserror with severity 16 makes ExecuteNonQuery throw a
        /// SqlException; otherwise the table is created. The table belongs to this connection's
        /// session, so the open connection itself is returned as the IDisposable and must stay
        /// alive for the whole download. On any failure the connection is disposed, the exception
        /// chain goes to zapiszLog, and null is returned.
        /// </summary>
        private IDisposable RozpocznijPobieraniePoczty(Action<string> zapiszLog)
        {
            SqlConnection conn = _dal.UtworzConn(null, null);

            try
            {
                //ustawienie globalnego locka, aby nie dopuścić dwóch równoległych pobrań poczty (w tym i też innej usługi której dotyczy lock)
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "if object_id('tempdb..##POBIERANIE_POCZTY_8A24DA4A') is not null begin raiserror ('Pocztę pobiera aktualnie ktoś inny',16,1); return; end; create table ##POBIERANIE_POCZTY_8A24DA4A (dane varchar(1000));";
                    cmd.ExecuteNonQuery();
                }

                return conn;
            }
            catch (Exception ex)
            {
                conn.Dispose();

                if (zapiszLog != null)
                    zapiszLog(ex.ExtZwrocWyjatki(" ==> "));
                return null;
            }
        }

        /// <summary>
        /// Error callback for the writer. The message goes only to the database log, and the
        /// zapisywacz argument is not used.
        /// </summary>
        private void ZapiszBladDoBazy(IEmailZapisywacz zapisywacz, string komunikat)
        {
            _LogBaza.LogujBlad(Stale.Metody.Poczta_Pobierz, komunikat, "");
        }

        /// <summary>
        /// Returns true only when the DAL sets wynik to true. A null result or any exception yields
        /// false, so the message is then reported as not yet downloaded.
        /// </summary>
        private bool SprawdzCzyJuzPobrany(IEmailZapisywacz zapisywacz, string messageId, DateTime? dataWiadomosci, string temat)
        {
            bool? wynik = false;

            try
            {
                /* Sprawdzanie czy już wcześniej ten msgid był zapisywany */
                _dal.POCZTA_SPRAWDZ_MESSAGE_ID(((EmailZapisywacz_Automat)zapisywacz).IdSkrzynkiEmail, messageId, dataWiadomosci, temat, 
                    ref wynik);

                if (wynik == true)
                {
                    _LogPlik.Loguj(String.Format("Mail był już pobrany (msgId: {0}, data: {1}, temat: {2})", messageId, dataWiadomosci, temat));
                }
            }
            catch (Exception ex)
            {
                _LogPlik.LogujBlad(ex, "");
                _LogBaza.LogujBlad(Stale.Metody.Poczta_Pobierz, ex);
            }

            return wynik.GetValueOrDefault();
        }

        /// <summary>
        /// Stores one message in a single transaction: the whole raw email compressed into
        /// DANE_BIN, the POCZTA row, its Do and Dw recipients, and each attachment as its own
        /// DANE_BIN row plus a POCZTA_ZALACZNIKI row. czyUsunac stays true only if Commit is
        /// reached. Any exception sets it to false after the transaction's Dispose has rolled back
        /// the inserts. czyPrzerwac is always false.
        /// </summary>
        private void ZapisEmaila(IEmailZapisywacz zapisywacz, EmailWiadomosc emailWiadomosc, out bool czyUsunac, out bool czyPrzerwac)
        {
            czyUsunac = true;
            czyPrzerwac = false;

            /* Zapisanie emaila */
            try
            {
                /* Zapisanie wiadomość do bazy */
                _LogPlik.Loguj("Zapisuję majla od '" + emailWiadomosc.AdresOd.FirstOrDefault()?.Adres + "' temat: '" + emailWiadomosc.Temat + "'");

                // A fresh connection is used for each message, separate from the lock connection.
                // The State check opens it only if UtworzConn returned it closed.
                using (SqlConnection conn = _dal.UtworzConn(null, null))
                {
                    if (conn.State == System.Data.ConnectionState.Closed)
                    {
                        conn.Open();
                    }

                    using (SqlTransaction tran = conn.BeginTransaction())
                    {
                        /* Zapisanie emaila jako binarke */
                        byte[] bajty = emailWiadomosc.CalyEmail.Kompresuj(Stale.DomyslnyTypKompresji);
                        
                        // Single() requires the insert to return exactly one row. Any other count
                        // throws and aborts this message.
                        int idDaneBin = _dal.DANE_BIN_DODAJ(Guid.NewGuid(), bajty, Stale.DomyslnyTypKompresji, tran).Single().ID_DANE_BIN.Value;

                        /* Korekta daty, jak jest nieprawidłowa (pobierana jest data z wiadomości) */
                        if (emailWiadomosc.DataWiadomosci.Date < new DateTime(1900, 01, 01) || emailWiadomosc.DataWiadomosci.Date > new DateTime(9999, 12, 31))
                        {
                            _LogBaza.LogujBlad(Stale.Metody.Poczta_Pobierz, "Nieprawidłowa data wiadomości: " + emailWiadomosc.DataWiadomosci.ToString("yyyy-MM-dd HH:mm:ss"), "");
                            emailWiadomosc.DataWiadomosci = DateTime.Today;
                        }
                        /* Dodanie pozycji */
                        decimal? poczta_id = null;
                        // The DAL fills poczta_id through ref, and that id then keys every
                        // recipient and attachment row. All calls share tran.
                        _dal.POCZTA_DODAJ(null, emailWiadomosc.AdresOd.FirstOrDefault()?.Nazwa, emailWiadomosc.AdresOd.FirstOrDefault()?.Adres, emailWiadomosc.Temat, emailWiadomosc.Naglowek_Do,
                            emailWiadomosc.Naglowek_DW, emailWiadomosc.DataWiadomosci, emailWiadomosc.MessageID, emailWiadomosc.TrescTekst, emailWiadomosc.TrescHtml, emailWiadomosc.Priorytet,
                            ((EmailZapisywacz_Automat)zapisywacz).IdSkrzynkiEmail, idDaneBin, _Konfig.IdUzytkownika, ref poczta_id, tran);

                        /* Zapisanie adresatów */
                        foreach (var adresat in emailWiadomosc.AdresDo)
                        {
                            _dal.POCZTA_ADRESACI_DODAJ(Stale.Poczta.TypyAdresatow.Do, adresat.Adres, adresat.Nazwa, poczta_id, tran);
                        }
                        foreach (var adresat in emailWiadomosc.AdresDw)
                        {
                            _dal.POCZTA_ADRESACI_DODAJ(Stale.Poczta.TypyAdresatow.Dw, adresat.Adres, adresat.Nazwa, poczta_id, tran);
                        }

                        /* Zapisanie plików */
                        foreach (var z in emailWiadomosc.Zalaczniki)
                        {
                            // bajty and idDaneBin are reused for each attachment. The stored
                            // length is that of the uncompressed content.
                            bajty = z.Tresc.Kompresuj(Stale.DomyslnyTypKompresji);
                            idDaneBin = _dal.DANE_BIN_DODAJ(Guid.NewGuid(), bajty, Stale.DomyslnyTypKompresji, tran).Single().ID_DANE_BIN.Value;

                            _dal.POCZTA_ZALACZNIKI_DODAJ(z.Nazwa, z.Tresc.Length, ZwrocFormatPliku(z.Nazwa), poczta_id, idDaneBin, tran);
                        }

                        // Commit is the only point where the message becomes persistent. An
                        // exception before it leaves nothing of this message in the database.
                        tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                czyUsunac = false;
                _LogPlik.LogujBlad(ex, "");
                _LogBaza.LogujBlad(Stale.Metody.Poczta_Pobierz, ex);
            }
        }

        /// <summary>
        /// Pobranie identyfikatora formatu z rozszerzenia pliku. Identyfikatory pochodzą ze słownika.
        /// Jeśli nie zostanie dopasowany żaden format, to zostanie zwrócona wartość indeterminowana.
        /// </summary>
        private string ZwrocFormatPliku(string nazwa)
        {
            // After disallowed characters are stripped, only the last extension counts:
            // "raport.final.PDF" gives ".PDF".
            string rozszerzenie = Path.GetExtension(nazwa.ExtUsunNiedozwoloneZnakiZNazwyPliku());

            return RozpoznajFormatPliku(rozszerzenie);
        }

        /// <summary>
        /// Pobranie identyfikatora formatu po rozszerzeniu pliku. Identyfikatory pochodzą ze słownika.
        /// Jeśli nie zostanie dopasowany żaden format, to zostanie zwrócona wartość indeterminowana.
        /// </summary>
        private string RozpoznajFormatPliku(string rozszerzenie)
        {
            // Example with separator ",": a ROZSZERZENIA value of "jpg,jpeg" becomes ",JPG,JPEG,",
            // which contains ",JPEG,". Wrapping both sides in separators stops "PEG" from matching
            // inside "JPEG".
            var sep = _Konfig.SeparatorList;

            if (!rozszerzenie.ExtIsNullOrWhitespace())
            {
                // ".pdf" becomes "PDF". A lone "." becomes empty and falls through to the
                // undetermined format.
                rozszerzenie = rozszerzenie.TrimStart('.').ToUpper();

                if (!rozszerzenie.ExtIsNullOrWhitespace())
                {
                    // The first format whose list contains the extension wins, so if an extension
                    // is listed under two formats, the order the DAL returns decides.
                    S_FORMATOW_PLIKOW_LISTA format = _dal.S_FORMATOW_PLIKOW_LISTA().FirstOrDefault(x => (sep + x.ROZSZERZENIA.ToUpper() + sep).Contains(sep + rozszerzenie + sep));
                    if (format != null)
                    {
                        return format.ID_S_FORMATOW_PLIKOW;
                    }
                }
            }

            /* Brak takiego formatu w bazie */
            return _Konfig.NieokreslonyFormatPliku;
        }
    }
}
