/*
 * Writes log messages through one log4net logger shared by the whole process. The logger is
 * created on first use and configured from log.config, mapped under the current request's
 * application root. Each static method gets the shared instance through Current and checks that
 * the level is enabled before it formats the message. Construction and message prefixing both read
 * HttpContext.Current, so logging needs an active HTTP request.
 */
using System;
using log4net;
using System.Web;
using System.IO;

namespace NorveVia
{
    public class Logger
    {
        private readonly ILog log;

        // Объект синхронизации для создания Singleton
        private static readonly object syncRoot = new object();

        // Идиома Double-Check Locking
        private static volatile Logger m_current;

        private Logger()
        {
            log4net.Config.XmlConfigurator.Configure(new FileInfo(HttpContext.Current.Server.MapPath(@"log.config")));

            log = LogManager.GetLogger("SmartBudget.Logging");
        }

        /// <summary>
        /// Получение ссылки на Singleton
        /// </summary>
        public static Logger Current
        {
            get
            {
                // Реализация идиомы Double-Check Locking
                if (m_current == null)
                {
                    // The second null check below is needed because another thread may have
                    // created the instance while this one waited for the lock; without it a second
                    // logger would be built and configured.
                    lock (syncRoot) // lock is protected by Monitor
                    {
                        if (m_current == null)
                            m_current = new Logger();
                    }
                }

                return m_current;
            }
        }

        public static void Debug(string message)
        {
            if (Current.log.IsDebugEnabled)
                Current.log.Debug(ExtractInfo(message));
        }

        public static void Info(string message)
        {
            if (Current.log.IsInfoEnabled)
                Current.log.Info(ExtractInfo(message));
        }

        public static void Warn(string message)
        {
            if (Current.log.IsWarnEnabled)
                Current.log.Warn(ExtractInfo(message));
        }

        public static void Error(string message, Exception e)
        {
            if (Current.log.IsErrorEnabled)
                Current.log.Error(ExtractInfo(message), e);
        }

        public static void Error(string message)
        {
            if (Current.log.IsErrorEnabled)
                Current.log.Error(ExtractInfo(message));
        }

        /// <summary>
        /// Logs only the exception message, without the request and caller prefix used by the other
        /// methods.
        /// </summary>
        public static void Error(Exception ex)
        {
            if (Current.log.IsErrorEnabled)
                Current.log.Error(ex.Message);
        }

        public static void Fatal(string message)
        {
            if (Current.log.IsFatalEnabled)
                Current.log.Fatal(ExtractInfo(message));
        }

        private static string ExtractInfo(string message)
        {
            // Frame 0 is ExtractInfo and frame 1 is the public logging method, so frame 2 is the
            // code that called Logger. A call from FileService.UploadFile is formatted as
            // "[address@host] [FileService.cs - method] message".
            System.Diagnostics.StackFrame fr = new System.Diagnostics.StackFrame(2, true);
            string method = fr.GetMethod().ToString();
            string file = Path.GetFileName(fr.GetFileName());

            return string.Format("[{0}@{1}] [{2} - {3}] {4}",
                HttpContext.Current.Request.UserHostAddress,
                HttpContext.Current.Request.UserHostName,
                file,
                method,
                message);
        }
    }
}
