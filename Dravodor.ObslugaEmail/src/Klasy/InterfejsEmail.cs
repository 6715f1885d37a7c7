using MailKit;

namespace Dravodor.ObslugaEmail.Klasy
{
}
