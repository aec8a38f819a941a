using System;
using System.Web;
using System.IO;

namespace NorveVia
{
    /// <summary>
    /// Предоставляет сервис загрузки файлов.
    /// </summary>
    public class FileService 
    {
        /// <summary>
        /// Сохраняет базовый каталог, если он задан в конфигурационном файле.
        /// </summary>
        private const string PRIMARY_PATH_SETTING = "PrimaryPath";

        /// <summary>
        /// Получает базовый каталог.
        /// </summary>
        private static string GetBasePrimaryPath()
        {
            // Utils.GetSetting throws when PrimaryPath is absent, so the MapPath fallback covers
            // only a key present with an empty value. MapPath also needs a current request.
            string res = Utils.GetSetting( PRIMARY_PATH_SETTING );
            if( string.IsNullOrEmpty( res ) )
                res = HttpContext.Current.Server.MapPath( Utils.UPLOADS_DIR );

            return res;
        }

        /// <summary>
        /// Записывает файл на диск.
        /// </summary>
        /// <param name="fName">Имя загружаемого файла.</param>
        /// <param name="data">Байты, содержащие загружаемый файл.</param>
        /// <param name="err_flag">Признак ошибки (0 - ошибки нет).</param>
        /// <returns>Имя загруженного файла или результат ошибки.</returns>
        public static string UploadFile(string fName, byte[] data, out byte err_flag)
        {
            FileStream fs = null;
            try
            {
                // Файл для Тестирования
                if( string.Equals( fName, "tmp.tmp", StringComparison.InvariantCultureIgnoreCase ) )
                {
                    err_flag = 0;
                    return "tmp.tmp";
                }

                // Only a backslash separates folders. A bare name such as a.txt goes to the
                // DefaultDir setting plus a yyyyMMdd folder. A missing DefaultDir key throws into
                // the catch below.
                string[] flds = fName.Split( '\\' );
                // Если имя не содержит \, грузим файл в папку по умолчанию с подпапкой текущей даты (yyyyMMdd)
                if( flds.Length == 1 )
                    flds = new[] { Utils.GetSetting( Utils.DEFAULT_DIR_SETTING ), DateTime.Now.ToString( "yyyyMMdd" ), fName}; 

                string file_name = fName;
                string path = GetBasePrimaryPath();

                string real_path = path;

                char[] trim_arr = new char[] { '\\' };

                if( 1 < flds.Length )
                {
                    // The last segment is the file name. Blanking its slot leaves a trailing
                    // backslash after Join, which Trim removes along with any leading ones.
                    // Example: docs\sub\a.txt gives file_name a.txt and real_path base\docs\sub.
                    file_name = flds[ flds.Length - 1];
                    flds[ flds.Length - 1] = string.Empty;
                    real_path = string.Format( @"{0}\{1}", real_path, string.Join( @"\", flds ).Trim( trim_arr ) );
                    // Checked before CreateDirectory so that segments like .. cannot create
                    // folders outside the base directory.
                    if( !IsInsideBase( path, string.Format( @"{0}\{1}", real_path, file_name ) ) )
                        throw new ArgumentException( "Недопустимое имя файла" );
                    // Создаем путь
                    if( !Directory.Exists( real_path ) )
                        Directory.CreateDirectory( real_path );
                }

                // Создаем файл с уникальным именем; файл, созданный параллельным запросом, не перезаписывается
                string new_file;
                do
                {
                    // Each attempt prefixes the current tick count. When the name is taken,
                    // CreateNewFile returns null and the loop retries with a later tick, so an
                    // existing file is never overwritten.
                    new_file = string.Format( @"{0}\{1}_{2}", real_path, DateTime.Now.Ticks, file_name );

                    if( !IsInsideBase( path, new_file ) )
                        throw new ArgumentException( "Недопустимое имя файла" );

                    fs = Utils.CreateNewFile( new_file );
                }
                while( fs == null );

                // Записываем в файл
                int count = data == null ? 0 : data.Length;
                fs.Write( data ?? new byte[0], 0, count );
               
                // В ответе надо отправлять только тот участок пути, который не относиться к директрии на диске
                err_flag = 0;

                // The result is the path relative to the base, prefixed with uploads unless it
                // already starts with it. Example: base D:\store and D:\store\docs\123_a.txt give
                // uploads\docs\123_a.txt.
                real_path = new_file.Substring(path.Length).Trim(trim_arr);
                if( !real_path.StartsWith( Utils.UPLOADS_DIR ) )
                    real_path = string.Format( @"{0}\{1}", Utils.UPLOADS_DIR, real_path.TrimStart( trim_arr ) );

                return real_path; 
            }
            catch( Exception e )
            {
                // Any failure returns the exception message in place of a file name, with err_flag
                // 1. Callers must check the flag, not the string.
                Logger.Error( string.Format( "Ошибка загрузки файла {0}. ", fName ), e );
                err_flag = 1;
                return e.Message;
            }
            finally
            {
                if( fs != null )
                    fs.Close();
            }
        }

        /// <summary>
        /// Загружает множество файлов на сервер.
        /// </summary>
        /// <param name="fNames">Имена загружаемых файлов.</param>
        /// <param name="filesData">Байты, содержащие загружаемые файлы.</param>
        /// <param name="err_flags">Признаки ошибок для каждого файла (0 - ошибки нет).</param>
        /// <returns>Имена загруженных файлов.</returns>
        public static string[] UploadMultiFile( string[] fNames, byte[][] filesData, out byte[] err_flags )
        {
            // Each file is uploaded independently, so a failing file sets only its own err_flags
            // entry. Argument errors return one-element arrays, so the result length can differ
            // from fNames.
            try
            {
                if( fNames == null )
                    throw new ArgumentNullException( "fNames", "Не инициализирован параметр fNames" );
                if( filesData == null )
                    throw new ArgumentNullException( "filesData", "Не инициализирован параметр filesData" );
                if( fNames.Length != filesData.Length )
                    throw new ArgumentException( "Число сохраняемых файлов не равно числу переданных файлов" );

                string[] results = new string[fNames.Length];
                err_flags = new byte[fNames.Length];

                for( int i = 0; i < fNames.Length; i++ )
                {
                    results[i] = UploadFile( fNames[i], filesData[i], out err_flags[i] );
                }

                return results;
            }
            catch( Exception e )
            {
                Logger.Error( "Ошибка загрузки файлов. ", e );
                err_flags = new byte[]{1};
                return new string[] { e.Message };
            }
        }

        /// <summary>
        /// Проверяет, что путь находится внутри базового каталога.
        /// </summary>
        private static bool IsInsideBase( string basePath, string path )
        {
            // GetFullPath resolves .. segments before the comparison. The appended separator stops
            // a sibling such as D:\store2 from matching root D:\store. Case is ignored, as in
            // Windows paths.
            string root = Path.GetFullPath( basePath ).TrimEnd( '\\', '/' ) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath( path );
            return full.StartsWith( root, StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// Возвращает виртуальный корень сервиса.
        /// </summary>
        private static string GetVirtualRoot()
        {
            // Replaces the final segment of the request URL with uploads. This gives the public
            // prefix that RemoveFile and GetFile strip from incoming names.
            string[] service_url = HttpContext.Current.Request.Url.AbsoluteUri.Split('/');
            service_url[service_url.Length - 1] = Utils.UPLOADS_DIR;
            return string.Join( "/", service_url );
        }

        /// <summary>
        /// Удаляет файл с диска.
        /// </summary>
        /// <param name="fName">Имя файла.</param>
        /// <param name="err_flag">Признак ошибки (0 - ошибки нет).</param>
        /// <returns>Результат операции.</returns>
        public static string RemoveFile( string fName, out byte err_flag )
        {
            try 
            {
                // Файл для Тестирования
                if( string.Equals( fName, "tmp.tmp", StringComparison.InvariantCultureIgnoreCase ) )
                {
                    err_flag = 0;
                    return "Файл успешно удален";
                }
                string root = GetVirtualRoot();

                // The root has no trailing slash, so the extra 1 skips the separator after it. The
                // uploads prefix is stripped the same way, so uploads\docs\a.txt becomes
                // docs\a.txt.
                if( fName.StartsWith( root, StringComparison.InvariantCultureIgnoreCase ) )
                    fName = fName.Substring( root.Length + 1 ).Trim( new[] { '\\', '/' } );

                if( fName.StartsWith( Utils.UPLOADS_DIR, StringComparison.InvariantCultureIgnoreCase ) )
                    fName = fName.Substring( Utils.UPLOADS_DIR.Length + 1, fName.Length - ( Utils.UPLOADS_DIR.Length + 1 ) );

                string basePath = GetBasePrimaryPath();
                string path = string.Format( @"{0}\{1}", basePath, fName );

                // Есть ли такой файл
                if( !IsInsideBase( basePath, path ) || !File.Exists( path ) )
                {
                    err_flag = 1;
                    return "Файл не существует";
                }

                File.Delete( path );
                err_flag = 0;
                return "Файл успешно удален";
            }
            catch( Exception e )
            {
                Logger.Error( string.Format( "Ошибка удаления файла {0}. ", fName ), e );
                err_flag = 1;
                return e.Message;
            }
        }

        /// <summary>
        /// Отправляет файл заданному пользователю.
        /// </summary>
        /// <param name="fName">Имя файла.</param>
        /// <param name="err_flag">Признак ошибки (0 - ошибки нет).</param>
        /// <returns>Данные с содержимым файла.</returns>
        public static byte[] GetFile( string fName, out byte err_flag )
        {
            // This runs outside the try, so a null fName or a GetVirtualRoot failure is thrown to
            // the caller rather than returned with err_flag 1.
            fName = fName.Trim( new[] { '\\', '/' });
            string root = GetVirtualRoot();
            if(fName.StartsWith(root, StringComparison.InvariantCultureIgnoreCase))
                fName = fName.Substring( root.Length + 1 ).Trim( new[] { '\\', '/' });

            try
            {
                if( fName.StartsWith( Utils.UPLOADS_DIR, StringComparison.InvariantCultureIgnoreCase ) )
                    fName = fName.Substring( Utils.UPLOADS_DIR.Length + 1, fName.Length - ( Utils.UPLOADS_DIR.Length + 1 ) );

                string basePath = GetBasePrimaryPath();
                string path = string.Format( @"{0}\{1}", basePath, fName );

                // Есть ли такой файл
                if( !IsInsideBase( basePath, path ) || !File.Exists( path ) )
                {
                    err_flag = 1;
                    // Error text comes back as UTF-8 bytes in the same array as file content; only
                    // err_flag tells them apart.
                    return System.Text.Encoding.UTF8.GetBytes( "Файл не существует" );
                }

                // Читаем с диска
                byte[] buffer;
                using( FileStream fs = new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.Read ) )
                {
                    buffer = new byte[fs.Length];
                    fs.Read( buffer, 0, buffer.Length );
                    fs.Close();
                    // Записываем ответ
                    err_flag = 0;
                    return buffer;
                }
            }
            catch( Exception e )
            {
                Logger.Error( string.Format( "Ошибка отдачи файла {0}. ", fName ), e );
                err_flag = 1;
                return System.Text.Encoding.UTF8.GetBytes( e.Message );
            }
        }
    }
}
