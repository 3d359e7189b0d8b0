/*
 * Returns the signed message as a data contract; SmevMessage holds the whole signed XML document
 * as produced by XmlDocument.InnerXml and is required on deserialization.
 */
namespace Allabex.RemoteMessaging.Tools.Crypto
{
    using System; 
    using System.Runtime.Serialization;

    /// <summary>
    /// Ответ на запрос подписи сообщения смэв
    /// </summary>
    [Serializable]
    [DataContract(Name = "SignSmevMessageResponse", Namespace = "http://schemas.datacontract.org/2004/07/Allabex.RemoteMessaging.Tools.Crypto")]
    public class SignSmevMessageResponse
    {
        /// <summary>
        /// Подписанное сообщение
        /// </summary>
        [DataMember(Name = "SmevMessage", IsRequired = true)]
        public string SmevMessage
        {
            get { return smevMessage; }
            set { smevMessage = value; }
        }
        private string smevMessage;
    }
}
