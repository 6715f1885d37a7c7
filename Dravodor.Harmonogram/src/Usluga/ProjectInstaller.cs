/*
 * The RunInstaller attribute lets the managed install tool find this class, which registers the
 * service under LocalSystem with automatic start.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Dravodor.Harmonogram.Usluga
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            // This uses the same configured name as HarmonogramUsluga. With no setting, the
            // display name becomes "Dravodor Harmonogram (Dravodor.Harmonogram.Usluga)".
            serviceInstaller1.ServiceName = Uzytki.ZwrocNazweUslugiZPlikuConfig();
            serviceInstaller1.DisplayName = "Dravodor Harmonogram (" + serviceInstaller1.ServiceName + ")";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.ServiceName = "Service1";

            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
