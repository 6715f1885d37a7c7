/*
 * Storage hooks for the POP3 download: a duplicate check, saving a message with delete and stop
 * flags, recording errors, and a switch that enables saving.
 */
using Dravodor.ObslugaEmail.Klasy;
using System;

namespace Dravodor.ObslugaEmail.Interfejsy
{
    public interface IEmailZapisywacz
    {
        void Zapisz(EmailWiadomosc emailWiadomosc, out bool czyUsunac, out bool czyPrzerwac);
        bool CzyZapisywac { get; set; }

        bool SprawdzCzyJuzPobrany(string? messageId, DateTime? dataWiadomosci, string? temat);

        void ZapiszBladDoBazy(string komunikat);
    }
}
