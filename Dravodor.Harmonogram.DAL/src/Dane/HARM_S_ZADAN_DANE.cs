namespace Dravodor.Harmonogram.DAL.Dane
{
    /// <summary>
    /// Dane jednego zadania: te same kolumny co wiersz listy zadań.
    /// </summary>
    public class HARM_S_ZADAN_DANE : HARM_S_ZADAN_LISTA
    {
    }
}
