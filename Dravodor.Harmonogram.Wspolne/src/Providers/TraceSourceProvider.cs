/*
 * Creates TraceSource loggers that pass every level to a file in the _Logi folder under the
 * application path, and also to the console for console applications. The helpers build month- or
 * day-stamped base file names.
 */
using Dravodor.Harmonogram.Wspolne.Klasy;
using Microsoft.VisualBasic.Logging;
using System;
using System.Diagnostics;

namespace Dravodor.Harmonogram.Wspolne.Providers
{
  public class TraceSourceProvider
  {
    public TraceSource CreateTraceSource(string traceSourceName, string baseFileName, bool consoleApp)
    {
      string location = new UzytkiWspolne().ZwrocSciezkeAplikacji() + "\\_Logi\\";

      TraceSource result = new TraceSource(traceSourceName);
      // SourceLevels.All lets every event reach the listeners; any filtering has to be done by
      // them.
      result.Switch.Level = SourceLevels.All;

      result.Listeners.Add(new FileLogTraceListener()
      {
        AutoFlush = true,
        BaseFileName = baseFileName,
        Location = LogFileLocation.Custom,
        CustomLocation = location,
        LogFileCreationSchedule = LogFileCreationScheduleOption.None
      });

      if (consoleApp)
      {
        result.Listeners.Add(new ConsoleTraceListener());
      }

      // Removing the Default listener keeps events out of the debugger output, so they go only to
      // the file and optional console.
      result.Listeners.Remove("Default");

      return result;
    }

    /// <summary>
    /// Gives base_yyyy_MM, so callers can start a new file each month; FileNameYMD puts the full
    /// date first instead.
    /// </summary>
    public string FileNameYM(string baseFileName, DateTime dt)
    {
      return $"{baseFileName}_{dt:yyyy_MM}";
    }

    public string FileNameYMD(string baseFileName, DateTime dt)
    {
      return $"{dt:yyyy-MM-dd}_{baseFileName}";
    } 
  }
}
