// Заглушка: замена клиентской библиотеки отдельного WCF-сервиса хранения файлов (ссылка на хранимый файл).
using System;
using System.Globalization;

namespace Keysystems.WCF.UploadService.Common
{
    /// <summary>
    /// Ссылка на файл в хранилище: пользователь\yyyyMMdd\имя файла.
    /// </summary>
    public class FileLink
    {
        private const string DATE_FORMAT = "yyyyMMdd";

        public string UserName { get; set; }

        /// <summary>
        /// Дата сохранения; DateTime.MinValue - не задана.
        /// </summary>
        public DateTime Date { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Разбирает ссылку. Имя без папки - файл без пользователя.
        /// </summary>
        public static FileLink Parse(string link)
        {
            string[] parts = link.Split('\\');
            FileLink res = new FileLink
            {
                UserName = parts.Length > 1 ? parts[0] : string.Empty,
                Date = DateTime.MinValue,
                FileName = parts[parts.Length - 1]
            };

            DateTime date;
            if (parts.Length > 2 && DateTime.TryParseExact(parts[parts.Length - 2], DATE_FORMAT,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                res.Date = date;

            return res;
        }

        /// <summary>
        /// Пишет ссылку так, что Parse читает те же части; без даты и имени файла - только пользователь.
        /// </summary>
        public override string ToString()
        {
            string res = UserName;
            if (Date != DateTime.MinValue)
                res += "\\" + Date.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
            if (FileName != null)
                res += "\\" + FileName;
            return res;
        }
    }
}
