/*
 * Talks to mail servers through MailKit: one routine sends a batch over a single SMTP session, the
 * other downloads every POP3 message, hands it to storage and marks it for deletion. Sending
 * catches errors and only logs them, reporting per-item outcomes to each item; downloading records
 * per-message errors and continues, but rethrows session-level failures with the stage they
 * happened in. Both turn exception chains into one line with ExtZwrocWyjatki.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Net.Pop3;
using MailKit.Net.Proxy;
using MailKit.Security;
using MimeKit;
using Dravodor.ObslugaEmail.Klasy;
using Dravodor.ObslugaEmail.Interfejsy;

namespace Dravodor.ObslugaEmail
{

    public static class Extensions
    {
        /// <summary>
        /// Joins the messages of the exception and each inner one, outermost first. Example: "A"
        /// wrapping "B" gives "A ==&gt; B". A null exception leaves the list empty, so Aggregate
        /// throws and an exception named ExtZwrocWyjatki results.
        /// </summary>
        public static string ExtZwrocWyjatki(this Exception ex, string separator = " ==> ")
        {
            try
            {
                var komunikaty = new System.Collections.Generic.List<string>();
                while (ex != null)
                {
                    komunikaty.Add(ex.Message);
                    ex = ex.InnerException;
                }
                return komunikaty.Aggregate((x, y) => x + separator + y);
            }
            catch (Exception ex_wewn)
            {
                throw new Exception("ExtZwrocWyjatki", ex_wewn);
            }
        }
    }

    internal static class MailKitWrapper
    {
        public static async Task WyslijIZapiszEmaile(IWiadomosciDoWyslania wiadomosciDoWyslania, IEmailKonfiguracja konfig, IEmailLogger? logger, CancellationToken cancellationToken)
        {
            // Wiadomosci is enumerated here and again by the loop, so it must yield the same items
            // both times; an empty batch is logged but still connects and authenticates.
            if (!wiadomosciDoWyslania.Wiadomosci.Any()) logger?.Loguj("Brak wiadomości do wysłania");

            // Connection, authentication and cancellation failures all end in the catch below and
            // are only logged; after such an early failure no item receives ZapiszInfo.
            try
            {
                using (var client = new SmtpClient())
                {
                    await SmtpPolacz(konfig, client, cancellationToken).ConfigureAwait(false);
                    await SmtpUwierzytelnij(konfig, client, cancellationToken).ConfigureAwait(false);

                    foreach (var wiad in wiadomosciDoWyslania.Wiadomosci)
                    {
                        // Cancellation throws here and lands in the outer catch, so the caller
                        // sees a logged error rather than a cancelled task.
                        cancellationToken.ThrowIfCancellationRequested();
                        EmailWiadomosc wiadomosc;
                        // A failure building one message is reported to that item and the loop
                        // moves on, keeping the same SMTP session.
                        try
                        {
                            wiadomosc = await wiad.ZwrocWiadomoscDoWyslania(logger, cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logger?.Loguj("Faktura [" + wiad.Nazwa + "]: Błąd podczas przygotowania wiadomości do wysłania: " + ex.ExtZwrocWyjatki());
                            wiad.ZapiszInfo(true, "Błąd podczas przygotowania wiadomości do wysłania: " + ex.ExtZwrocWyjatki());
                            continue;
                        }

                        try
                        {
                            await SmtpWyslijWiadomosc(wiadomosc, client, konfig, cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logger?.Loguj("Faktura [" + wiad.Nazwa + "]: Błąd podczas wysyłki wiadomości: " + ex.ExtZwrocWyjatki());
                            wiad.ZapiszInfo(true, "Błąd podczas wysyłki wiadomości: " + ex.ExtZwrocWyjatki());
                            continue;
                        }

                        logger?.Loguj("Faktura [" + wiad.Nazwa + "]: wysłano wiadomość z e-fakturą KSeF w formacie PDF");
                        wiad.ZapiszInfo();
                    }

                    // Reached only when the loop finishes; on an exception the using block
                    // disposes the client without a graceful QUIT.
                    await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                logger?.Loguj("Błąd: " + ex.ExtZwrocWyjatki());
            }
        }

        /// <summary>
        /// SecureSocketOptions.Auto lets MailKit choose implicit TLS or STARTTLS from port and
        /// server capabilities. Here and in the two methods below, the rethrown exception keeps
        /// only the original's message text, not the exception itself.
        /// </summary>
        private static async Task SmtpPolacz(IEmailKonfiguracja konfig, SmtpClient client, CancellationToken cancellationToken)
        {
            try
            {
                await client.ConnectAsync(konfig.Smtp_Serwer, konfig.Smtp_Port, SecureSocketOptions.Auto, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new Exception("Błąd podczas łączenia do serwera SMTP: " + ex.ExtZwrocWyjatki());
            }
        }

        private static async Task SmtpUwierzytelnij(IEmailKonfiguracja konfig, SmtpClient client, CancellationToken cancellationToken)
        {
            try
            {
                await client.AuthenticateAsync(konfig.Smtp_Login, konfig.Smtp_Haslo, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new Exception("Błąd podczas uwierzytelniania na serwerze SMTP: " + ex.ExtZwrocWyjatki());
            }
        }

        /// <summary>
        /// Sender and From always come from the configuration, whatever AdresOd holds; recipients
        /// get Nazwa as display name.
        /// </summary>
        private static async Task SmtpWyslijWiadomosc(EmailWiadomosc wiadomosc, SmtpClient client, IEmailKonfiguracja konfig, CancellationToken cancellationToken)
        {
            try
            {
                var email = new MimeMessage();
                email.Subject = wiadomosc.Temat;
                email.Sender = new MailboxAddress(konfig.Smtp_NazwaNadawcy, konfig.Smtp_AdresNadawcy);
                email.From.Add(new MailboxAddress(konfig.Smtp_NazwaNadawcy, konfig.Smtp_AdresNadawcy));

                var protectedEmailInformation = new System.Collections.Generic.List<string>();
                DodajOdbiorcow(email.To, wiadomosc.AdresDo, "TO", protectedEmailInformation);
                DodajOdbiorcow(email.Cc, wiadomosc.AdresDw, "CC", protectedEmailInformation);
                DodajOdbiorcow(email.Bcc, wiadomosc.AdresUdw, "BCC", protectedEmailInformation);
                // Reply-To is set only when given, wrapped in a one-element list to reuse the
                // recipient helper.
                if (wiadomosc.AdresOdpowiedzDo != null)
                    DodajOdbiorcow(email.ReplyTo, new() { wiadomosc.AdresOdpowiedzDo }, "ReplyTo", protectedEmailInformation);

                // With both bodies set MimeKit builds a plain-text and HTML alternative; a null
                // body is left out.
                var bodyBuilder = new BodyBuilder();
                bodyBuilder.HtmlBody = wiadomosc.TrescHtml;
                bodyBuilder.TextBody = wiadomosc.TrescTekst;

                foreach (var zalacznik in wiadomosc.Zalaczniki)
                {
                    // ContentType needs a media type and subtype; a null one throws, which
                    // surfaces as a send error for this item.
                    bodyBuilder.Attachments.Add(zalacznik.Nazwa, zalacznik.Tresc, new ContentType(zalacznik.MediaType, zalacznik.MediaSubType));
                }

                email.Body = bodyBuilder.ToMessageBody();

                await client.SendAsync(email, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new Exception("Błąd podczas wysyłania wiadomości: " + ex.ExtZwrocWyjatki());
            }
        }

        /// <summary>
        /// Entries from EmailAdres.ZwrocListe carry the address as Nazwa, so they show the address
        /// as their own display name.
        /// </summary>
        private static void DodajOdbiorcow(InternetAddressList target, System.Collections.Generic.List<EmailAdres> odbiorcy, string prefix, System.Collections.Generic.List<string> protectedEmailInformation)
        {
            if (odbiorcy.Any())
            {

                foreach (var odb in odbiorcy)
                {
                    target.Add(new MailboxAddress(odb.Nazwa, odb.Adres));
                }
            }
        }

        /// <summary>
        /// Downloads messages synchronously over one POP3 session; each one is checked for
        /// duplication, copied with headers, addresses, raw bytes and selected attachments into
        /// EmailWiadomosc, then storage decides about deletion and stopping.
        /// </summary>
        public static void PobierzZapiszIUsunEmaile(IEmailKonfiguracja konfig, IEmailZapisywacz? zapisywacz, IEmailLogger? logger)
        {
            // Adds TLS 1.2 to the process-wide setting for legacy .NET networking, keeping
            // protocols already enabled.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            // Names the current stage so error messages say where a failure happened.
            string etap = "Początek";
            try
            {
                // Passing the logger as protocol logger routes raw POP3 traffic to LogClient and
                // LogServer.
                using (var client = logger != null ? new Pop3Client(logger) : new Pop3Client())
                {
                    etap = "Łączenie z serwerem";
                    logger?.Loguj(etap);
                    // The certificate is accepted only with no policy errors, which are logged
                    // first; revocation checks are off and only TLS 1.2 is allowed.
                    client.ServerCertificateValidationCallback += ((object s, X509Certificate c, X509Chain h, SslPolicyErrors e) =>
                    {
                        logger?.Loguj(string.Format("Walidacja certyfikatu: błędy: {0}", e));
                        return e == SslPolicyErrors.None;
                    });
                    client.CheckCertificateRevocation = false;
                    client.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;

                    client.Connect(konfig.Pop_Serwer, konfig.Pop_Port, SecureSocketOptions.Auto);

                    etap = "Uwierzytelnianie";
                    logger?.Loguj(etap);
                    // Removing XOAUTH2 keeps MailKit from choosing OAuth, so the login and
                    // password below are used.
                    client.AuthenticationMechanisms.Remove("XOAUTH2");
                    client.Authenticate(konfig.Pop_Login, konfig.Pop_Haslo);
                    logger?.LogujZawsze(string.Format("Liczba e-maili: {0}", client.Count));

                    // Indexes stay valid after DeleteMessage because POP3 only marks messages
                    // deleted; the server removes them when Disconnect(true) sends QUIT.
                    for (int i = 0; i < client.Count; i++)
                    {
                        etap = string.Format("Pobieranie e-maila nr: {0}", i + 1);
                        logger?.Loguj(etap);
                        // A failure with one message is logged with its stage, recorded through
                        // ZapiszBladDoBazy, and the loop goes on; that message is not deleted and
                        // stays on the server.
                        try
                        {
                            var message = client.GetMessage(i);

                            etap = string.Format("Sprawdzanie e-maila nr: {0} (msgId: {1}) czy był już pobrany", i + 1, message.MessageId);
                            logger?.Loguj(etap);
                            // Only header fields are filled before the duplicate check, so skipped
                            // messages cost no address or attachment parsing; the date is
                            // converted to local time.
                            EmailWiadomosc emailWiadomosc = new EmailWiadomosc
                            {
                                MessageID = message.MessageId,
                                DataWiadomosci = message.Date.LocalDateTime,
                                
                                TrescTekst = message.TextBody,
                                TrescHtml = message.HtmlBody,
                                Temat = message.Subject,
                                Priorytet = (int)message.XPriority,
                                Naglowek_Do = message.Headers[HeaderId.To],
                                Naglowek_DW = message.Headers[HeaderId.Cc]
                            };
                            // A duplicate is skipped without deletion; with no storage object the
                            // comparison with true is false and the message is processed.
                            if (zapisywacz?.SprawdzCzyJuzPobrany(emailWiadomosc.MessageID, emailWiadomosc.DataWiadomosci, emailWiadomosc.Temat) == true)
                            {
                                continue;
                            }
                            // A subject starting with this marker raises a deliberate error to
                            // exercise the per-message error path.
                            if ((emailWiadomosc.Temat ?? "").StartsWith("TEST BLEDNEGO EMAILA DRAVODOR"))
                            {
                                throw new Exception("Testowy błąd - błąd przy odbiorze e-maila");
                            }
                            // Mailboxes flattens address groups into individual mailboxes; Bcc is
                            // not read.
                            emailWiadomosc.AdresDo.AddRange(message.To.Mailboxes.Select(x => ZwrocMailboxAddress(x)).Select(x => new EmailAdres { Adres = x.Address, Nazwa = x.Name }));
                            emailWiadomosc.AdresDw.AddRange(message.Cc.Mailboxes.Select(x => ZwrocMailboxAddress(x)).Select(x => new EmailAdres { Adres = x.Address, Nazwa = x.Name }));
                            emailWiadomosc.AdresOd.AddRange(message.From.Mailboxes.Select(x => ZwrocMailboxAddress(x)).Select(x => new EmailAdres { Adres = x.Address, Nazwa = x.Name }));
                            emailWiadomosc.CalyEmail = message.ExtMimeMessageDoByteArray();

                            etap = string.Format("Odczyt załączników e-maila nr: {0}", i + 1);
                            logger?.Loguj(etap);
                            foreach (var attachment in message.BodyParts)
                            {
                                if (attachment is MimePart mp)
                                {
                                    // A part is kept when marked as an attachment or having
                                    // content and a file name, then only if not inline or its name
                                    // ends in .pdf. Example: an inline logo.png is skipped, an
                                    // inline invoice.pdf kept, and a named part without
                                    // Content-Disposition kept because its null disposition
                                    // differs from "inline".
                                    if (mp.IsAttachment || (mp.Content != null && mp.ExtMimePartHasFileName()))
                                    {
                                        if (mp.ContentDisposition?.Disposition.ExtIsNull("")!= "inline" || string.Equals(Path.GetExtension(mp.ExtMimePartGetFileName()), ".pdf", StringComparison.OrdinalIgnoreCase))
                                        {
                                            emailWiadomosc.Zalaczniki.Add(new EmailZalacznik
                                            {
                                                Nazwa = mp.ExtMimePartGetFileName().ExtIsNull("brak_nazwy_zalacznika"),
                                                MediaType = mp.ContentType?.MediaType,
                                                MediaSubType = mp.ContentType?.MediaSubtype,
                                                Format = mp.ContentType?.Format,
                                                Tresc = mp.ExtMimeMessageDoByteArray()
                                            });

                                        }
                                    }
                                }
                            }

                            logger?.Loguj(string.Format("Liczba załączników: {0}", emailWiadomosc.Zalaczniki.Count()));


                            // Without storage, or with CzyZapisywac false, nothing is saved or
                            // deleted and the message remains on the server.
                            if (zapisywacz != null && zapisywacz.CzyZapisywac)
                            {
                                zapisywacz.Zapisz(emailWiadomosc, out bool czyUsunac, out bool czyPrzerwac);
                                if (czyUsunac)
                                {
                                    client.DeleteMessage(i);
                                }
                                else
                                {
                                    logger?.Loguj(string.Format("Nie usunięto e-maila nr: {0}", i + 1));
                                }
                                // Stopping comes after the delete decision, so the current message
                                // may still be deleted; disconnecting still runs.
                                if (czyPrzerwac)
                                {
                                    logger?.LogujZawsze(string.Format("Pobieranie przerwane przy e-mailu nr: {0}", i + 1));
                                    break;
                                }
                            }
                            else
                            {
                                logger?.Loguj(string.Format("Nie zapisano e-maila nr: {0}", i + 1));
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.LogujZawsze("Pobieranie emaila: błąd na etapie '" + etap + "'. " + ex.ExtZwrocWyjatki());
                            zapisywacz?.ZapiszBladDoBazy("Pobieranie emaila: błąd na etapie '" + etap + "'. " + ex.ExtZwrocWyjatki());
                        }
                    }

                    etap = "Rozłączanie";
                    logger?.Loguj(etap);
                    client.Disconnect(true);

                    logger?.Loguj("Koniec pobierania e-maili");
                }
            }
            catch (Exception ex)
            {
                // Session-level failures such as connecting, authenticating or disconnecting are
                // rethrown with the stage name and the original as inner exception, unlike the
                // send path.
                throw new Exception("Pobieranie emaili: błąd na etapie '" + etap + "'", ex);
            }
        }

        /// <summary>
        /// Falls back to an empty name and address if the cast fails.
        /// </summary>
        private static MailboxAddress ZwrocMailboxAddress(InternetAddress adres)
        {
            try
            {
                return (MailboxAddress)adres;
            }
            catch (Exception)
            {
                return new MailboxAddress("", "");
            }
        }
    }
}
