/*
 * Public entry point forwarding downloading and sending to MailKitWrapper unchanged; downloading
 * blocks and may throw with the failing stage, while sending only logs its errors.
 */
using Dravodor.ObslugaEmail.Interfejsy;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.ObslugaEmail
{
    public class Poczta
    {
        public static void PobierzPoczte(IEmailKonfiguracja konfig, IEmailZapisywacz? zapisywacz, IEmailLogger? logger)
        {
            MailKitWrapper.PobierzZapiszIUsunEmaile(konfig, zapisywacz, logger);
        }

        public static async Task WyslijWiadomosci(IWiadomosciDoWyslania wiadomosciDoWyslania, IEmailKonfiguracja konfig, IEmailLogger? logger, CancellationToken cancellationToken)
        {
            await MailKitWrapper.WyslijIZapiszEmaile(wiadomosciDoWyslania, konfig, logger, cancellationToken).ConfigureAwait(false);
        }
    }
}
