/*
 * Sends uploads and downloads to a remote upload service through a client object and stages each
 * file's bytes in a uniquely named file under the application's "temp" folder. UploadFile parses
 * the incoming name into a FileLink and saves the bytes to a temp file. It then picks a target
 * user directory, passes the rewritten link as the client's credential user name and deletes the
 * temp file after the call. GetFile downloads into a temp file, reads it back and deletes it. Like
 * FileService, errors are reported through err_flag and message text instead of exceptions.
 */
using System;
using System.Linq;
using System.Text;
using Keysystems.WCF.UploadService.Common;
using Keysystems.WCF.UploadService.Client;
using System.Web;
using System.IO;
using Keysystems.WCF.Common;

namespace NorveVia
{
    public class WCFService
    {
        /// <summary>
        /// Адрес WCF-сервиса получается из настройки "WcfServiceUrl".
        /// Если настройка отсутствует, то считается, что сервис загрузки упаковывает и WCF
        /// и строится сам URL из адреса сервиса.
        /// </summary>
        private static string WcfServiceUrl
        {
            get
            {
                // GetSetting throws when the setting is absent; swallowing that makes a missing
                // setting and an empty one both fall back to the derived URL.
                try
                {
                    string url = Utils.GetSetting(WCFURL_SETTING);
                    if (!string.IsNullOrEmpty(url))
                        return url;
                }
                catch { }

                // Replaces everything after the last slash of the request's absolute URL, query
                // string included, so a request to .../app/Upload.asmx resolves to
                // .../app/UploadService.svc.
                string[] service_url = HttpContext.Current.Request.Url.AbsoluteUri.Split('/');
                service_url[service_url.Length - 1] = "UploadService.svc";
                return string.Join("/", service_url);
            }
        }

        #region Const
        // Имя папки для временного хранения полученных файлов поступающих на WCF сервис.
        private const string TEMP_DIR = "temp";

        // Если не задано имя директории для загрузки, используем это.
        private const string DEFAULT_USERNAME = ".default";

        // Имя настройки с адресом WCF-сервиса.
        private const string WCFURL_SETTING = "WcfServiceUrl";
        #endregion

        #region Uploading

        public static string UploadFile(string fileName, byte[] bytes, out byte err_flag)
        {
            try
            {
                FileLink link = FileLink.Parse(fileName);
                err_flag = 0;

                // Файл для Тестирования
                if (link.FileName.Equals("tmp.tmp", StringComparison.InvariantCultureIgnoreCase))
                {
                    return "tmp.tmp";
                }

                string userName = link.UserName;
                string tmpName = SaveTempFile(link.FileName, bytes);

                // В случае, если имя не задано
                if (string.IsNullOrEmpty(userName))
                {
                    // The directory is chosen in order: the user name from the parsed link, then
                    // the DefaultDir setting, then ".default". A missing setting makes GetSetting
                    // throw, and that is swallowed to reach the last fallback.
                    try {
                        userName = Utils.GetSetting(Utils.DEFAULT_DIR_SETTING);
                    }
                    catch { }
                }
                // Если и здесь не задано, то используем имя по умолчанию
                if (string.IsNullOrEmpty(userName))
                    userName = DEFAULT_USERNAME;

                // "Превращаем" имя файла в имя пользователя, директорию которого нужно использовать при сохранении
                link.UserName = userName;
                // Date and file name are cleared before link.ToString() is sent below as the
                // credential user name.
                link.Date = DateTime.MinValue;
                link.FileName = null;

                // Настройка соединения
                ConnectionParams connParam = new ConnectionParams(WcfServiceUrl);
                // Создаем соединение
                using (Keysystems.WCF.UploadService.Client.UploadService client = new Keysystems.WCF.UploadService.Client.UploadService(connParam))
                {
                    client.Credentials = new CredentialInfo
                    {
                        UserName = link.ToString()
                    };

                    string fn;
                    try
                    {
                        fn = client.UploadFile(tmpName, true, false);
                    }
                    finally
                    {
                        // Runs whether or not the upload throws, so the staged copy is removed in
                        // both cases; an exception still reaches the outer catch.
                        File.Delete(tmpName);
                    }

                    return fn;
                }
            }
            catch (Exception e)
            {
                err_flag = 1;
                Logger.Error(string.Format("Ошибка загрузки файла {0}. ", fileName), e);
                return e.Message;
            }
        }

        /// <summary>
        /// One failing file does not stop the loop, because UploadFile catches its own errors and
        /// sets its own flag. Only argument checks fail the whole call: 3 names with 2 data arrays
        /// return err_flags {1} and a single message.
        /// </summary>
        public static string[] UploadMultiFile(string[] fNames, byte[][] filesData, out byte[] err_flags)
        {
            try
            {
                if (fNames == null)
                    throw new ArgumentNullException("fNames", "Не инициализирован параметр fNames");
                if (filesData == null)
                    throw new ArgumentNullException("filesData", "Не инициализирован параметр filesData");
                if (fNames.Length != filesData.Length)
                    throw new ArgumentException("Число сохраняемых файлов не равно числу переданных файлов");

                string[] results = new string[fNames.Length];
                err_flags = new byte[fNames.Length];

                for (int i = 0; i < fNames.Length; i++)
                {
                    results[i] = UploadFile(fNames[i], filesData[i], out err_flags[i]);
                }

                return results;
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка загрузки файлов. ", e);
                err_flags = new byte[] { 1 };
                return new string[] { e.Message };
            }
        }

        public static string RemoveFile(string name, out byte err_flag)
        {
            err_flag = 0;
            return "Файл успешно удален";
        }

        public static byte[] GetFile(string fileName, out byte err_flag)
        {
            // The temp file takes the parsed file name, while the download passes the full
            // original fileName. The credential here is link.UserName, not link.ToString() as in
            // UploadFile.
            FileLink link = FileLink.Parse(fileName);
            string tmpName = MakeTempFile(link.FileName);
            ConnectionParams connParam = new ConnectionParams(WcfServiceUrl);
            using (Keysystems.WCF.UploadService.Client.UploadService client = new Keysystems.WCF.UploadService.Client.UploadService(connParam))
                
            {
                client.Credentials = new CredentialInfo { UserName = link.UserName };

                bool success = client.DownloadFile(fileName, tmpName, false, false);
                // On failure the empty temp file is deleted, and a fixed error text is returned as
                // UTF-8 bytes with err_flag 1.
                if (!success)
                {
                    err_flag = 1;
                    File.Delete(tmpName);
                    string errText = "Ошибка загрузки файла из WCF сервиса.";
                    Logger.Error(errText);
                    return Encoding.UTF8.GetBytes(errText);
                }

                byte[] bytes;
                using (FileStream fs = new FileStream(tmpName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, bytes.Length);
                    fs.Close();
                    File.Delete(tmpName);
                    err_flag = 0;
                }
                return bytes;
            }
        }

        #endregion

        #region Utils

        // Создает пустой временный файл с уникальным именем, чтобы параллельный запрос не получил то же имя.
        private static string MakeTempFile(string fileName)
        {
            string tdir = HttpContext.Current.Server.MapPath(TEMP_DIR);
            string tfile;
            string rand_part = "";
            FileStream fs;
            do
            {
                // The first attempt uses the bare name. rand_part is set only after tfile is
                // built, so each retry prefixes the current ticks and an underscore: report.pdf,
                // then <ticks>_report.pdf. CreateNewFile returns null when the name exists, which
                // repeats the loop.
                tfile = string.Format("{0}\\{1}{2}", tdir, rand_part, fileName);
                rand_part = string.Format("{0}_", DateTime.Now.Ticks);
                fs = Utils.CreateNewFile(tfile);
            }
            while (fs == null);
            // The handle is closed so that callers can open the path again.
            fs.Close();
            return tfile;
        }

        private static string SaveTempFile(string fileName, byte[] data)
        {
            // File.Create truncates the empty placeholder just made. With null data, zero bytes
            // are written and the file stays empty.
            string tmp = MakeTempFile(fileName);
            // Записываем во временный файл
            using (FileStream fs = File.Create(tmp))
            {
                int count = data == null ? 0 : data.Length;
                fs.Write(data ?? new byte[0], 0, count);
                fs.Close();
            }
            return tmp;
        }
        #endregion
    }
}
