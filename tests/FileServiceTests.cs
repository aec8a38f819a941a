/*
 * Runs the web methods of a service started with UseWcf=false through one shared FileSite fixture,
 * checking answers, error flags and the files left under the site's run folder. Each test calls a
 * Site helper, then reads the saved file straight from disk with Site.OnDisk, so returned names
 * must be paths relative to site.Dir with backslash separators. Saved names carry a
 * digits-and-underscore prefix, so tests match them with regular expressions instead of exact
 * values.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace NorveVia.Tests
{
    /// <summary>
    /// Веб-методы с UseWcf=false: файлы на диске сервера (FileService).
    /// </summary>
    public class FileServiceTests : IClassFixture<FileSite>
    {
        private readonly FileSite site;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own content, and the
        /// Guid keeps a byte comparison from matching a file written by another test.
        /// </summary>
        private readonly byte[] data = Encoding.UTF8.GetBytes("отчет " + Guid.NewGuid());

        public FileServiceTests(FileSite site)
        {
            this.site = site;
        }

        [Fact]
        public void VersionAndTestAnswer()
        {
            Assert.Equal("1.0.0 (BKS Compatible)", site.Call("Version").Value);
            Assert.Equal("Upload Service Success", site.Call("Test").Value);
        }

        [Fact]
        public void UploadFileStoresUnderDefaultDirAndDate()
        {
            var (name, flag) = site.Upload("report.txt", data);

            Assert.Equal(0, flag);
            // Expects uploads\default\<today as yyyyMMdd>\<digits>_report.txt, with the date
            // folder taken from the test machine's clock at check time.
            Assert.Matches(@"^uploads\\default\\" + DateTime.Now.ToString("yyyyMMdd") + @"\\\d+_report\.txt$", name);
            Assert.Equal(data, File.ReadAllBytes(Site.OnDisk(site.Dir, name)));
        }

        [Fact]
        public void UploadFileKeepsFoldersOfNameAndRefusesNameOutsideBase()
        {
            // Folders given in the name are kept and no date folder is added: a\b\c.txt is
            // expected back as uploads\a\b\<digits>_c.txt.
            var (name, flag) = site.Upload(@"a\b\c.txt", data);
            Assert.Equal(0, flag);
            Assert.Matches(@"^uploads\\a\\b\\\d+_c\.txt$", name);
            Assert.Equal(data, File.ReadAllBytes(Site.OnDisk(site.Dir, name)));

            // Two parent-folder steps point above the uploads folder; the Guid makes the name
            // unique, so the log check below can only match the line written for this request.
            string outside = @"..\..\" + Guid.NewGuid() + ".txt";
            Assert.Equal(("Недопустимое имя файла", 1), site.Upload(outside, data));
            Assert.Contains(site.LoggedErrors(), line => line.Contains(outside));
        }

        [Fact]
        public void UploadMultiFileUploadsEachAndRefusesCountMismatch()
        {
            var (names, flags) = site.UploadMulti(new[] { "x.txt", "y.txt" }, new[] { data, data });
            Assert.Equal(new byte[] { 0, 0 }, flags);
            Assert.Equal(2, names.Length);
            Assert.All(names, n => Assert.Equal(data, File.ReadAllBytes(Site.OnDisk(site.Dir, n))));

            (names, flags) = site.UploadMulti(new[] { "x.txt", "y.txt" }, new[] { data });
            // With two names and one file the whole call is refused: one flag 1 and one message,
            // not one entry per name.
            Assert.Equal(new byte[] { 1 }, flags);
            Assert.Equal(new[] { "Число сохраняемых файлов не равно числу переданных файлов" }, names);
        }

        [Fact]
        public void GetFileByNameAndByFullAddress()
        {
            string name = site.Upload("report.txt", data).Result;
            // Builds the full address by swapping the service page in site.Url for the name with
            // forward slashes; GetFile has to accept both this form and the plain name.
            string address = site.Url.Replace("UploadService.asmx", name.Replace('\\', '/'));

            foreach (string fName in new[] { name, address })
            {
                var (bytes, flag) = site.Get(fName);
                Assert.Equal(0, flag);
                Assert.Equal(data, bytes);
            }
            // A name that was never uploaded answers flag 1.
            Assert.Equal(1, site.Get(@"uploads\default\nothing.txt").Flag);
        }

        [Fact]
        public void RemoveFileDeletesThenAnswersMissing()
        {
            string name = site.Upload("report.txt", data).Result;

            Assert.Equal(("Файл успешно удален", 0), site.Remove(name));
            Assert.False(File.Exists(Site.OnDisk(site.Dir, name)));
            // A second removal of the same name must answer flag 1 with a message rather than fail
            // the call.
            Assert.Equal(("Файл не существует", 1), site.Remove(name));
        }
    }
}
