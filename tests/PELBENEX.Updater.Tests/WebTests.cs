/*
 * Covers update-web. A run after Prepare is expected to zip the current site into backup_dir, keep
 * three backup zips and write a database backup. It stops the site and pool through appcmd, runs
 * DBUpdater.sql, copies the package without the script, records the new version and starts
 * everything again. The failure test expects a missing WebUpdater.site to stop the run before
 * appcmd is called. It also expects a failing SQL batch to roll back, leave the files and version
 * untouched, restart the site and mail an ERROR.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace PELBENEX.Updater.Tests
{
    [Collection("program")]
    public class WebTests
    {
        /// <summary>
        /// The exact appcmd sequence: stop the site, then the pool, then start the pool, then the
        /// site.
        /// </summary>
        private const string StopStart = "stop site PELBENEX\nstop apppool PelbenexPool\nstart apppool PelbenexPool\nstart site PELBENEX\n";

        /// <summary>
        /// Starts the hosts, builds the IIS sites and writes the web config with the path, pool and
        /// both backup folders plus the caller's keys. It also creates Documents and records 1.0 as
        /// installed. Only dbbackups is created here. WebUpdater.site is left to callers so that
        /// one test can omit it.
        /// </summary>
        private static string Prepare(Box box, params string[] keys)
        {
            box.Start();
            string site = box.Site();
            box.WebConfig(new[] { "WebUpdater.webapp_path=" + site, "WebUpdater.apppool=PelbenexPool",
                                  "WebUpdater.backup_dir=" + Path.Combine(box.Dir, "backups"),
                                  "WebUpdater.db_backup_dir=" + Path.Combine(box.Dir, "dbbackups") }.Concat(keys).ToArray());
            Directory.CreateDirectory(Path.Combine(box.Dir, "dbbackups"));
            box.Sql(Box.DocumentsTable);
            box.Write(@"C:\PELBENEX/PELBENEXWeb.version.txt", "1.0");
            return site;
        }

        [Fact]
        public void UpdateWebBacksUpStopsMigratesCopiesAndStarts()
        {
            using (var box = new Box())
            {
                string site = Prepare(box, "WebUpdater.site=PELBENEX");
                // The three old zips are dated 9, 8 and 7 days back, since i - 10 gives -9, -8 and
                // -7. After the run only 0.2, 0.3 and the new zip may remain, so the oldest, 0.1,
                // is removed.
                for (int i = 1; i <= 3; i++)
                    File.SetLastWriteTimeUtc(box.Write("backups/PELBENEXWeb-0." + i + "-20260101_000000.zip", ""), DateTime.UtcNow.AddDays(i - 10));
                // The script has two batches split by a GO line. Afterwards Documents must have
                // the Tag column and Tags must exist but be empty, and the script must not be
                // copied into the site.
                box.Publish("PELBENEX.WEB", "1.1", ("Login.aspx", "login 1.1"), ("bin/PELBENEX.Web.dll", "dll 1.1"),
                            ("DBUpdater.sql", "ALTER TABLE Documents ADD COLUMN Tag NVARCHAR(50);\nGO\nCREATE TABLE Tags (Name NVARCHAR(50));\n"));

                Assert.Equal(0, box.Run("update-web").Code);
                Assert.Equal("login 1.1", File.ReadAllText(Path.Combine(site, "Login.aspx")));
                Assert.Equal("dll 1.1", File.ReadAllText(Path.Combine(site, "bin", "PELBENEX.Web.dll")));
                Assert.False(File.Exists(Path.Combine(site, "DBUpdater.sql")));
                Assert.Equal("1.1", File.ReadAllText(box.Config("PELBENEXWeb.version.txt")));
                Assert.Equal(StopStart, File.ReadAllText(Path.Combine(box.Dir, "inetsrv", "appcmd.log")));
                Assert.Equal("Tag|0", box.Sql("SELECT name, (SELECT COUNT(*) FROM Tags) FROM pragma_table_info('Documents') WHERE name = 'Tag'"));

                string[] zips = Directory.GetFiles(Path.Combine(box.Dir, "backups")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(3, zips.Length);
                Assert.Equal(new[] { "PELBENEXWeb-0.2-20260101_000000.zip", "PELBENEXWeb-0.3-20260101_000000.zip" }, zips.Take(2));
                // The new zip carries the version installed before the update, 1.0, and holds the
                // old Login.aspx.
                Assert.StartsWith("PELBENEXWeb-1.0-", zips[2]);
                using (var zip = ZipFile.OpenRead(Path.Combine(box.Dir, "backups", zips[2])))
                using (var login = new StreamReader(zip.GetEntry("Login.aspx").Open()))
                    Assert.Equal("login 1.0", login.ReadToEnd());

                string bak = Assert.Single(Directory.GetFiles(Path.Combine(box.Dir, "dbbackups"), "pelbenex-*.bak"));
                // The .bak is opened as a database, and it has no Tag column. This shows it was
                // taken before DBUpdater.sql ran.
                Assert.Equal("0", box.Sql("SELECT COUNT(*) FROM pragma_table_info('Documents') WHERE name = 'Tag'", bak));
                Assert.Contains("Web update complete: 1.1", Assert.Single(box.Mails()));
            }
        }

        [Fact]
        public void UpdateWebFailureRestartsTheSiteAndRecordsNothing()
        {
            using (var box = new Box())
            {
                string site = Prepare(box);
                // The first batch would succeed and the second fails. The rollback must therefore
                // undo the creation of Tags as well.
                box.Publish("PELBENEX.WEB", "1.1", ("Login.aspx", "login 1.1"),
                            ("DBUpdater.sql", "CREATE TABLE Tags (Name NVARCHAR(50));\nGO\nINSERT INTO NoSuchTable VALUES (1);\n"));

                Assert.Equal(1, box.Run("update-web").Code);
                Assert.Contains("Key 'WebUpdater.site' is missing (or still a placeholder)", box.Log);
                // With no appcmd.log, the site was never stopped, because the config check comes
                // first.
                Assert.False(File.Exists(Path.Combine(box.Dir, "inetsrv", "appcmd.log")));

                File.AppendAllText(box.Config("PELBENEXWebConfiguration.data"), "WebUpdater.site=PELBENEX\n");
                Assert.Equal(1, box.Run("update-web").Code);
                // Even when the SQL fails, the full stop and start sequence runs, so the site is
                // running again afterwards.
                Assert.Equal(StopStart, File.ReadAllText(Path.Combine(box.Dir, "inetsrv", "appcmd.log")));
                Assert.Equal("0", box.Sql("SELECT COUNT(*) FROM sqlite_master WHERE name = 'Tags'"));
                Assert.Equal("login 1.0", File.ReadAllText(Path.Combine(site, "Login.aspx")));
                Assert.Equal("1.0", File.ReadAllText(box.Config("PELBENEXWeb.version.txt")));
                string mail = box.Mails().Last();
                Assert.Contains("Subject: PELBENEX.Updater - ERROR", mail);
                Assert.Contains("DBUpdater.sql FAILED - transaction rolled back.", mail);
                Assert.Contains("no such table: NoSuchTable", mail);
            }
        }
    }
}
