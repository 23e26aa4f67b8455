using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace PELBENEX.Updater.Tests
{
    // Every test that starts the program belongs here: the stand-ins listen on fixed ports.
    [CollectionDefinition("program", DisableParallelization = true)]
    public class ProgramCollection { }

    /// <summary>
    /// A fresh folder that plays the Windows machine (../shared/HOST.md): the built PELBENEX.Updater.exe
    /// runs under mono with this folder as working directory, and stubs/start lays out and starts the
    /// stand-in hosts in it, as the README tells a user.
    /// </summary>
    public sealed class Box : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries to the folder that holds PELBENEX.Updater.slnx.
        /// </summary>
        public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
        public static readonly string Exe = Path.Combine(Repo, "src", "PELBENEX.Updater", "bin", "Debug", "net48", "PELBENEX.Updater.exe");

        public const string ConnectionString = "Data Source=127.0.0.1,14330;Initial Catalog=pelbenex;User ID=sa;Password=pw";
        public static readonly string[] MailKeys = { "EmailIP=127.0.0.1", "EmailPort=2525", "EmailSSL=false",
            "EmailFrom=updater@mail.example", "EmailFromName=PELBENEX Updater", "EmailPassword=pw" };
        public const string DocumentsTable = "CREATE TABLE Documents (Id INT PRIMARY KEY, CreatedBy INT, Filename NVARCHAR(260), UserFilename NVARCHAR(260), IsPrivate BIT);";

        /// <summary>
        /// Each Box gets its own temp folder, so tests share no files; only ports are shared.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("box").FullName;
        private bool _started;

        /// <summary>
        /// On mono this makes one folder literally named "C:\PELBENEX" inside the box, standing in
        /// for the Windows config folder.
        /// </summary>
        public Box() { Directory.CreateDirectory(Path.Combine(Dir, @"C:\PELBENEX")); }

        public string Config(string name) { return Path.Combine(Dir, @"C:\PELBENEX", name); }
        public string Log { get { return File.ReadAllText(Config("PELBENEX.Updater.log")); } }

        public void Start()
        {
            // Set before starting, so Dispose still runs stubs/stop when start fails halfway and
            // the assert throws.
            _started = true;
            var run = Exec(Path.Combine(Repo, "stubs", "start"), Dir);
            Assert.True(run.Code == 0, run.Console);
        }

        /// <summary>Runs the program with stdin not a terminal; returns its exit code and console.</summary>
        public (int Code, string Console) Run(params string[] args)
        {
            return Exec("mono", new[] { Exe }.Concat(args).ToArray());
        }

        /// <summary>Runs SQL on the catalog BOX/sql/pelbenex.db with sqlite3, as the box owner would.</summary>
        public string Sql(string sql, string catalog = "sql/pelbenex.db")
        {
            // Runs with the box as working directory, so the catalog path is relative to the box.
            var run = Exec("sqlite3", catalog, sql);
            Assert.Equal(0, run.Code);
            return run.Console.Trim();
        }

        public string Write(string relative, string text)
        {
            string path = Path.Combine(Dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The box owner's config: the stand-in hosts on 127.0.0.1, plus the given key=value lines.</summary>
        public void WebConfig(params string[] lines)
        {
            Write(@"C:\PELBENEX/PELBENEXWebConfiguration.data", string.Join("\n", new[] { "pelbenexCS=" + ConnectionString }.Concat(MailKeys).Concat(lines)) + "\n");
        }

        /// <summary>Puts a package of the given files (relative path, text) on the update host as version.</summary>
        public void Publish(string product, string version, params (string Path, string Text)[] files)
        {
            string package = product + "-" + version + ".zip";
            using (var zip = ZipFile.Open(Path.Combine(Dir, "www", product, package), ZipArchiveMode.Create))
                foreach (var f in files)
                    using (var w = new StreamWriter(zip.CreateEntry(f.Path).Open())) w.Write(f.Text);
            // The "package" field must equal the zip name written above.
            Write("www/" + product + "/version.json", "{\"version\":\"" + version + "\",\"package\":\"" + package + "\"}");
        }

        /// <summary>IIS with a PELBENEX.Web site (1.0) and one other site; returns the PELBENEX.Web folder.</summary>
        public string Site()
        {
            string site = Path.Combine(Dir, "sites", "pelbenex"), other = Path.Combine(Dir, "sites", "default");
            Write("sites/pelbenex/bin/PELBENEX.Web.dll", "dll 1.0");
            Write("sites/pelbenex/Login.aspx", "login 1.0");
            Write("sites/default/Login.aspx", "other");
            // One line per site: name/|folder|app pool.
            Write("inetsrv/sites", "Default Web Site/|" + other + "|DefaultAppPool\nPELBENEX/|" + site + "|PelbenexPool\n");
            return site;
        }

        public static string OcrTask(string exe)
        {
            return "<?xml version=\"1.0\"?>\n<Task><Actions><Exec><Command>\"" + exe + "\"</Command></Exec></Actions></Task>\n";
        }

        public string[] Mails()
        {
            // Oldest first, so index 1 is the second mail sent.
            return Directory.GetFiles(Path.Combine(Dir, "mail", "new")).OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText).ToArray();
        }

        public void Dispose()
        {
            if (_started) Exec(Path.Combine(Repo, "stubs", "stop"), Dir);
            Directory.Delete(Dir, true);
        }

        private (int Code, string Console) Exec(string file, params string[] args)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = Dir, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Keeps per-user config lookups inside the box.
            psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(Dir, ".config");
            // Stubs come first on PATH, so they shadow real commands of the same name.
            psi.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var p = Process.Start(psi))
            {
                // Closing stdin gives the program end of input at once instead of a prompt waiting
                // forever.
                p.StandardInput.Close();
                // stderr is drained in parallel with stdout; reading them one after another could
                // deadlock once the other pipe's buffer fills. Output is stdout followed by
                // stderr, not interleaved.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        private static string FindRepo(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "PELBENEX.Updater.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
