/*
 * Holds the fixtures shared by the test classes. Two certificates are imported into Mono's stores
 * through certmgr on first use and also loaded from their .pfx files for checks. It also provides
 * the two SMEV messages, helpers that start processes with redirected input and output, and a
 * loader that reads back the ds:Signature for verification.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

// the console and the service tests open the same port
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Allabex.RemoteMessaging.Tools.Crypto.Tests
{
    /// <summary>
    /// Test certificates imported with certmgr (Mono's X509Store.Add keeps no private key), messages, the program run as a process
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// Folder must stay above Machine and User because static fields initialize in textual
        /// order. If it came later, Import would combine paths with null.
        /// </summary>
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// -m imports into the machine store; the empty flag puts User into the current user's
        /// store. Both .pfx files use the password test.
        /// </summary>
        public static readonly X509Certificate2 Machine = Import("machine.pfx", "-m");
        public static readonly X509Certificate2 User = Import("user.pfx", "");

        /// <summary>
        /// The SMEV 2 message has no soap:Header and no Id on its body, so signing must create
        /// both. The SMEV 3 message has one Id, SIGNED_BY_CONSUMER.
        /// </summary>
        public const string Smev2Message = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:rev=\"http://smev.gosuslugi.ru/rev120315\">"
            + "<soapenv:Body><rev:Request><rev:Item>1</rev:Item><rev:Item>2</rev:Item></rev:Request></soapenv:Body></soapenv:Envelope>";
        public const string Smev3Message = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
            + "<ns:SendRequestRequest xmlns:ns=\"urn://x-artefacts-smev-gov-ru/services/message-exchange/types/1.1\">"
            + "<ns:SenderProvidedRequestData Id=\"SIGNED_BY_CONSUMER\"><ns:MessageID>1</ns:MessageID></ns:SenderProvidedRequestData>"
            + "</ns:SendRequestRequest></soap:Body></soap:Envelope>";

        private static X509Certificate2 Import(string pfx, string machineFlag)
        {
            var path = Path.Combine(Folder, pfx);
            Start("certmgr", "-add -c " + machineFlag + " -p test My " + path).WaitForExit();
            return new X509Certificate2(path, "test");
        }

        public static Process Start(string fileName, string arguments, string eventLog = null, string workingDirectory = null)
        {
            var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? Folder };
            // MONO_EVENTLOG_TYPE local:<dir> makes Mono's EventLog write entries as files under
            // that directory, which WaitForEntry reads.
            if (eventLog != null) info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs Security.exe from another folder with its input closed and returns what it printed
        /// </summary>
        public static string Run(string arguments)
        {
            var process = Start("mono", Path.Combine(Folder, "Security.exe") + " " + arguments, workingDirectory: Path.GetTempPath());
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full pipe cannot keep the process
            // from exiting.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public static SignedXml Signature(XmlDocument document)
        {
            var signedXml = new WsuSignedXml(document);
            // Takes the first Signature in the dsig namespace, whatever its prefix, so signatures
            // from both layouts load.
            signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return signedXml;
        }

        /// <summary>
        /// The SMEV 2 signature verifies with the certificate of its token, which is the expected one
        /// </summary>
        public static void AssertSmev2Signed(XmlDocument document, X509Certificate2 expected)
        {
            var token = document.GetElementsByTagName("BinarySecurityToken", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")[0];
            var certificate = new X509Certificate2(Convert.FromBase64String(token.InnerText));
            Assert.Equal(expected.SerialNumber, certificate.SerialNumber);
            Assert.True(Signature(document).CheckSignature(certificate, true));
        }

        private class WsuSignedXml : SignedXml
        {
            public WsuSignedXml(XmlDocument document) : base(document) { }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                // Matches any attribute whose local name is Id, in any namespace. Both wsu:Id on
                // the SMEV 2 body and plain Id on the SMEV 3 element resolve, and the first match
                // wins.
                return (XmlElement)document.SelectSingleNode("//*[@*[local-name()='Id']='" + idValue + "']");
            }
        }
    }
}
