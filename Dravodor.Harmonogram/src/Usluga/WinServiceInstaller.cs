/*
 * Opens a console and finds the service by name among the installed services. Depending on whether
 * it exists and whether the process has administrator rights, it installs the service, offers
 * removal on T, or prints a hint. Installing and uninstalling go through ManagedInstallerClass
 * with this assembly's path, so the assembly's installer classes, such as ProjectInstaller, do the
 * registration. Errors are printed to the console when one was allocated and are otherwise shown
 * in a message box. The console then stays open until a key is pressed.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Linq;

namespace Dravodor.Harmonogram.Usluga
{
    /// <summary>
    /// Klasa do instalowania lub deinstalowania usług
    /// </summary>
    public static class WinServiceInstaller
    {
        /// <summary>
        /// Uruchamia metodę instalowania lub deinstalowania usługi.
        /// Umożliwia wybór instalacja/deinstalacja usługi.
        /// Tryb instalacji i deinstalacji usługi dostępny jako Uruchomiony jako Administrator
        /// </summary>
        /// <example>WinServiceInstaller.Run("Usługa");</example>
        /// <param name="serviceName">Nazwa usługi</param>
        public static void Run(string serviceName)
        {
            // This is declared outside the try block so that catch and finally can tell whether
            // console output is possible.
            bool isConsoleAllocated = false;

            try
            {
                isConsoleAllocated = NativeMethods.AllocConsole();

                // Throwing here sends the failure to the catch block, which shows it in a message
                // box because no console exists.
                if (isConsoleAllocated == false)
                    throw new ApplicationException("Wykonanie funkcji AllocConsole nie powiodło się.");

                // The match is an exact, case-sensitive comparison of service names, and null
                // means the service is not installed.
                ServiceController serviceController = (from sc in ServiceController.GetServices()
                                                       where sc.ServiceName == serviceName
                                                       select sc).FirstOrDefault();

                bool isRunningAsAdministrator = CzyUruchomioneJakoAdministrator();

                if (serviceController == null) // usługa nieinstalowana
                {
                    if (isRunningAsAdministrator)
                    {
                        Console.WriteLine("Naciśnij dowolny klawisz aby zainstalować usługę \"" + serviceName + "\"...");
                        Console.ReadKey(true);

                        // This passes the location of the assembly holding HarmonogramUsluga, so
                        // the registered service points to this executable.
                        ManagedInstallerClass.InstallHelper(new[] { typeof(HarmonogramUsluga).Assembly.Location });
                    }
                    else
                    {
                        Console.WriteLine("Aby zainstalować usługę \"" + serviceName + "\" uruchom program jako administrator.");
                    }
                }
                else // usługa zainstalowana
                {
                    Console.WriteLine(string.Format("Usługa \"{0}\" jest zainstalowana. Status: {1}", serviceName, serviceController.Status));

                    if (isRunningAsAdministrator)
                    {
                        Console.WriteLine("Naciśnij T aby odinstalować usługę \"" + serviceName + "\"...");

                        // The pressed key is echoed, and any key other than t or T cancels the
                        // uninstall.
                        var key = Console.ReadKey(false);

                        if (key.KeyChar == 't' || key.KeyChar == 'T')
                        {
                            ManagedInstallerClass.InstallHelper(new[] { "/u", typeof(HarmonogramUsluga).Assembly.Location });
                        }
                        else
                        {
                            Console.WriteLine("Zrezygnowano z dezinstalacji usługi \"" + serviceName + "\"...");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Aby zainstalować usługę \"" + serviceName + "\" uruchom program jako administrator.");
                    }
                }
            }
            catch (Exception exception)
            {
                // The flag is still false when AllocConsole failed, so in that case the message
                // box is the only way to report the error.
                if (isConsoleAllocated)
                    Console.WriteLine(exception.Message);
                else
                    NativeMethods.MessageBox(0, exception.Message, "Błąd", 0);
            }
            finally
            {
                // This wait keeps the console window open long enough to read the output.
                if (isConsoleAllocated)
                {
                    Console.WriteLine();
                    Console.WriteLine("Naciśnij dowolny klawisz aby zakończyć...");
                    Console.ReadKey(true);
                }
            }
        }


        /// <summary>
        /// Metoda sprawdzająca, czy proces jest uruchomiony z uprawnieniami użytkownika o roli administratora
        /// </summary>
        /// <returns>Prawda, gdy proces uruchomiony z uprawnieniami administratora</returns>
        private static bool CzyUruchomioneJakoAdministrator()
        {
            // The using block releases the identity once the role check has run.
            using (WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent())
            {
                return (new WindowsPrincipal(windowsIdentity).IsInRole(WindowsBuiltInRole.Administrator));
            }
        }
    }
}
