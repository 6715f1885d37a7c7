/*
 * Extends the base email saver only by a mailbox id, passing the saving, already-downloaded check
 * and error-logging delegates unchanged to the base constructor.
 */
using System;
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL;
using Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Model.DAL.Dane;
using Dravodor.eArchiwum.Zadania.Wspolne.Model.DAL;
using Dravodor.ObslugaEmail;
using Dravodor.ObslugaEmail.Interfejsy;
using Dravodor.ObslugaEmail.Klasy;

namespace Dravodor.eArchiwum.Harmonogram.ZadaniePocztaPobierz.Klasy
{
    class EmailZapisywacz_Automat : EmailZapisywacz, IEmailZapisywacz
    {
        /// <summary>
        /// The mailbox id given at construction; it is a public writable field, so callers can read
        /// or change it later.
        /// </summary>
        public Int32 IdSkrzynkiEmail;
        public EmailZapisywacz_Automat(ZapiszEmailDelegate zapiszEmail, SprawdzCzyJuzPobranyDelegate sprawdzCzyJuzPobrany, ZapiszBladDoBazyDelegate zapiszBladDoBazy, Int32 idSkrzynkiEmail) : base(zapiszEmail, sprawdzCzyJuzPobrany, zapiszBladDoBazy)
        {
            IdSkrzynkiEmail = idSkrzynkiEmail;
        }
    }
}
