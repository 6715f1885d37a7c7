using System;
using System.Runtime.InteropServices;

namespace Dravodor.Harmonogram
{
    /// <summary>
    /// Metody niezarządzane
    /// </summary>
    internal static class NativeMethods
    {
        
        /// <summary>
        /// Zmienia rodzica podanego uchwytu okna
        /// </summary>
        /// <param name="hWndChild">Uchwyt okna</param>
        /// <param name="hWndNewParent">Uchwyt rodzica</param>
        /// <returns>Uchwyt rodzica</returns>
        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);


        /// <summary>
        /// Ustawia tekst okna
        /// </summary>
        /// <param name="hWnd">Uchwyt okna</param>
        /// <param name="lpString">Tekst</param>
        /// <returns>Czy operacja zakończona powodzeniem</returns>
        [DllImport("user32.dll")]
        public static extern bool SetWindowText(IntPtr hWnd, string lpString);


        /// <summary>
        /// Wysyła wiadomość do okna
        /// </summary>
        /// <param name="hWnd">Uchwyt okna</param>
        /// <param name="Msg">Numer wiadomości</param>
        /// <param name="wParam">Parametr 1</param>
        /// <param name="lParam">Parametr 2</param>
        /// <returns>Czy operacja zakończona powodzeniem</returns>
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);


        /// <summary>
        /// Tworzy nową konsolę dla wywołującego procesu
        /// </summary>
        /// <returns>Czy operacja zakończona powodzeniem</returns>
        [DllImport("kernel32.dll")]
        public static extern bool AllocConsole();


        /// <summary>
        /// Otwiera okno MessageBox
        /// </summary>
        /// <param name="hWnd">Uchwyt klienta</param>
        /// <param name="text">Tekst komunikatu</param>
        /// <param name="caption">Tekst wyświetlany w belce tytułowej okna MessageBox</param>
        /// <param name="type">Dodatkowe flagi</param>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr MessageBox(int hWnd, String text, String caption, uint type);
    }
}
