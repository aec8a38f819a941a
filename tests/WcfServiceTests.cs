/*
 * Runs the same web methods with UseWcf=true through a shared WcfSite, where the service hands
 * files to the store client and the tests read saved files from site.Store. Returned links take
 * the form user\yyyyMMdd\file name, the form FileLink writes, so OnDisk resolves them under the
 * store folder. Checks also cover simultaneous uploads and require the site's temp folder to hold
 * only .gitkeep afterwards.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace NorveVia.Tests
{
    /// <summary>
    /// Веб-методы с UseWcf=true: файлы передаются сервису хранения (WCFService и заглушка клиента из stubs/).
    /// </summary>
    public class WcfServiceTests : IClassFixture<WcfSite>
    {
        private readonly WcfSite site;
        private readonly byte[] data = Encoding.UTF8.GetBytes("отчет " + Guid.NewGuid());
        /// <summary>
        /// Taken when the instance is built, before the uploads whose links it is matched against.
        /// </summary>
        private readonly string today = DateTime.Now.ToString("yyyyMMdd");

        public WcfServiceTests(WcfSite site)
        {
            this.site = site;
        }

        [Fact]
        public void UploadFileHandsFileToStoreUnderDefaultUser()
        {
            var (link, flag) = site.Upload("report.txt", data);

            Assert.Equal(0, flag);
            // The digits prefix is optional: the store client adds Ticks and an underscore only
            // when that user and date already hold a file of this name.
            Assert.Matches(@"^default\\" + today + @"\\(\d+_)?report\.txt$", link);
            Assert.Equal(data, File.ReadAllBytes(Site.OnDisk(site.Store, link)));

            // Одновременные загрузки под одним именем не делят временный файл
            for (int burst = 0; burst < 3; burst++)
                foreach (var (sent, stored, uploaded) in site.UploadAtOnce("report.txt", 100))
                {
                    // Three bursts of 100 simultaneous uploads of report.txt with distinct
                    // content; each reply needs flag 0 and a stored file holding exactly the bytes
                    // its own thread sent.
                    Assert.Equal(0, uploaded);
                    Assert.Equal(sent, File.ReadAllBytes(Site.OnDisk(site.Store, stored)));
                }
            // Only .gitkeep may remain in temp/, so every upload has to remove its temporary file.
            Assert.Equal(new[] { ".gitkeep" }, site.TempFiles());
        }

        [Fact]
        public void UploadFileStoresUnderUserOfName()
        {
            // The folder in the name becomes the store user: ivanov\report.txt is expected under
            // ivanov\<today>.
            var (link, flag) = site.Upload(@"ivanov\report.txt", data);

            Assert.Equal(0, flag);
            Assert.Matches(@"^ivanov\\" + today + @"\\(\d+_)?report\.txt$", link);
            Assert.Equal(data, File.ReadAllBytes(Site.OnDisk(site.Store, link)));
        }

        [Fact]
        public void UploadMultiFileAnswersLinks()
        {
            var (links, flags) = site.UploadMulti(new[] { "x.txt", "y.txt" }, new[] { data, data });

            Assert.Equal(new byte[] { 0, 0 }, flags);
            Assert.Equal(2, links.Length);
            Assert.All(links, l => Assert.Equal(data, File.ReadAllBytes(Site.OnDisk(site.Store, l))));
        }

        [Fact]
        public void GetFileReturnsStoredBytesAndRefusesUnknownLink()
        {
            string link = site.Upload("report.txt", data).Result;
            var (bytes, flag) = site.Get(link);
            Assert.Equal(0, flag);
            Assert.Equal(data, bytes);

            // Counts earlier ERROR lines so the check below demands exactly one new line for the
            // failed download.
            int errors = site.LoggedErrors().Length;
            (bytes, flag) = site.Get(@"default\" + today + @"\" + Guid.NewGuid() + ".txt");
            // A random file name under today's date is missing from the store; the answer has flag
            // 1 and the error text as UTF-8 bytes in place of file data.
            Assert.Equal(1, flag);
            Assert.Equal("Ошибка загрузки файла из WCF сервиса.", Encoding.UTF8.GetString(bytes));
            Assert.Equal(errors + 1, site.LoggedErrors().Length);
            // A failed download leaves no temporary file behind either.
            Assert.Equal(new[] { ".gitkeep" }, site.TempFiles());
        }

        [Fact]
        public void RemoveFileAnswersSuccess()
        {
            // Removal through the store is checked only for its success answer.
            Assert.Equal(("Файл успешно удален", 0), site.Remove(site.Upload("report.txt", data).Result));
        }
    }
}
