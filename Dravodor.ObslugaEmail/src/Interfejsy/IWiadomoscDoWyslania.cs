/*
 * Outgoing messages for the SMTP send loop: each item builds its message on request, then hears
 * back through ZapiszInfo whether sending failed, and Nazwa labels its log lines.
 */
using Dravodor.ObslugaEmail.Klasy;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.ObslugaEmail.Interfejsy
{
    public interface IWiadomoscDoWyslania
    {
        Task<EmailWiadomosc?> ZwrocWiadomoscDoWyslania(IEmailLogger? logger, CancellationToken cancellationToken);
        void ZapiszInfo(bool czyBlad = false, string? komunikatBledu = null);

        string Nazwa { get; }
    }

    public interface IWiadomosciDoWyslania
    {
        System.Collections.Generic.IEnumerable<IWiadomoscDoWyslania> Wiadomosci { get; }
    }
}
