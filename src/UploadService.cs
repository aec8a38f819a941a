using System;
using System.Web;
using System.Web.Services;

namespace NorveVia
{
    /// <summary>
    /// Предоставляет сервис загрузки файлов
    /// </summary>
    [WebService( Namespace = "http://www.fileservice.example/" )]
    [WebServiceBinding( ConformsTo = WsiProfiles.BasicProfile1_1 )]
    [System.ComponentModel.ToolboxItem( false )]
    public class UploadService : WebService
    {
        private const string USEWCF_SETTING = "UseWcf";

        protected bool UseWcf
        {
            get
            {
                // A missing key makes GetSetting throw, and an unparsable value makes bool.Parse
                // throw. Both select WCF, so only a value parsing as false routes to FileService.
                try { return bool.Parse(Utils.GetSetting(USEWCF_SETTING)); }
                catch { return true; }
            }
        }

        /// <summary>
        /// Возвращает информацию о версии сервиса.
        /// </summary>
        /// <returns>Информацию о версии сервиса.</returns>
        [WebMethod]
        public string Version()
        {
            System.Reflection.Assembly current = typeof(UploadService).Assembly;
            Version version = current.GetName().Version;
            // Only major, minor and build are reported; the revision number is dropped.
            return string.Format("{0}.{1}.{2} (BKS Compatible)", version.Major, version.Minor, version.Build);
        }

        /// <summary>
        /// Тестовый метод. Проверяет работоспособность сервиса.
        /// </summary>
        /// <returns>Строку "Upload Service Success".</returns>
        [WebMethod]
        public string Test()
        {
            // A fixed reply that touches neither configuration nor storage, so it confirms only
            // that the service answers.
            return "Upload Service Success";
        }

        /// <summary>
        /// Записывает файл на диск
        /// </summary>
        /// <param name="fName">Имя файла, под которым в данный момент он сохранен на диске </param>
        /// <param name="data">Данные с содержимым файла</param>
        /// <param name="err_flag">Флаг ошибки</param>
        /// <returns>Имя файла или результат ошибки</returns>
        [WebMethod]
        public string UploadFile(string fName, byte[] data, out byte err_flag)
        {
            // Both backends use the same contract: a message string with err_flag 1 on failure.
            // UseWcf is read again on every web method call.
            if (UseWcf)
                return WCFService.UploadFile(fName, data, out err_flag);
            else
                return FileService.UploadFile(fName, data, out err_flag);
        }

        /// <summary>
        /// Загружает файлы на сервер
        /// </summary>
        /// <param name="fNames">Имена файлов, под которыми в данный момент они сохранены на диске </param>
        /// <param name="filesData">Данные с содержимым файлов</param>
        /// <param name="err_flags">Флаги ошибок для каждого файла (0 - ошибки нет)</param>
        /// <returns>Список имен файлов файлов или результатов их загрузки</returns>
        [WebMethod]
        public string[] UploadMultiFile(string[] fNames, byte[][] filesData, out byte[] err_flags)
        {
            if (UseWcf)
                return WCFService.UploadMultiFile(fNames, filesData, out err_flags);
            else
                return FileService.UploadMultiFile(fNames, filesData, out err_flags);
        }

        /// <summary>
        /// Удаляет файл с диска
        /// </summary>
        /// <param name="fName">Имя файла, под которым в настоящее время он сохранен на диске</param>
        /// <param name="err_flag">Флаг ошибки (0 - ошибки нет)</param>
        /// <returns>Результат операции</returns>
        [WebMethod]
        public string RemoveFile(string fName, out byte err_flag)
        {
            if (UseWcf)
                return WCFService.RemoveFile(fName, out err_flag);
            else
                return FileService.RemoveFile(fName, out err_flag);
        }

        /// <summary>
        /// Отправляет файл заданному пользователю
        /// </summary>
        /// <param name="fName">Имя файла</param>
        /// <param name="err_flag">Флаг ошибки (0 - ошибки нет)</param>
        /// <returns>Данные файла</returns>
        [WebMethod]
        public byte[] GetFile(string fName, out byte err_flag)
        {
            if (UseWcf)
                return WCFService.GetFile(fName, out err_flag);
            else
                return FileService.GetFile(fName, out err_flag);
        }
    }
}
