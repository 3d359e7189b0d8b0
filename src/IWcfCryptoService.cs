namespace Allabex.RemoteMessaging.Tools.Crypto
{
    using System.ServiceModel;

    /// <summary>
    /// Описание WCF-сервиса работы с ЭЦП
    /// </summary>
    [ServiceContract(
        Namespace = "http://allabex.ru",
        Name = "IWcfCryptoService",
        SessionMode = SessionMode.Required
        )]
    public interface IWcfCryptoService
    {
        /// <summary>
        /// Подписать смэв-сообщение
        /// </summary>
        /// <param name="requestParams">Входные параметры</param>
        /// <returns>Подписанное смэв-сообщение</returns>
        [OperationContract]
        SignSmevMessageResponse SignSmevMessage(SignSmevMessageRequest requestParams);
    }
}
