/*
 * Picks how the service runs. In an interactive session with a debugger attached, OnDebug runs it
 * in-process. Interactive without a debugger opens the install/uninstall console. A
 * non-interactive start hands the service to the service control manager.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Dravodor.Harmonogram.Usluga
{
    static class Program
    {
        static void Main(string[] args)
        {
            HarmonogramUsluga harmonogramUsluga = new HarmonogramUsluga();

            if (Environment.UserInteractive)
            {
                if (Debugger.IsAttached)
                {
                    harmonogramUsluga.OnDebug();
                }
                else
                {
                    WinServiceInstaller.Run(harmonogramUsluga.ServiceName);
                }
            }
            else
            {
                ServiceBase.Run(harmonogramUsluga);
            }
        }
    }
}
