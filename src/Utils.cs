using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace NorveVia
{
    /// <summary>
    /// Содержит утильные методы.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Базовый каталог для загрузки.
        /// </summary>
        public const string UPLOADS_DIR = "uploads";

        /// <summary>
        /// Базовый каталог для сохранения файлов, если он не задан в конфигурационном файле или в загружаемом имени файла
        /// </summary>
        public const string DEFAULT_DIR_SETTING = "DefaultDir";

        /// <summary>
        /// HRESULT ошибки "файл уже существует" (ERROR_FILE_EXISTS).
        /// </summary>
        private const int FILE_EXISTS_HRESULT = unchecked((int)0x80070050);

        /// <summary>
        /// Получить значение настройки из конфигурации сервиса.
        /// </summary>
        /// <param name="optionName">Название настройки, значение которой необходимо получить</param>
        /// <returns>Возвращает значение настройки из конфигурации сервиса или создает исключение, если такой настройки нет</returns>
        public static string GetSetting(string optionName)
        {
            // A missing appSettings section gives null and triggers the exception below.
            object section = HttpContext.Current.GetSection("appSettings");
            NameValueCollection col = (NameValueCollection)section;

            string error;
            if (col == null)
            {
                error = string.Format("Неверный файл конфигурации. Отсутствует секция {0}", "appSettings");
                throw new Exception(error);
            }

            // GetValues returns null for an absent key, which throws. A key present with an empty
            // value returns the empty string, a distinction GetBasePrimaryPath relies on. Only the
            // first value is used.
            string[] items = col.GetValues(optionName);
            if ((items == null) || (items.Length == 0))
            {
                error = string.Format("Неверный файл конфигурации. Отсутствует настройка {0}", optionName);
                throw new Exception(error);
            }

            return items[0];
        }

        /// <summary>
        /// Создает файл, только если его еще нет: проверка и создание выполняются одной операцией.
        /// </summary>
        /// <param name="path">Путь к файлу.</param>
        /// <returns>Поток созданного файла или null, если файл уже существует.</returns>
        public static FileStream CreateNewFile(string path)
        {
            try
            {
                // CreateNew makes the existence check and the creation one operation. Only the
                // file-exists HRESULT maps to null; other IO errors propagate. This keeps the
                // callers' retry-while-null loops from spinning on, for example, a missing folder.
                return new FileStream(path, FileMode.CreateNew);
            }
            catch (IOException e) when (e.HResult == FILE_EXISTS_HRESULT)
            {
                return null;
            }
        }
    }
}
