/*
 * Carries the parameters of one signing call as a WCF data contract. Every member is marked
 * IsRequired, so an incoming message lacking any of them fails deserialization before the service
 * runs.
 */
namespace Allabex.RemoteMessaging.Tools.Crypto
{
    using System; 
    using System.Runtime.Serialization;

    /// <summary>
    /// Запрос на подпись сообщения смэв
    /// </summary>
    [Serializable]
    [DataContract(Name = "SignSmevMessageRequest", Namespace = "http://schemas.datacontract.org/2004/07/Allabex.RemoteMessaging.Tools.Crypto")]
    public class SignSmevMessageRequest
    {
        /// <summary>
        /// Серийный номер сертификата ЭЦП
        /// </summary>
        [DataMember(Name = "CertNumber", IsRequired = true)]
        public string CertNumber
        {
            get { return certNumber; }
            set { certNumber = value; }
        }
        private string certNumber;

        /// <summary>
        /// These initializers only take effect for objects created in code, such as by
        /// CryptoService.SignSmevMessage; the data contract serializer does not run constructors or
        /// initializers, and on the wire every member must be supplied anyway.
        /// </summary>
        private string m_cryptoLib = "WINCRYPTO";
        private string m_smevVersion = "СМЭВ2";

        /// <summary>
        /// Текст сообщения СМЭВ
        /// </summary>
        [DataMember(Name = "SmevMessage", IsRequired = true)]
        public string SmevMessage
        {
            get { return smevMessage; }
            set { smevMessage = value; }
        }
        private string smevMessage;

        #region Использовать сертификаты текущего пользователя?
        /// <summary>
        /// Использовать сертификаты текущего пользователя?
        /// </summary>
        [DataMember(Name = "IsCurrentUser", IsRequired = true)]
        public bool IsCurrentUser
        {
            get { return m_isCurrentUser; }
            set { m_isCurrentUser = value; }
        }

        /// <summary>
        /// When true the certificate is looked up in the CurrentUser store, otherwise in
        /// LocalMachine.
        /// </summary>
        private bool m_isCurrentUser;
        #endregion

        #region Библиотека для работы с ЭЦП
        /// <summary>
        /// Библиотека для работы с ЭЦП
        /// </summary>
        [DataMember(Name = "CryptoLib", IsRequired = true)]
        public string CryptoLib
        {
            get { return m_cryptoLib; }
            set { m_cryptoLib = value; }
        }
        #endregion

        #region Версия СМЭВ
        /// <summary>
        /// Текущие поддерживаемые версии: СМЭВ2, СМЭВ3
        /// </summary>
        [DataMember(Name = "SmevVersion", IsRequired = true)]
        public string SmevVersion
        {
            // Compared exactly against СМЭВ2 and СМЭВ3 by WcfCryptoService; any other value,
            // including a different case or extra spaces, is rejected with ArgumentException.
            get { return m_smevVersion; }
            set { m_smevVersion = value; }
        }
        #endregion
    }
}
