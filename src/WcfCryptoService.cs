/*
 * Signs an incoming SOAP message with a certificate from the Windows store. SignSmevMessage
 * validates the request, finds the certificate by serial number in the personal store of the
 * chosen location, and loads the text as XML. It then applies the СМЭВ2 or СМЭВ3 signing routine
 * to the document in place and returns the resulting XML. One instance serves all calls
 * concurrently and holds no fields, so calls share no state in this class.
 */
namespace Allabex.RemoteMessaging.Tools.Crypto
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceModel;
    using System.Xml;
    using Allabex.Core.Smev;
    using Allabex.Core.Smev.Utils;

    /// <summary>
    /// WCF-сервис подписи сообщений СМЭВ
    /// </summary>
    [ServiceBehavior(Name = "CryptoService", Namespace = "http://allabex.ru", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class WcfCryptoService : IWcfCryptoService
    {
        #region Конструкторы
            public WcfCryptoService() { }
        #endregion

        /// <summary>
        /// Подписать сообщение смэв
        /// </summary>
        /// <param name="requestParams"></param>
        /// <returns></returns>
        public SignSmevMessageResponse SignSmevMessage(SignSmevMessageRequest requestParams)
        {
            // Empty strings are rejected like null; with IncludeExceptionDetailInFaults set, these
            // exception messages reach WCF clients in the fault.
            if (requestParams == null) throw new ArgumentNullException("requestParams");
            if (string.IsNullOrEmpty(requestParams.CertNumber)) throw new ArgumentException("Не передан номер сертификата ЭЦП.");
            if (string.IsNullOrEmpty(requestParams.SmevMessage)) throw new ArgumentException("Не передан текст сообщения.");
            var storeLocation = requestParams.IsCurrentUser ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
            requestParams.CryptoLib.Equals("WINCRYPTO");

            var x509Store = new X509Store(StoreName.My, storeLocation);
            // OpenExistingOnly makes Open throw if the store does not exist rather than creating
            // it.
            x509Store.Open(OpenFlags.OpenExistingOnly);
            // поиск сертификата по его номеру
            var certs = x509Store.Certificates.Find(X509FindType.FindBySerialNumber, requestParams.CertNumber, false);
            x509Store.Close();
            // если сертификат не найден - выводим ошибку
            if (certs.Count == 0)
            {
                // The message names the serial number, store and location, e.g. [0A1B] in
                // My/LocalMachine.
                throw new InvalidOperationException(string.Format("Сертификат цифровой подписи СМЭВ [{0}] в хранилище {1}/{2} не найден.", requestParams.CertNumber, StoreName.My, storeLocation));
            }
            // создаем экземпляр сертификата СМЭВ
            var certificate = new SmevCertificate { Actor = "http://smev.gosuslugi.ru/actors/smev", Certificate = certs[0] };

            // получаем SOAP-сообщение
            var document = new XmlDocument();
            // Malformed XML throws XmlException here, before any signing.
            document.LoadXml(requestParams.SmevMessage);

            // проставляем подпись
            if ("СМЭВ2".Equals(requestParams.SmevVersion))
                SoapHeaderUtils.SignXmlSoapHeader(document, certificate, !requestParams.IsCurrentUser);
            else if ("СМЭВ3".Equals(requestParams.SmevVersion))
                SoapHeaderUtils.SignXmlSoapSmev3(document, certificate, !requestParams.IsCurrentUser, "");
            else
                throw new ArgumentException(string.Format("Неподдерживаемая версия СМЭВ [{0}].", requestParams.SmevVersion));

            // InnerXml serializes the document after the signature has been added to it.
            return new SignSmevMessageResponse { SmevMessage = document.InnerXml };
        }
    }
}
