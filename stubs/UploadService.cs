// Заглушка: замена клиента отдельного WCF-сервиса хранения файлов. Сервер заменяет папка на этой машине:
// переменная окружения WCF_STORE, если не задана - wcf-store во временной папке.
using System;
using System.IO;
using Keysystems.WCF.Common;
using Keysystems.WCF.UploadService.Common;

namespace Keysystems.WCF.UploadService.Client
{
    /// <summary>
    /// Клиент сервиса хранения файлов.
    /// </summary>
    public class UploadService : IDisposable
    {
        public UploadService(ConnectionParams connection)
        {
        }

        public CredentialInfo Credentials { get; set; }

        private static string Store
        {
            get { return Environment.GetEnvironmentVariable("WCF_STORE") ?? Path.Combine(Path.GetTempPath(), "wcf-store"); }
        }

        /// <summary>
        /// Копирует файл в хранилище, в папку пользователя Credentials.UserName и текущей даты,
        /// не перезаписывая сохраненные файлы.
        /// </summary>
        /// <param name="arg1">Не используется заглушкой.</param>
        /// <param name="arg2">Не используется заглушкой.</param>
        /// <returns>Ссылку на сохраненный файл.</returns>
        public string UploadFile(string localFile, bool arg1, bool arg2)
        {
            string name = localFile.Substring(localFile.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            FileLink link = new FileLink { UserName = Credentials.UserName, Date = DateTime.Today, FileName = name };
            while (File.Exists(PathOf(link)))
                link.FileName = string.Format("{0}_{1}", DateTime.Now.Ticks, name);

            string path = PathOf(link);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(localFile, path);
            return link.ToString();
        }

        /// <summary>
        /// Копирует файл хранилища, на который указывает ссылка, в localFile.
        /// </summary>
        /// <returns>false, если такого файла нет.</returns>
        public bool DownloadFile(string link, string localFile, bool arg1, bool arg2)
        {
            string path = PathOf(FileLink.Parse(link));
            if (!File.Exists(path))
                return false;

            File.Copy(path, localFile, true);
            return true;
        }

        private static string PathOf(FileLink link)
        {
            return Path.Combine(Store, link.UserName, link.Date.ToString("yyyyMMdd"), link.FileName);
        }

        public void Dispose()
        {
        }
    }
}
