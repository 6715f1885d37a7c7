namespace Dravodor.Harmonogram
{
    /// <summary>
    /// Komunikaty systemu Windows
    /// </summary>
    internal enum WindowsMessages : uint
    {
        /// <summary>
        /// Komunikat użytkownika
        /// </summary>
        WM_USER = 0x0400,

        /// <summary>
        /// Komunikat dla ekranu Edycja
        /// </summary>
        WM_EARCHIWUMCOM_DOKUMENT_OKNO_PODGLAD3_EDYCJA = WM_USER + 80,

        /// <summary>
        /// Implicit values follow the previous member, giving WM_USER + 81 and WM_USER + 82.
        /// Reordering or inserting members changes them.
        /// </summary>
        WM_IDENTYFIKATOR_KSIEGOWANIA,

        WM_IDENTYFIKATOR_WINDYKACJA_STANY_SPRAW
    }
}
