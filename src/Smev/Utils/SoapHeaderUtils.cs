/*
 * Signs SOAP envelopes in place with an enveloped XML-DSig signature over one element, in two
 * layouts. For SMEV 2 it gives soap:Body a wsu:Id when it has none, builds a wsse:Security block
 * holding the certificate as a BinarySecurityToken, and points KeyInfo at that token. For SMEV 3
 * it picks an element under soap:Body by its Id and puts the signature into a
 * CallerInformationSystemSignature sibling, with the certificate in X509Data. Both layouts go
 * through Sign, which uses exclusive canonicalization, switches to GOST URIs for a GOST key, and
 * re-signs after renaming the signature to the ds: prefix.
 */
namespace Allabex.Core.Smev.Utils
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Xml;

    /// <summary>
    /// Подпись SOAP-сообщений СМЭВ
    /// </summary>
    public static class SoapHeaderUtils
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string WsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
        private const string Base64Binary = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";
        private const string GostKeyOid = "1.2.643.2.2.19";
        private const string GostSignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411";
        private const string GostDigestMethod = "http://www.w3.org/2001/04/xmldsig-more#gostr3411";

        /// <summary>
        /// Подписать сообщение СМЭВ 2: подпись WS-Security в заголовке SOAP
        /// </summary>
        /// <param name="document">SOAP-сообщение, подписывается на месте</param>
        /// <param name="certificate">сертификат подписи</param>
        /// <param name="useMachineKeyStore">ключ в хранилище компьютера; хранилище отдает ключ вместе с сертификатом</param>
        public static void SignXmlSoapHeader(XmlDocument document, SmevCertificate certificate, bool useMachineKeyStore)
        {
            var envelope = document.DocumentElement;
            // An existing soap:Header is reused; otherwise one is created as the envelope's first
            // child, using the envelope's prefix. soap:Body must exist, since the next line uses
            // it unchecked.
            var header = envelope["Header", SoapNs] ?? (XmlElement)envelope.PrependChild(document.CreateElement(envelope.Prefix, "Header", SoapNs));
            var body = envelope["Body", SoapNs];
            // A wsu:Id the body already has is kept and referenced. Otherwise it becomes "body",
            // so the test envelope is signed through the reference "#body".
            if (!body.HasAttribute("Id", WsuNs))
                body.SetAttributeNode(document.CreateAttribute("wsu", "Id", WsuNs)).Value = "body";

            var security = document.CreateElement("wsse", "Security", WsseNs);
            security.SetAttributeNode(document.CreateAttribute(envelope.Prefix, "actor", SoapNs)).Value = certificate.Actor;
            var token = (XmlElement)security.AppendChild(document.CreateElement("wsse", "BinarySecurityToken", WsseNs));
            token.SetAttribute("EncodingType", Base64Binary);
            token.SetAttribute("ValueType", X509v3);
            // "CertId" is the target of the "#CertId" reference built below, so the two strings
            // must change together.
            token.SetAttributeNode(document.CreateAttribute("wsu", "Id", WsuNs)).Value = "CertId";
            token.InnerText = Convert.ToBase64String(certificate.Certificate.RawData);

            // The reference is built outside the document and wrapped as a KeyInfo clause, so
            // ds:KeyInfo points at the token instead of repeating the certificate.
            var tokenReference = document.CreateElement("wsse", "SecurityTokenReference", WsseNs);
            var reference = (XmlElement)tokenReference.AppendChild(document.CreateElement("wsse", "Reference", WsseNs));
            reference.SetAttribute("URI", "#CertId");
            reference.SetAttribute("ValueType", X509v3);
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoNode(tokenReference));

            // The signature is computed before Security joins the header, so only the referenced
            // body is digested. The result is placed after the token.
            security.AppendChild(Sign(document, certificate, body.GetAttribute("Id", WsuNs), keyInfo));
            header.AppendChild(security);
        }

        /// <summary>
        /// Подписать сообщение СМЭВ 3: подпись элемента с Id в CallerInformationSystemSignature
        /// </summary>
        /// <param name="document">SOAP-сообщение, подписывается на месте</param>
        /// <param name="certificate">сертификат подписи</param>
        /// <param name="useMachineKeyStore">ключ в хранилище компьютера; хранилище отдает ключ вместе с сертификатом</param>
        /// <param name="id">Id подписываемого элемента; пустой - первый элемент soap:Body с атрибутом Id</param>
        public static void SignXmlSoapSmev3(XmlDocument document, SmevCertificate certificate, bool useMachineKeyStore, string id)
        {
            var namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("soap", SoapNs);
            XmlElement signed = null;
            // Only unprefixed Id attributes below soap:Body count. An empty id keeps the first
            // match in document order; otherwise the first whose Id equals id is kept.
            foreach (XmlElement element in document.SelectNodes("//soap:Body//*[@Id]", namespaces))
                if (signed == null && (string.IsNullOrEmpty(id) || element.GetAttribute("Id") == id)) signed = element;

            // At least one element must match. For the test SMEV 3 message, signed is
            // SenderProvidedRequestData and parent is SendRequestRequest.
            var parent = (XmlElement)signed.ParentNode;
            // The holder is found, or appended as the parent's last child, in the parent's
            // namespace and with its prefix, e.g. ns:CallerInformationSystemSignature.
            var callerSignature = parent["CallerInformationSystemSignature", parent.NamespaceURI]
                ?? (XmlElement)parent.AppendChild(document.CreateElement(parent.Prefix, "CallerInformationSystemSignature", parent.NamespaceURI));
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate.Certificate));
            callerSignature.AppendChild(Sign(document, certificate, signed.GetAttribute("Id"), keyInfo));
        }

        /// <summary>
        /// Подпись ds:Signature элемента с данным Id (exclusive c14n)
        /// </summary>
        private static XmlElement Sign(XmlDocument document, SmevCertificate certificate, string id, KeyInfo keyInfo)
        {
            // The certificate must carry a private key, and SmevSignedXml makes "#" + id resolve
            // to a wsu:Id element.
            var signedXml = new SmevSignedXml(document) { SigningKey = certificate.Certificate.PrivateKey, KeyInfo = keyInfo };
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            var reference = new Reference("#" + id);
            reference.AddTransform(new XmlDsigExcC14NTransform());
            // A key with GostKeyOid gets both GOST URIs; any other key keeps the algorithms
            // SignedXml picks by default.
            if (certificate.Certificate.PublicKey.Oid.Value == GostKeyOid)
            {
                signedXml.SignedInfo.SignatureMethod = GostSignatureMethod;
                reference.DigestMethod = GostDigestMethod;
            }
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();

            // СМЭВ ждет префикс ds: SignedInfo с префиксом подписывается заново
            var signature = (XmlElement)document.ImportNode(signedXml.GetXml(), true);
            foreach (XmlElement element in signature.SelectNodes("descendant-or-self::*"))
                if (element.NamespaceURI == SignedXml.XmlDsigNamespaceUrl) element.Prefix = "ds";
            // SignedInfo is reloaded alone with its whitespace kept, so the c14n transform sees
            // exactly the prefixed form that is sent.
            var signedInfo = new XmlDocument { PreserveWhitespace = true };
            signedInfo.LoadXml(signature["SignedInfo", SignedXml.XmlDsigNamespaceUrl].OuterXml);
            var c14n = new XmlDsigExcC14NTransform();
            c14n.LoadInput(signedInfo);
            // The SignatureDescription registered for the method URI already on SignedInfo gives
            // the same algorithms as the first pass. DigestValue stays valid because the
            // referenced element is untouched.
            var description = (SignatureDescription)CryptoConfig.CreateFromName(signedXml.SignedInfo.SignatureMethod);
            var digest = description.CreateDigest();
            digest.ComputeHash((Stream)c14n.GetOutput(typeof(Stream)));
            signature["SignatureValue", SignedXml.XmlDsigNamespaceUrl].InnerText = Convert.ToBase64String(description.CreateFormatter(signedXml.SigningKey).CreateSignature(digest));
            return signature;
        }

        /// <summary>
        /// SignedXml, находящий подписываемый элемент и по wsu:Id
        /// </summary>
        private class SmevSignedXml : SignedXml
        {
            public SmevSignedXml(XmlDocument document) : base(document) { }

            /// <summary>
            /// Returns the first element in document order whose wsu:Id equals idValue. Only when
            /// none matches does the base lookup by plain Id run, which is how SMEV 3 references
            /// resolve.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                foreach (XmlElement element in document.GetElementsByTagName("*"))
                    if (element.GetAttribute("Id", WsuNs) == idValue) return element;
                return base.GetIdElement(document, idValue);
            }
        }
    }
}
