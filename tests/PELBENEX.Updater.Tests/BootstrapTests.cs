/*
 * Runs the updater with no verb on a fresh Box and checks the whole first-time setup from end to
 * end. It expects the JSON configs to be turned into .data files, the PELBENEX.Web site and its
 * pool to be read from the IIS site list, the updater to be copied into Deploy, and two nightly
 * tasks to be written. Both products must be updated and the private upload moved. The second case
 * gives --ocr-dir but expects exit code 1 with no task and no Deploy folder when no IIS site
 * qualifies as PELBENEX.Web.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PELBENEX.Updater.Tests
{
    [Collection("program")]
    public class BootstrapTests
    {
        /// <summary>
        /// A JSON ConnectionStrings block that ends in a comma, so it must be placed before another
        /// property. Both JSON configs embed it so that conversion finds pelbenexCS.
        /// </summary>
        private const string Connection = "\"ConnectionStrings\": {\n \"pelbenexCS\": {\n  \"connectionString\": \"" + Box.ConnectionString + "\"\n }\n},\n";

        [Fact]
        public void BootstrapDiscoversInstallsSchedulesAndRunsEveryJob()
        {
            using (var box = new Box())
            {
                box.Start();
                string site = box.Site();
                // ocr holds the folder, not the exe path. The only link to it is the task written
                // next, so bootstrap has to find the OCR folder through that scheduled task.
                string ocr = Path.GetDirectoryName(box.Write("Program Files/OCR/PELBENEX.OCR.exe", "ocr 1.0"));
                box.Write("Tasks/PELBENEX OCR", Box.OcrTask(ocr + "/PELBENEX.OCR.exe"));
                box.Write(@"C:\PELBENEX/PDIOCRConfiguration.json", "{\n" + Connection + "\"AppSettings\": {\n \"OcrLanguage\": \"deu\"\n}\n}\n");
                // Each "key=value" entry becomes a JSON property because "=" is replaced by "\":
                // \"". For example, "EmailPort=2525" becomes "EmailPort": "2525".
                string[] settings = Box.MailKeys.Concat(new[] { "DocumentBasePath=" + box.Dir + "/docs", "UserFilesBasePath=" + box.Dir + "/users" }).ToArray();
                box.Write(@"C:\PELBENEX/PELBENEXWebConfiguration.json", "{\n" + Connection + "\"AppSettings\": {\n" +
                          string.Join(",\n", settings.Select(k => " \"" + k.Replace("=", "\": \"") + "\"")) + "\n}\n}\n");
                box.Publish("PELBENEX.OCR", "1.1", ("PELBENEX.OCR.exe", "ocr 1.1"));
                box.Publish("PELBENEX.WEB", "1.1", ("Login.aspx", "login 1.1"));
                // Document 1 is private and was created by user 5. Its file is written under
                // users/5, so the run is expected to move it into docs and set IsPrivate to 0.
                box.Sql(Box.DocumentsTable + "INSERT INTO Documents VALUES (1, 5, 'x.pdf', 'X.pdf', 1);");
                box.Write("users/5/x.pdf", "x");

                var run = box.Run();
                Assert.True(run.Code == 0, run.Console + box.Log);
                Assert.Contains("SUCCESS.", run.Console);
                Assert.True(File.Exists(box.Config("PDIOCRConfiguration.data")));
                string data = File.ReadAllText(box.Config("PELBENEXWebConfiguration.data"));
                // The discovered site folder, site name and app pool must be written as adjacent
                // lines in this order.
                Assert.Contains("\nWebUpdater.webapp_path=" + site + "\nWebUpdater.site=PELBENEX\nWebUpdater.apppool=PelbenexPool\n", data);
                Assert.True(File.Exists(box.Config("Deploy/PELBENEX.Updater.exe")));
                string ocrTask = File.ReadAllText(Path.Combine(box.Dir, "Tasks", "PELBENEX OCR Update"));
                Assert.Contains("<Command>C:\\PELBENEX/Deploy/PELBENEX.Updater.exe</Command>", ocrTask);
                Assert.Contains("<Arguments>update-ocr</Arguments>", ocrTask);
                // The OCR update is scheduled at 02:00 and the web update at 02:30, half an hour
                // later.
                Assert.Contains("T02:00:00</StartBoundary>", ocrTask);
                string webTask = File.ReadAllText(Path.Combine(box.Dir, "Tasks", "PELBENEX Web Update"));
                Assert.Contains("<Arguments>update-web</Arguments>", webTask);
                Assert.Contains("T02:30:00</StartBoundary>", webTask);
                Assert.Equal("ocr 1.1", File.ReadAllText(Path.Combine(ocr, "PELBENEX.OCR.exe")));
                Assert.Equal("login 1.1", File.ReadAllText(Path.Combine(site, "Login.aspx")));
                Assert.Equal("x", File.ReadAllText(Path.Combine(box.Dir, "docs", "x.pdf")));
                Assert.Equal("0", box.Sql("SELECT IsPrivate FROM Documents WHERE Id = 1"));
            }
        }

        [Fact]
        public void BootstrapWithOcrDirStopsWhenNoSiteIsPelbenexWeb()
        {
            using (var box = new Box())
            {
                box.Start();
                // Login.aspx is removed while bin/PELBENEX.Web.dll stays. The test expects that no
                // site is then accepted as PELBENEX.Web.
                File.Delete(Path.Combine(box.Site(), "Login.aspx"));
                string ocr = Path.GetDirectoryName(box.Write("ocr/PELBENEX.OCR.exe", "ocr 1.0"));
                box.WebConfig();
                // The OCR config is given directly as .data, so no JSON conversion takes part in
                // this case.
                box.Write(@"C:\PELBENEX/PDIOCRConfiguration.data", "pelbenexCS=" + Box.ConnectionString + "\n");
                box.Publish("PELBENEX.OCR", "1.1", ("PELBENEX.OCR.exe", "ocr 1.1"));
                box.Publish("PELBENEX.WEB", "1.1", ("Login.aspx", "login 1.1"));

                var run = box.Run("--ocr-dir=" + ocr);
                Assert.Equal(1, run.Code);
                Assert.Contains("No IIS application containing PELBENEX.Web", run.Console);
                Assert.Contains("OCR install dir (from --ocr-dir): " + ocr, box.Log);
                // The failure has to happen before any task is written or any file is copied to
                // Deploy.
                Assert.Empty(Directory.GetFiles(Path.Combine(box.Dir, "Tasks")));
                Assert.False(Directory.Exists(box.Config("Deploy")));
            }
        }
    }
}
