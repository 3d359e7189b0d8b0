namespace Allabex.Core.Smev
{
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Сертификат подписи сообщений СМЭВ
    /// </summary>
    public class SmevCertificate
    {
        /// <summary>
        /// Актор WS-Security (soap:actor)
        /// </summary>
        public string Actor { get; set; }

        /// <summary>
        /// Сертификат из хранилища
        /// </summary>
        public X509Certificate2 Certificate { get; set; }
    }
}
