// Заглушка: замена клиентской библиотеки отдельного WCF-сервиса хранения файлов
// (параметры соединения и учетные данные). Сети нет: см. UploadService.cs.
namespace Keysystems.WCF.Common
{
    /// <summary>
    /// Параметры соединения с WCF-сервисом.
    /// </summary>
    public class ConnectionParams
    {
        /// <param name="url">Адрес сервиса. Заглушке он не нужен: хранилище - папка на этой машине.</param>
        public ConnectionParams(string url)
        {
        }
    }

    /// <summary>
    /// Учетные данные клиента.
    /// </summary>
    public class CredentialInfo
    {
        public string UserName { get; set; }
    }
}
