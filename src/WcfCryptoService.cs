namespace Allabex.RemoteMessaging.Tools.Crypto
{
    using System;
    
    using System.ServiceModel;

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
            if (requestParams == null) throw new ArgumentNullException("requestParams");
            if (string.IsNullOrEmpty(requestParams.CertNumber)) throw new ArgumentException("Не передан номер сертификата ЭЦП.");
            if (string.IsNullOrEmpty(requestParams.SmevMessage)) throw new ArgumentException("Не передан текст сообщения.");
            var storeLocation = requestParams.IsCurrentUser ? System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser : System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;
            requestParams.CryptoLib.Equals("WINCRYPTO");

            var x509Store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, storeLocation);
            x509Store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
            // поиск сертификата по его номеру
            var certs = x509Store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindBySerialNumber, requestParams.CertNumber, false);
            x509Store.Close();
            // если сертификат не найден - выводим ошибку
            if (certs.Count == 0)
            {
                throw new InvalidOperationException(string.Format("Сертификат цифровой подписи СМЭВ [{0}] в хранилище {1}/{2} не найден.", requestParams.CertNumber, System.Security.Cryptography.X509Certificates.StoreName.My, storeLocation));
            }
            // создаем экземпляр сертификата СМЭВ
            var certificate = new Allabex.Core.Smev.SmevCertificate { Autor = "http://smev.gosuslugi.ru/actors/smev", Certificate = certs[0] };

            // получаем SOAP-сообщение
            var document = new System.Xml.XmlDocument();
            document.LoadXml(requestParams.SmevMessage);

            // проставляем подпись
            if ("СМЭВ2".Equals(requestParams.SmevVersion))
                Allabex.Core.Smev.Utils.SoapHeaderUtils.SignXmlSoapHeader(document, certificate, !requestParams.IsCurrentUser);
            else if ("СМЭВ3".Equals(requestParams.SmevVersion))
                Allabex.Core.Smev.Utils.SoapHeaderUtils.SignXmlSoapSmev3(document, certificate, !requestParams.IsCurrentUser, "");
            else
                throw new ArgumentException(string.Format("Неподдерживаемая версия СМЭВ [{0}].", requestParams.SmevVersion));

            var smevMessage = new SignSmevMessageResponse { SmevMessage = document.InnerXml };
            return smevMessage; 
        }
    }
}
