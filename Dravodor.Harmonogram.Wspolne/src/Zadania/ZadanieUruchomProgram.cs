/*
 * Runs the program named in the task parameters, with optional arguments and working folder,
 * without a window, captures its standard output and error into the log, and throws when the exit
 * code is not zero.
 */
using Dravodor.Harmonogram.Interfejsy;
using Dravodor.Harmonogram.Wspolne.Klasy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using NazwyParametrowZadania = Dravodor.Harmonogram.Wspolne.Klasy.Stale.Zadania.UruchomProgram.NazwyParametrowZadania;

namespace Dravodor.Harmonogram.Zadanie.UruchomProgram
{
  /// <summary>
  /// Zadanie wbudowane: uruchamia program z parametrami w folderze roboczym i czeka na jego zakończenie
  /// </summary>
  public class ZadanieUruchomProgram : IHarmonogramZadanie
  {
    public async Task WykonajAsync(IDictionary<string, string> parametryPolaczenia, IDictionary<string, string> parametryZadania, Action<string> loguj)
    {
      // A missing key leaves the variable null; arguments and folder then fall back to empty
      // strings below, the program name does not.
      parametryZadania.TryGetValue(NazwyParametrowZadania.Program, out string program);
      parametryZadania.TryGetValue(NazwyParametrowZadania.Parametry, out string parametry);
      parametryZadania.TryGetValue(NazwyParametrowZadania.FolderRoboczy, out string folderRoboczy);

      var startInfo = new ProcessStartInfo(program, parametry ?? string.Empty)
      {
        WorkingDirectory = folderRoboczy ?? string.Empty,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };

      loguj($"Uruchamiam program: {program} {parametry}");

      using (var proces = Process.Start(startInfo))
      {
        // Both streams are read at once and awaited before WaitForExit, so a child that fills one
        // pipe cannot stall while the other is being read.
        var wyjscie = proces.StandardOutput.ReadToEndAsync();
        var bledy = proces.StandardError.ReadToEndAsync();
        await Task.WhenAll(wyjscie, bledy);
        proces.WaitForExit();

        if (!wyjscie.Result.ExtIsNullOrWhitespace())
          loguj(wyjscie.Result);
        if (!bledy.Result.ExtIsNullOrWhitespace())
          loguj(bledy.Result);

        loguj($"Program {program} zakończył się kodem {proces.ExitCode}");

        // The throw lets the caller treat a non-zero exit as failure; Harmonogram.Wykonaj records
        // it as the BLAD status.
        if (proces.ExitCode != 0)
          throw new Exception($"Program {program} zakończył się kodem {proces.ExitCode}");
      }
    }
  }
}
