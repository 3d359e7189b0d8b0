/*
 * Runs Security.exe under Mono as a separate process in each hosting mode. As a console WCF host,
 * a net.tcp client calls it to sign a SMEV 2 message. As a mono-service daemon, its start and stop
 * are read back from a private event log directory. The install, uninstall and unknown switches
 * are also checked.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using Xunit;
using static Allabex.RemoteMessaging.Tools.Crypto.Tests.TestSupport;

namespace Allabex.RemoteMessaging.Tools.Crypto.Tests
{
    public class HostingTests
    {
        [Fact]
        public void ConsoleServesSigningOverWcf()
        {
            var process = Start("mono", "Security.exe /c");
            try
            {
                var output = "";
                // Collects output until a line starts with "Press [Enter]", so the service is
                // listening before the client connects. The first pass appends only the empty seed
                // line.
                for (var line = ""; !line.StartsWith("Press [Enter]"); line = process.StandardOutput.ReadLine()) output += line + "\n";
                Assert.Contains("Service started - net.tcp://localhost:8731/CryptoService", output);

                var client = new ChannelFactory<IWcfCryptoService>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8731/CryptoService").CreateChannel();
                var document = new XmlDocument();
                document.LoadXml(client.SignSmevMessage(new SignSmevMessageRequest { CertNumber = Machine.SerialNumber, SmevMessage = Smev2Message }).SmevMessage);
                AssertSmev2Signed(document, Machine);
                // An empty certificate number reaches the client as a FaultException carrying the
                // service's own message.
                var fault = Assert.ThrowsAny<FaultException>(() => client.SignSmevMessage(new SignSmevMessageRequest { CertNumber = "", SmevMessage = Smev2Message }));
                Assert.Equal("Не передан номер сертификата ЭЦП.", fault.Message);
            }
            finally
            {
                // Closing input ends the prompt's wait, and waiting for exit frees the port before
                // another test opens it.
                process.StandardInput.Close();
                process.WaitForExit();
            }
        }

        [Fact]
        public void ServiceLogsStartAndStop()
        {
            // A fresh temp path serves as the event log directory. The same path plus ".lock" is
            // mono-service's lock file, which yields the daemon's pid so SIGTERM can stop it.
            var eventLog = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Start("mono-service", "-l:" + eventLog + ".lock Security.exe", eventLog).WaitForExit();
            Assert.Contains("Service started on: \"net.tcp://localhost:8731/CryptoService\"", WaitForEntry(eventLog, "Service started on:"));

            var pid = File.ReadAllText(eventLog + ".lock").Trim();
            Start("kill", "-TERM " + pid).WaitForExit();
            Assert.Contains("Service stoped.", WaitForEntry(eventLog, "Service stoped."));
        }

        [Fact]
        public void InstallUninstallAndUsage()
        {
            Assert.Contains("Install completed.", Run("/i"));
            Assert.Contains("Uninstall completed.", Run("/u"));
            Assert.Contains("Security.exe [/[i]nstall] [/[u]ninstall] [/[c]onsole] [/[s]ign certnumber filepath]", Run("/x"));
        }

        private static string WaitForEntry(string eventLog, string text)
        {
            var entries = "";
            // Polls up to 60 times, sleeping 500 ms after each read (about 30 s), joining every
            // file under the log directory. The last read is returned even without the text, so
            // the assert shows what was logged.
            for (var i = 0; i < 60 && !entries.Contains(text); i++, Thread.Sleep(500))
                entries = Directory.Exists(eventLog) ? string.Join("\n", Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
            return entries;
        }
    }
}
