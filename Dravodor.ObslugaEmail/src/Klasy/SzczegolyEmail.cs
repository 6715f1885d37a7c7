/*
 * Data types and callback adapters shared by the send and download paths. EmailAdres splits
 * address text into entries, EmailWiadomosc and EmailZalacznik carry a message and its files, and
 * EmailLogger and EmailZapisywacz forward logging and storage calls to caller-supplied delegates,
 * adding only gating and null checks.
 */
using Dravodor.ObslugaEmail.Interfejsy;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Text;

namespace Dravodor.ObslugaEmail.Klasy
{
    public class EmailAdres
    {
        public string Nazwa { get; set; }
        public string Adres { get; set; }

        public static List<EmailAdres> ZwrocListe(params string[] adresyEmail)
        {
            adresyEmail = adresyEmail ?? Array.Empty<string>();

            var lista = new List<EmailAdres>();
            foreach (var tresc in adresyEmail)
            {
                if (!tresc.ExtIsNullOrWhitespace())
                {
                    var podzielone = tresc.Replace(",", ";").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    // Pieces contain no separators, so the recursive call adds each one directly
                    // and recursion is one level deep.
                    if (podzielone.Length > 1) { lista.AddRange(ZwrocListe(podzielone)); continue; }
                    lista.Add(new EmailAdres { Nazwa = tresc.Trim(), Adres = tresc.Trim() });
                }
            }
            return lista;
        }
    }

    public class EmailKonfiguracja : IEmailKonfiguracja
    {
        public string Smtp_Serwer { get; set; }
        public int Smtp_Port { get; set; }
        public string Smtp_Login { get; set; }
        public string Smtp_Haslo { get; set; }
        public string Smtp_AdresNadawcy { get; set; }
        public string Smtp_NazwaNadawcy { get; set; }

        public string Pop_Serwer { get; set; }
        public int Pop_Port { get; set; }
        public string Pop_Login { get; set; }
        public string Pop_Haslo { get; set; }
    }

    /// <summary>
    /// Adapts one text callback to MailKit's IProtocolLogger, prefixing client lines with "CLI: "
    /// and server lines with "SVR: "; every flag starts true, so all output is logged until the
    /// caller turns parts off.
    /// </summary>
    public class EmailLogger : IEmailLogger
    {
        public delegate void LogujDelegate(string tekst);
        private LogujDelegate? _LogujDelegate;

        private void LogujInternal(string tekst)
        {
            if (_LogujDelegate != null && tekst != null) _LogujDelegate(tekst);
        }

        public EmailLogger(LogujDelegate loguj)
        {
            _LogujDelegate = loguj;
        }

        public bool CzyLogowacSerwer { get; set; } = true;
        public bool CzyLogowacKlienta { get; set; } = true;
        public bool CzyLogowacUri { get; set; } = true;
        public bool CzyLogowacTekst { get; set; } = true;


        public void Dispose()
        {

        }

        public void LogClient(byte[] buffer, int offset, int count)
        {
            if (CzyLogowacKlienta) LogujInternal("CLI: " + ZamaskujSekrety(buffer, offset, count));
        }

        /// <summary>
        /// Returns the bytes as ASCII with reported secret ranges replaced by '*'; masking works on
        /// a copy, leaving the caller's buffer untouched. A null detector, or the default one
        /// below, leaves the text unmasked.
        /// </summary>
        private string ZamaskujSekrety(byte[] buffer, int offset, int count)
        {
            var sekrety = AuthenticationSecretDetector?.DetectSecrets(buffer, offset, count);
            if (sekrety == null || sekrety.Count == 0) return System.Text.Encoding.ASCII.GetString(buffer, offset, count);

            var kopia = new byte[count];
            Buffer.BlockCopy(buffer, offset, kopia, 0, count);
            foreach (var sekret in sekrety)
            {
                // StartIndex is treated as a position in the whole buffer, so offset is subtracted
                // and the range clipped to the copy. Example: offset 10, count 20, a secret at 15
                // of length 8 masks copy positions 5 to 12.
                int poczatek = Math.Max(sekret.StartIndex - offset, 0);
                int koniec = Math.Min(sekret.StartIndex + sekret.Length - offset, count);
                for (int i = poczatek; i < koniec; i++) kopia[i] = (byte)'*';
            }
            return System.Text.Encoding.ASCII.GetString(kopia);
        }

        public void LogConnect(Uri uri)
        {
            if (CzyLogowacUri) LogujInternal(string.Format("Uri: {0}", uri));
        }

        public void LogServer(byte[] buffer, int offset, int count)
        {
            if (CzyLogowacSerwer) LogujInternal("SVR: " + System.Text.Encoding.ASCII.GetString(buffer, offset, count));
        }

        /// <summary>
        /// Explicit implementation, so it is reachable only through an IEmailLogger reference;
        /// unlike LogujZawsze it honours CzyLogowacTekst.
        /// </summary>
        void IEmailLogger.Loguj(string tekst)
        {
            if (CzyLogowacTekst) LogujInternal(tekst);
        }

        public void LogujZawsze(string tekst)
        {
            LogujInternal(tekst);
        }

        public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; } = new AuthenticationSecretDetector();
    }

    internal class AuthenticationSecretDetector : IAuthenticationSecretDetector
    {
        /// <summary>
        /// Reports no secrets for any input, so EmailLogger masks nothing unless another detector
        /// is assigned.
        /// </summary>
        public IList<AuthenticationSecret> DetectSecrets(byte[] buffer, int offset, int count)
        {
            return new List<AuthenticationSecret>();
        }
    }

    /// <summary>
    /// All lists are created here so the download code can AddRange into them without null checks.
    /// </summary>
    public class EmailWiadomosc
    {
        public EmailWiadomosc()
        {
            AdresDo = new List<EmailAdres>();
            AdresDw = new List<EmailAdres>();
            AdresUdw = new List<EmailAdres>();
            AdresOd = new List<EmailAdres>();
            Zalaczniki = new List<EmailZalacznik>();
            // 3 is the value MimeKit's X-Priority enumeration uses for normal; downloaded messages
            // overwrite it with their header's value.
            Priorytet = 3;
        }

        public DateTime DataWiadomosci { get; set; }
        public List<EmailAdres> AdresDo { get; set; }
        public List<EmailAdres> AdresDw { get; set; }
        public List<EmailAdres> AdresUdw { get; set; }

        public List<EmailAdres> AdresOd { get; set; }

        public EmailAdres AdresOdpowiedzDo { get; set; }
        public string Temat { get; set; }
        public string TrescTekst { get; set; }
        public string TrescHtml { get; set; }
        public byte[] CalyEmail { get; set; }
        public List<EmailZalacznik> Zalaczniki { get; set; }
        public string MessageID { get; set; }
        public int Priorytet { get; set; }
        public string Naglowek_Do { get; set; }
        public string Naglowek_DW { get; set; }

    }

    public class EmailZalacznik
    {
        public string Nazwa { get; set; }
        public byte[] Tresc { get; set; }
        public string MediaType { get; set; }
        public string MediaSubType { get; set; }
        public string Format { get; set; }
    }

    /// <summary>
    /// Forwards each storage call to its delegate, passing itself first so the delegate can read
    /// CzyZapisywac or call the other members.
    /// </summary>
    public class EmailZapisywacz : IEmailZapisywacz
    {
        public delegate void ZapiszEmailDelegate(IEmailZapisywacz zapisywacz, EmailWiadomosc emailWiadomosc, out bool czyUsunac, out bool czyPrzerwac);
        public delegate bool SprawdzCzyJuzPobranyDelegate(IEmailZapisywacz zapisywacz, string? messageId, DateTime? dataWiadomosci, string? temat);
        public delegate void ZapiszBladDoBazyDelegate(IEmailZapisywacz zapisywacz, string komunikat);

        private ZapiszEmailDelegate? _zapiszEmail;
        private SprawdzCzyJuzPobranyDelegate? _sprawdzCzyJuzPobrany;
        private ZapiszBladDoBazyDelegate? _zapiszBladDoBazy;

        public EmailZapisywacz(ZapiszEmailDelegate zapiszEmail, SprawdzCzyJuzPobranyDelegate sprawdzCzyJuzPobrany, ZapiszBladDoBazyDelegate? zapiszBladDoBazy)
        {
            _zapiszEmail = zapiszEmail;
            _sprawdzCzyJuzPobrany = sprawdzCzyJuzPobrany;
            _zapiszBladDoBazy = zapiszBladDoBazy;
        }

        /// <summary>
        /// Defaults to false, and the download loop saves nothing while it is false, so the caller
        /// must switch it on.
        /// </summary>
        public bool CzyZapisywac { get; set; }

        public void Zapisz(EmailWiadomosc emailWiadomosc, out bool czyUsunac, out bool czyPrzerwac)
        {
            // Preset so that with no delegate the message is neither deleted nor stops the
            // download.
            czyUsunac = false;
            czyPrzerwac = false;
            _zapiszEmail?.Invoke(this, emailWiadomosc, out czyUsunac, out czyPrzerwac);
        }

        public bool SprawdzCzyJuzPobrany(string? messageId, DateTime? dataWiadomosci, string? temat)
        {
            // Without a delegate every message counts as not yet downloaded.
            return _sprawdzCzyJuzPobrany?.Invoke(this, messageId, dataWiadomosci, temat) ?? false;
        }

        public void ZapiszBladDoBazy(string komunikat)
        {
            _zapiszBladDoBazy?.Invoke(this, komunikat);
        }
    }
}
