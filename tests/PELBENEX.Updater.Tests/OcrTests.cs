/*
 * Covers update-ocr. It installs a newer OCR package into the OCR folder, records the version in
 * installed-version.txt and mails one result. It does nothing when the published version equals
 * the installed one. The folder comes from --ocr-dir, then from a scheduled task that runs
 * PELBENEX.OCR.exe, then from C:\PELBENEX/OCR on disk. A missing or ambiguous folder fails with
 * exit code 1 and an ERROR mail.
 */
using System.IO;
using Xunit;

namespace PELBENEX.Updater.Tests
{
    [Collection("program")]
    public class OcrTests
    {
        [Fact]
        public void UpdateOcrInstallsANewerPackageOnce()
        {
            using (var box = new Box())
            {
                box.Start();
                box.WebConfig();
                string ocr = Path.GetDirectoryName(box.Write("ocr/PELBENEX.OCR.exe", "old"));
                // Installed 1.2.0 against published 1.3.0 lets the update go ahead. The package
                // also holds tessdata/deu.traineddata, which must be unpacked together with its
                // subfolder.
                box.Write("ocr/installed-version.txt", "1.2.0");
                box.Publish("PELBENEX.OCR", "1.3.0", ("PELBENEX.OCR.exe", "new"), ("tessdata/deu.traineddata", "deu"));

                Assert.Equal(0, box.Run("update-ocr", "--ocr-dir=" + ocr).Code);
                Assert.Equal("new", File.ReadAllText(Path.Combine(ocr, "PELBENEX.OCR.exe")));
                Assert.Equal("deu", File.ReadAllText(Path.Combine(ocr, "tessdata", "deu.traineddata")));
                Assert.Equal("1.3.0", File.ReadAllText(Path.Combine(ocr, "installed-version.txt")));
                // Exactly one mail may be in mail/new after a successful install.
                string mail = Assert.Single(box.Mails());
                Assert.Contains("Subject: PELBENEX.Updater - OK", mail);
                Assert.Contains("OCR update complete: 1.3.0", mail);

                // The exe is changed by hand and the run repeated. If it stays as written, the
                // second run did not reinstall, because the recorded version equals the published
                // one. The mail count also stays at one.
                File.WriteAllText(Path.Combine(ocr, "PELBENEX.OCR.exe"), "patched by hand");
                Assert.Equal(0, box.Run("update-ocr", "--ocr-dir=" + ocr).Code);
                Assert.Contains("OCR already at 1.3.0 (published 1.3.0) - nothing to do.", box.Log);
                Assert.Equal("patched by hand", File.ReadAllText(Path.Combine(ocr, "PELBENEX.OCR.exe")));
                Assert.Single(box.Mails());
            }
        }

        [Fact]
        public void UpdateOcrFindsTheFolderFromTheTaskThenOnDisk()
        {
            using (var box = new Box())
            {
                box.Start();
                box.WebConfig();
                string scheduled = box.Write("Program Files/OCR/PELBENEX.OCR.exe", "old");
                box.Write(@"C:\PELBENEX/OCR/PELBENEX.OCR.exe", "old");
                // A copy also exists at C:\PELBENEX/OCR, but the task points at Program Files/OCR.
                // The task must win, and the copy on disk stays "old".
                box.Write("Tasks/OCR Nightly", Box.OcrTask(scheduled));
                box.Publish("PELBENEX.OCR", "2.0", ("PELBENEX.OCR.exe", "new"));

                Assert.Equal(0, box.Run("update-ocr").Code);
                Assert.Equal("new", File.ReadAllText(scheduled));
                Assert.Contains("OCR install dir (from scheduled task 'OCR Nightly')", box.Log);
                Assert.Equal("old", File.ReadAllText(box.Config("OCR/PELBENEX.OCR.exe")));

                // With the task gone, the run falls back to C:\PELBENEX/OCR, which the log shows
                // with the Windows-style name of that folder in the box.
                File.Delete(Path.Combine(box.Dir, "Tasks", "OCR Nightly"));
                Assert.Equal(0, box.Run("update-ocr").Code);
                Assert.Equal("new", File.ReadAllText(box.Config("OCR/PELBENEX.OCR.exe")));
                Assert.Contains("OCR install dir (found on disk): C:\\PELBENEX/OCR", box.Log);
            }
        }

        [Fact]
        public void UpdateOcrFailsOnAmbiguousOrMissingFolderAndMailsTheLog()
        {
            using (var box = new Box())
            {
                box.Start();
                box.WebConfig();
                box.Publish("PELBENEX.OCR", "2.0", ("PELBENEX.OCR.exe", "new"));

                // A --ocr-dir that does not exist fails outright instead of falling back to a task
                // or to disk.
                var run = box.Run("update-ocr", "--ocr-dir=" + Path.Combine(box.Dir, "nowhere"));
                Assert.Equal(1, run.Code);
                Assert.Contains("--ocr-dir points at a folder that does not exist: " + Path.Combine(box.Dir, "nowhere"), box.Log);

                box.Write("Tasks/OCR A", Box.OcrTask(box.Write("a/PELBENEX.OCR.exe", "old")));
                // Two tasks that run different copies make the folder ambiguous. Neither copy may
                // be updated.
                box.Write("Tasks/OCR B", Box.OcrTask(box.Write("b/PELBENEX.OCR.exe", "old")));
                Assert.Equal(1, box.Run("update-ocr").Code);
                Assert.Contains("More than one scheduled task runs PELBENEX.OCR.exe", box.Log);
                Assert.Equal("old", File.ReadAllText(Path.Combine(box.Dir, "a", "PELBENEX.OCR.exe")));
                // Mails are ordered by write time, so index 1 is this run's mail. Index 0 came
                // from the failed --ocr-dir run, which means both failures mailed.
                string mail = box.Mails()[1];
                Assert.Contains("Subject: PELBENEX.Updater - ERROR", mail);
                Assert.Contains("More than one scheduled task runs PELBENEX.OCR.exe", mail);
            }
        }
    }
}
