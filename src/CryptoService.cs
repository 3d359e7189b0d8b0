/*
 * Runs the WCF signing service as a Windows service, and also offers a console host and a direct
 * in-process signing call. Under the service control manager, OnStart opens a ServiceHost around
 * one WcfCryptoService instance and stores it in serviceHost. OnStop and OnShutdown then close
 * that same host, so stopping relies on a successful start. RunConsole opens its own separate
 * host, and SignSmevMessage bypasses WCF entirely.
 */
namespace Allabex.RemoteMessaging.Tools.Crypto
{
    using System;
    using System.ServiceModel;
    using System.ServiceProcess;

    public class CryptoService : ServiceBase
    {
        /// <summary>
        /// The installer registers the service under this name, and ServiceBase uses ServiceName as
        /// the event log source, so both sides must agree on it.
        /// </summary>
        public const string SERVICE_NAME = "RMS CryptoService";

        #region Конструкторы
            public CryptoService()
            {
                InitializeComponent();
            }
        #endregion

        private ServiceHost serviceHost;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// обработчик события
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Passing an instance uses the singleton-host constructor, which WCF accepts only
                // because WcfCryptoService is marked InstanceContextMode.Single; endpoints and
                // addresses come from the application configuration.
                serviceHost = new ServiceHost(new WcfCryptoService());
                serviceHost.Open();
                // Reads the first configured endpoint, so configuration must define at least one;
                // otherwise the index throws and the failure is logged below.
                Log(string.Format("Service started on: \"{0}\"", serviceHost.Description.Endpoints[0].Address.Uri));
            }
            catch (Exception ex)
            {
                LogError(ex);
                // Rethrowing makes the start fail, so the service control manager reports the
                // service as not started instead of running without a host.
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                serviceHost.Close();
                Log("Service stoped.");
            }
            catch (Exception ex)
            {
                LogError(ex);
                throw;
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                serviceHost.Close();
                Log("Service shutdown.");
            }
            catch (Exception ex)
            {
                // Not rethrown, so a failure to close the host is only logged and does not
                // propagate out of the shutdown notification.
                LogError(ex);
            }
        }

        public static void RunDaemon()
        {
            var windowsService = new CryptoService();
            Run(windowsService);
        }

        public static void RunConsole()
        {
            try
            {
                Console.WriteLine("**************************************************");
                Console.WriteLine(SERVICE_NAME);
                Console.WriteLine("**************************************************");

                var service = new ServiceHost(new WcfCryptoService());
                // Subscribed before Open so the message prints once the host opens; it shows the
                // first base address from configuration.
                service.Opened += (s, e) => Console.WriteLine(string.Format("Service started - {0}", service.BaseAddresses[0]));
                service.Open();
            }
            catch (Exception e)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(e); Console.ResetColor();
            }
            finally
            {
                Console.WriteLine();
                Console.WriteLine("Press [Enter] to exit...");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Обертка обращения к сервису подписи смэв-сообщений
        /// </summary>
        /// <param name="certNumber"></param>
        /// <param name="smevMessage"></param>
        /// <param name="isCurrentUser"></param>
        /// <param name="cryptoLib"></param>
        /// <param name="smevVersion"></param>
        /// <returns></returns>
        public static string SignSmevMessage(string certNumber, string smevMessage, bool isCurrentUser=false, string cryptoLib="WINCRYPTO", string smevVersion = "СМЭВ2")
        {
            var request = new SignSmevMessageRequest
            {
                CertNumber = certNumber,
                SmevMessage = smevMessage,
                IsCurrentUser = isCurrentUser,
                CryptoLib = cryptoLib,
                SmevVersion = smevVersion
            };
            // Called directly, without any WCF channel, so exceptions from validation, certificate
            // lookup or XML parsing reach the caller unchanged.
            var service = new WcfCryptoService();
            var response =service.SignSmevMessage(request);
            return response.SmevMessage;
        }
        
        /// <summary>
        /// Журналирование информации
        /// </summary>
        /// <param name="text"></param>
        private void Log(string text)
        {
            EventLog.WriteEntry(text);
        }

        /// <summary>
        /// Журналирование ошибок
        /// </summary>
        /// <param name="ex"></param>
        private void LogError(Exception ex)
        {
            EventLog.WriteEntry(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
        }

        /// <summary>
        /// Журналирование ошибок
        /// </summary>
        /// <param name="text"></param>
        /// <param name="ex"></param>
        private void LogError(string text, Exception ex)
        {            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CanShutdown = true is what lets OnShutdown be called at system shutdown; AutoLog = true
        /// makes the base class log start and stop events itself.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = SERVICE_NAME;
            AutoLog = true;
            CanShutdown = true;
        }
    }
}
