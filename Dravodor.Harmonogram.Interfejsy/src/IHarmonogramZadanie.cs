using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Dravodor.Harmonogram.Interfejsy
{
    /// <summary>
    /// Interfejs zadania harmonogramu <br />
    /// Uwaga! w klasach implementujących interfejs powinien być stosowany atrybut <br />
    /// [DebuggerStepThrough] w przypadku korzystania z StackTrace do logowania
    /// </summary>
    public interface IHarmonogramZadanie
    {
        /// <summary>
        /// Connection and task settings arrive as separate string dictionaries keyed by
        /// StaleInterfejsow constants, and progress goes out through loguj.
        /// </summary>
        Task WykonajAsync(IDictionary<string, string> parametryPolaczenia, 
                          IDictionary<string, string> parametryZadania,
                          Action<string> loguj);
    }
}
