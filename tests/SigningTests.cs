/*
 * Checks signing end to end: the /s switch rewriting a SMEV 2 file, the service method signing a
 * SMEV 3 data element, and the messages returned for bad requests.
 */
using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;
using static Allabex.RemoteMessaging.Tools.Crypto.Tests.TestSupport;

namespace Allabex.RemoteMessaging.Tools.Crypto.Tests
{
    public class SigningTests
    {
        [Fact]
        public void SignFileRewritesSmev2EnvelopeSigned()
        {
            // Run starts the program in the temp folder, so finding the signed file here means the
            // program resolves the relative name against its own folder.
            File.WriteAllText(Path.Combine(Folder, "smev2.xml"), Smev2Message);
            Run("/s " + Machine.SerialNumber + " smev2.xml");

            var document = new XmlDocument();
            document.Load(Path.Combine(Folder, "smev2.xml"));
            AssertSmev2Signed(document, Machine);
            // Changing the second Item from 2 to 3 after signing changes the body digest, so
            // verification with the machine certificate must fail.
            document.GetElementsByTagName("rev:Item")[1].InnerText = "3";
            Assert.False(Signature(document).CheckSignature(Machine, true));
        }

        [Fact]
        public void SignSmevMessageSignsSmev3DataElement()
        {
            var document = new XmlDocument();
            document.LoadXml(CryptoService.SignSmevMessage(User.SerialNumber, Smev3Message, true, "WINCRYPTO", "СМЭВ3"));

            var signature = Signature(document);
            Assert.Equal("CallerInformationSystemSignature", document.GetElementsByTagName("ds:Signature")[0].ParentNode.LocalName);
            // The reference names the element's plain Id from the message.
            Assert.Equal("#SIGNED_BY_CONSUMER", ((Reference)signature.SignedInfo.References[0]).Uri);
            Assert.True(signature.CheckSignature(User, true));
        }

        [Fact]
        public void SigningAnswersBadRequestsWithItsMessages()
        {
            Assert.Equal("Не передан номер сертификата ЭЦП.", Assert.Throws<ArgumentException>(() => CryptoService.SignSmevMessage("", Smev2Message)).Message);
            Assert.Equal("Не передан текст сообщения.", Assert.Throws<ArgumentException>(() => CryptoService.SignSmevMessage(Machine.SerialNumber, "")).Message);
            // An unknown serial such as 0102 fails with the number in brackets; an unsupported
            // version is reported the same way.
            Assert.Contains("[0102]", Assert.Throws<InvalidOperationException>(() => CryptoService.SignSmevMessage("0102", Smev2Message)).Message);
            Assert.Contains("[СМЭВ4]", Assert.Throws<ArgumentException>(() => CryptoService.SignSmevMessage(Machine.SerialNumber, Smev2Message, false, "WINCRYPTO", "СМЭВ4")).Message);
            Assert.Contains("Недостаточно параметров.", Run("/s " + Machine.SerialNumber));
        }
    }
}
