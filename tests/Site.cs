/*
 * Starts the service under test as a child bash process running start.sh on a given port, waits
 * until its Test method answers, and wraps calls to its web methods in SOAP 1.1 requests. The
 * constructor finds the folder holding start.sh by walking up from the test binaries, clears a
 * per-port run folder and sets WCF_STORE so stored files land inside it. Call builds the envelope,
 * Content encodes arguments, and the typed helpers read named result elements. FileSite and
 * WcfSite fix port and mode; as class fixtures they are disposed after their test class, which
 * kills the process tree. Test parallelization is turned off for the whole assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorveVia.Tests
{
    /// <summary>
    /// Сервис, запущенный так, как указано в README (start.sh), и вызовы его веб-методов по SOAP 1.1.
    /// </summary>
    public abstract class Site : IDisposable
    {
        public static readonly XNamespace Ns = "http://www.fileservice.example/";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// One HttpClient serves every site and thread; the 60-second timeout bounds each call,
        /// including the polling calls made while the service starts.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly Process process;
        /// <summary>
        /// Collects stdout and stderr lines of the service; the data handlers run on other threads,
        /// so every access locks it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        public readonly string Url;
        public readonly string Dir;
        /// <summary>
        /// Exported to the service as WCF_STORE, so in WCF mode files land under Dir/wcf-store,
        /// where tests read them with OnDisk.
        /// </summary>
        public readonly string Store;

        protected Site(int port, bool useWcf)
        {
            string root = AppContext.BaseDirectory;
            // If no folder up the chain holds start.sh, GetDirectoryName ends at null and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "start.sh")))
                root = Path.GetDirectoryName(root);

            Url = string.Format("http://127.0.0.1:{0}/UploadService.asmx", port);
            Dir = Path.Combine(root, "run", port.ToString());
            Store = Path.Combine(Dir, "wcf-store");
            // Removing the previous run folder gives each fixture no old uploads, logs or temp
            // files, which LoggedErrors and TempFiles rely on.
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, true);

            // The mode is passed lowercased because bool.ToString gives True or False.
            var start = new ProcessStartInfo("bash", string.Format("start.sh {0} {1}", port, useWcf.ToString().ToLower()))
            {
                WorkingDirectory = root,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["WCF_STORE"] = Store;
            process = Process.Start(start);
            // Handlers are attached before BeginOutputReadLine, so no line is missed; a null
            // e.Data at stream end appends an empty line.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Polls once a second for up to three minutes.
            for (DateTime end = DateTime.Now.AddMinutes(3); ; Thread.Sleep(1000))
            {
                // Failures are swallowed and retried while the deadline holds and the process is
                // alive; after that the next failure reaches the second catch, which kills the
                // service and throws with its collected output.
                try
                {
                    if (Call("Test").Value == "Upload Service Success")
                        return;
                }
                catch (Exception) when (DateTime.Now < end && !process.HasExited) { }
                catch (Exception e)
                {
                    Dispose();
                    lock (output) throw new Exception("Сервис не запустился:\n" + output, e);
                }
            }
        }

        /// <summary>
        /// Вызывает веб-метод; возвращает элемент ответа (MethodResponse).
        /// </summary>
        public XElement Call(string method, params (string Name, object Value)[] args)
        {
            // The body element is named after the method in namespace Ns with one child per
            // argument, e.g. UploadFile with fName and data children.
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Ns + method, args.Select(a => new XElement(Ns + a.Name, Content(a.Value))))));
            var request = new HttpRequestMessage(HttpMethod.Post, Url)
            {
                Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
            };
            // SOAPAction is the namespace URI followed by the method name, in quotes.
            request.Headers.Add("SOAPAction", "\"" + Ns + method + "\"");
            // The HTTP status is not checked: a reply without a MethodResponse element makes
            // Single throw.
            string response = Http.Send(request).Content.ReadAsStringAsync().Result;
            return XDocument.Parse(response).Descendants(Ns + method + "Response").Single();
        }

        private static object Content(object value)
        {
            switch (value)
            {
                // Byte arrays become base64 text; string arrays become string children and arrays
                // of byte arrays become base64Binary children, the list forms UploadMultiFile
                // takes; other values go in as they are.
                case byte[] bytes: return Convert.ToBase64String(bytes);
                case string[] names: return names.Select(n => new XElement(Ns + "string", n));
                case byte[][] files: return files.Select(f => new XElement(Ns + "base64Binary", Convert.ToBase64String(f)));
                default: return value;
            }
        }

        public (string Result, int Flag) Upload(string name, byte[] data)
        {
            XElement r = Call("UploadFile", ("fName", name), ("data", data));
            // The explicit int conversion of XElement parses the element's text.
            return (r.Element(Ns + "UploadFileResult").Value, (int)r.Element(Ns + "err_flag"));
        }

        /// <summary>
        /// Загружает count разных файлов под одним именем одновременно; возвращает данные каждого и ответ на них.
        /// </summary>
        public (byte[] Data, string Result, int Flag)[] UploadAtOnce(string name, int count)
        {
            // Each thread writes only its own slot, so the array needs no lock.
            var answers = new (byte[] Data, string Result, int Flag)[count];
            // The barrier releases all threads together once each has built its data, so with
            // count 100 there are 100 nearly simultaneous UploadFile calls.
            var start = new Barrier(count);
            var threads = Enumerable.Range(0, count).Select(i => new Thread(() =>
            {
                byte[] data = Encoding.UTF8.GetBytes(i + " " + Guid.NewGuid());
                start.SignalAndWait();
                var (result, flag) = Upload(name, data);
                answers[i] = (data, result, flag);
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            return answers;
        }

        public (string[] Results, byte[] Flags) UploadMulti(string[] names, byte[][] files)
        {
            XElement r = Call("UploadMultiFile", ("fNames", names), ("filesData", files));
            // err_flags comes back as one base64 string, decoded into one byte per file.
            return (r.Element(Ns + "UploadMultiFileResult").Elements().Select(e => e.Value).ToArray(),
                Convert.FromBase64String(r.Element(Ns + "err_flags").Value));
        }

        public (byte[] Data, int Flag) Get(string name)
        {
            XElement r = Call("GetFile", ("fName", name));
            return (Convert.FromBase64String(r.Element(Ns + "GetFileResult").Value), (int)r.Element(Ns + "err_flag"));
        }

        public (string Result, int Flag) Remove(string name)
        {
            XElement r = Call("RemoveFile", ("fName", name));
            return (r.Element(Ns + "RemoveFileResult").Value, (int)r.Element(Ns + "err_flag"));
        }

        /// <summary>
        /// Строки ERROR в журнале сервиса (logs/service.log сайта).
        /// </summary>
        public string[] LoggedErrors()
        {
            string log = Path.Combine(Dir, "logs", "service.log");
            if (!File.Exists(log))
                return new string[0];
            // FileShare.ReadWrite lets the log be read while the running service still holds it
            // open for writing.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Where(l => l.Contains(" ERROR ")).ToArray();
        }

        /// <summary>
        /// Имена файлов во временной папке сайта (temp/).
        /// </summary>
        public string[] TempFiles()
        {
            // Directory.GetFiles throws if the site has no temp folder.
            return Array.ConvertAll(Directory.GetFiles(Path.Combine(Dir, "temp")), Path.GetFileName);
        }

        /// <summary>
        /// Путь на диске по имени, которое вернул сервис (с \ в качестве разделителя).
        /// </summary>
        public static string OnDisk(string dir, string name)
        {
            // Backslashes become slashes so the name resolves under dir where / is the separator:
            // uploads\a\b\1_c.txt becomes uploads/a/b/1_c.txt.
            return Path.Combine(dir, name.Replace('\\', '/'));
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree started by bash, not only bash itself; the
            // constructor also calls this when startup fails.
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
        }
    }

    public class FileSite : Site
    {
        /// <summary>
        /// Different ports let both fixtures run side by side, each with its own run folder and
        /// store.
        /// </summary>
        public FileSite() : base(18080, false) { }
    }

    public class WcfSite : Site
    {
        public WcfSite() : base(18081, true) { }
    }
}
