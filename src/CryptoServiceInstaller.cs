/*
 * Registers the service with Windows when the installer utility runs over this assembly: the
 * RunInstaller attribute lets it be discovered, and the constructor adds a service installer and a
 * process installer running as LocalSystem.
 */
namespace Allabex.RemoteMessaging.Tools.Crypto
{
    using System.Configuration.Install;
    using System.ServiceProcess;

    [System.ComponentModel.RunInstaller(true)]
    public class CryptoServiceInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        #region Конструкторы
            public CryptoServiceInstaller()
            {
                InitializeComponent();
                
                // ServiceName must equal CryptoService.SERVICE_NAME so the installed entry matches
                // the class that sets the same name; the service starts automatically at boot.
                var serviceInstaller = new ServiceInstaller
                {
                    StartType = ServiceStartMode.Automatic, 
                    ServiceName = CryptoService.SERVICE_NAME,
                    DisplayName = "RMS CryptoService (СМЭВ)",
                    Description = "Сервис ЭЦП СМЭВ сообщений"
                };

                var serviceProcessInstaller = new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem };

                Installers.Add(serviceInstaller);
                Installers.Add(serviceProcessInstaller);
            }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
