/*
 * Tests the library's sending path against a local SMTP stub that saves every accepted message as
 * an .eml file in one folder. Wyslij wraps the messages in a Paczka, sends them with fixed SMTP
 * settings and returns the library's log lines. Each Wiadomosc records its outcome in Zapisy
 * through ZapiszInfo. Odebrane reads the folder back with MimeKit and filters by a GUID tag in the
 * subject, because the folder also holds files from other runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dravodor.ObslugaEmail;
using Dravodor.ObslugaEmail.Interfejsy;
using Dravodor.ObslugaEmail.Klasy;
using MimeKit;
using Xunit;

namespace Dravodor.Testy
{
  /// <summary>
  /// Poczta.WyslijWiadomosci przez zaślepkę SMTP ze stubs/Smtp (tests/run.sh: 127.0.0.1:10025, pliki .eml w /tmp/dravodor_smtp).
  /// </summary>
  public class WysylanieEmailTests
  {
    private const string Folder = "/tmp/dravodor_smtp";

    // Wiadomość, jaką podaje wywołujący bibliotekę; bez Tresc przygotowanie kończy się wyjątkiem.
    private class Wiadomosc : IWiadomoscDoWyslania
    {
      public string Nazwa { get; set; }
      public EmailWiadomosc Tresc { get; set; }
      /// <summary>
      /// One entry is added per ZapiszInfo call, so an empty list means the library never reported
      /// an outcome for that message.
      /// </summary>
      public List<string> Zapisy { get; } = new List<string>();

      public Task<EmailWiadomosc> ZwrocWiadomoscDoWyslania(IEmailLogger logger, CancellationToken cancellationToken)
      {
        // A missing Tresc throws here, so tests can simulate a message whose preparation fails.
        if (Tresc == null) throw new InvalidOperationException("brak pliku faktury");
        return Task.FromResult(Tresc);
      }

      public void ZapiszInfo(bool czyBlad = false, string komunikatBledu = null)
      {
        Zapisy.Add(czyBlad ? "błąd: " + komunikatBledu : "wysłano");
      }
    }

    private class Paczka : IWiadomosciDoWyslania
    {
      public IEnumerable<IWiadomoscDoWyslania> Wiadomosci { get; set; }
    }

    private static List<string> Wyslij(string haslo, params Wiadomosc[] wiadomosci)
    {
      var log = new List<string>();
      var konfig = new EmailKonfiguracja { Smtp_Serwer = "127.0.0.1", Smtp_Port = 10025, Smtp_Login = "faktury", Smtp_Haslo = haslo, Smtp_AdresNadawcy = "faktury@firma-testowa.pl", Smtp_NazwaNadawcy = "Firma Testowa" };
      // The asynchronous send is awaited synchronously, so the stub's files exist by the time the
      // method returns.
      Poczta.WyslijWiadomosci(new Paczka { Wiadomosci = wiadomosci }, konfig, new EmailLogger(log.Add), CancellationToken.None).GetAwaiter().GetResult();
      return log;
    }

    private static EmailWiadomosc Email(string temat, params string[] do_)
    {
      // Reply-To is set here; the second message in the first test is built without this helper,
      // so it has none.
      return new EmailWiadomosc { Temat = temat, AdresDo = EmailAdres.ZwrocListe(do_), AdresOdpowiedzDo = new EmailAdres { Adres = "biuro@firma-testowa.pl" }, TrescTekst = "Faktura w załączniku", TrescHtml = "<p>Faktura w załączniku</p>" };
    }

    // Wiadomości przyjęte przez zaślepkę, których temat zawiera znacznik; klucz: odbiorcy z koperty SMTP.
    private static List<(string Koperta, MimeMessage Email)> Odebrane(string znacznik)
    {
      return Directory.GetFiles(Folder, "*.eml").Select(p => MimeMessage.Load(p))
        .Where(m => m.Subject.Contains(znacznik)).Select(m => (m.Headers["X-Koperta-Do"], m)).OrderBy(x => x.Item2.Subject).ToList();
    }

    [Fact]
    public void WyslijWiadomosci_DwieWiadomosciZZalacznikiem()
    {
      var znacznik = Guid.NewGuid().ToString("N");
      var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 faktura FV/1/2026");
      // One string with a semicolon carries two addresses, which ZwrocListe splits, as the To
      // assertion below confirms.
      var pierwsza = Email("A " + znacznik, "jan@klient.pl;anna@klient.pl");
      pierwsza.AdresDw = EmailAdres.ZwrocListe("ksiegowosc@klient.pl");
      pierwsza.AdresUdw.AddRange(EmailAdres.ZwrocListe("archiwum@firma-testowa.pl"));
      pierwsza.Zalaczniki.Add(new EmailZalacznik { Nazwa = "FV_1_2026.pdf", Tresc = pdf, MediaType = "application", MediaSubType = "pdf" });
      var w1 = new Wiadomosc { Nazwa = "FV/1/2026", Tresc = pierwsza };
      var w2 = new Wiadomosc { Nazwa = "FV/2/2026", Tresc = new EmailWiadomosc { Temat = "B " + znacznik, TrescTekst = "y", AdresDo = EmailAdres.ZwrocListe("piotr@klient.pl; ewa@klient.pl", "jan@klient.pl") } };

      Wyslij("haslo-smtp", w1, w2);

      Assert.Equal(new[] { "wysłano" }, w1.Zapisy);
      Assert.Equal(new[] { "wysłano" }, w2.Zapisy);
      var odebrane = Odebrane(znacznik);
      Assert.Equal(2, odebrane.Count);

      var (koperta, email) = odebrane[0];
      // The envelope lists the To, Cc and Bcc recipients in that order, while the delivered
      // message itself has no Bcc header.
      Assert.Equal("jan@klient.pl, anna@klient.pl, ksiegowosc@klient.pl, archiwum@firma-testowa.pl", koperta);
      Assert.Equal(new[] { "jan@klient.pl", "anna@klient.pl" }, email.To.Mailboxes.Select(m => m.Address));
      Assert.Equal("ksiegowosc@klient.pl", email.Cc.Mailboxes.Single().Address);
      Assert.Empty(email.Bcc);
      Assert.Equal("faktury@firma-testowa.pl", email.From.Mailboxes.Single().Address);
      Assert.Equal("biuro@firma-testowa.pl", email.ReplyTo.Mailboxes.Single().Address);
      Assert.Equal("Faktura w załączniku", email.TextBody.Trim());
      Assert.Equal("<p>Faktura w załączniku</p>", email.HtmlBody.Trim());
      var zalacznik = (MimePart)email.Attachments.Single();
      Assert.Equal("FV_1_2026.pdf", zalacznik.FileName);
      Assert.Equal("application/pdf", zalacznik.ContentType.MimeType);
      using (var ms = new MemoryStream())
      {
        zalacznik.Content.DecodeTo(ms);
        Assert.Equal(pdf, ms.ToArray());
      }

      // The string containing "; " is split and trimmed, and the separate argument is appended
      // after it, in order.
      Assert.Equal("piotr@klient.pl, ewa@klient.pl, jan@klient.pl", odebrane[1].Koperta);
      Assert.Equal("B " + znacznik, odebrane[1].Email.Subject);
      Assert.Empty(odebrane[1].Email.ReplyTo);
      Assert.Empty(odebrane[1].Email.Attachments);
    }

    [Fact]
    public void WyslijWiadomosci_BladPrzygotowaniaNieZatrzymujeNastepnej()
    {
      var znacznik = Guid.NewGuid().ToString("N");
      var zla = new Wiadomosc { Nazwa = "FV/3/2026" };
      var dobra = new Wiadomosc { Nazwa = "FV/4/2026", Tresc = Email("C " + znacznik, "ewa@klient.pl") };

      var log = Wyslij("haslo-smtp", zla, dobra);

      // The recorded error prefixes the exception text, and the log line adds the message name in
      // brackets.
      Assert.Equal(new[] { "błąd: Błąd podczas przygotowania wiadomości do wysłania: brak pliku faktury" }, zla.Zapisy);
      Assert.Contains("Faktura [FV/3/2026]: Błąd podczas przygotowania wiadomości do wysłania: brak pliku faktury", log);
      Assert.Equal(new[] { "wysłano" }, dobra.Zapisy);
      Assert.Equal("ewa@klient.pl", Odebrane(znacznik).Single().Koperta);
    }

    [Fact]
    public void WyslijWiadomosci_ZleHasloNicNieWysyla()
    {
      var znacznik = Guid.NewGuid().ToString("N");
      var w = new Wiadomosc { Nazwa = "FV/5/2026", Tresc = Email("D " + znacznik, "ewa@klient.pl") };

      var log = Wyslij("zle-haslo", w);

      // A rejected login is logged once with the server's 535 reply. ZapiszInfo is never called
      // for the message and nothing reaches the stub.
      Assert.Contains(log, l => l.StartsWith("Błąd: Błąd podczas uwierzytelniania na serwerze SMTP: ") && l.Contains("535"));
      Assert.Empty(w.Zapisy);
      Assert.Empty(Odebrane(znacznik));
    }
  }
}
