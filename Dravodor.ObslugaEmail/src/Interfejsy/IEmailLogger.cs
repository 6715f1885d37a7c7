/*
 * Extends MailKit's protocol logger with free-text logging; the flags switch each kind of output
 * off, except LogujZawsze, which ignores them.
 */
using MailKit;

namespace Dravodor.ObslugaEmail.Interfejsy
{
    public interface IEmailLogger : IProtocolLogger
    {
        void Loguj(string tekst);
        bool CzyLogowacSerwer { get; set; }
        bool CzyLogowacKlienta { get; set; }
 
        bool CzyLogowacUri { get; set; }

        bool CzyLogowacTekst { get; set; }
        void LogujZawsze(string tekst);
    }
}
