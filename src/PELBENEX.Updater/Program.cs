/*
 * Runs as a command-line updater whose Main picks one routine from its first argument. The
 * routines are bootstrap, web update, OCR update, upload cleanup and config conversion. Every step
 * reports through Say, which only buffers timestamped lines in the shared Log list. Main's exit
 * paths write that buffer with Flush, and TrySendEmail mails the same buffer, so a message reaches
 * disk or mail only once Main reaches one of its two exit branches. The web and OCR updates follow
 * one pattern: compare a published version.json against a local version marker, download the
 * package into a unique temp folder, copy it over the live folder, and write the marker only after
 * the copy succeeded. IIS work goes through appcmd.exe and scheduling through schtasks.exe, both
 * launched by Run.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace PELBENEX.Updater
{
    // PELBENEX.Updater.exe   (no argument = bootstrap)
    // PELBENEX.Updater.exe update-ocr
    // PELBENEX.Updater.exe update-web
    // PELBENEX.Updater.exe fix-uploads [--apply]
    // PELBENEX.Updater.exe convert-config
    // Option: --ocr-dir=<folder>
    //
    // One-time installer, run it elevated on the MOVI(s):
    //     PELBENEX.Updater.exe
    // It reads the two deployed configurations, discovers everything it needs (the OCR install
    // folder from the scheduled task that runs PELBENEX.OCR.exe, the IIS site hosting PELBENEX.Web),
    //   - writes the WebUpdater.* keys into PELBENEXWebConfiguration.data if they are missing,
    //   - copies itself to C:\PELBENEX\Deploy,
    //   - wires both update tasks:
    //       "PELBENEX OCR Update"  PELBENEX.Updater.exe update-ocr   02:00
    //       "PELBENEX Web Update"  PELBENEX.Updater.exe update-web   02:30
    // OCR goes first and web 30 minutes later. Afterwards it runs both updaters once and then
    // fix-uploads --apply.
    //
    // update-ocr   if PELBENEX.OCR/version.json is newer than the installed-version.txt of the folder
    //              that holds the deployed PELBENEX.OCR.exe:
    //                wait (up to 10 minutes) for PELBENEX.OCR.exe to exit -> extract the package over
    //                the folder -> record version
    //
    // update-web   the site's own guts:
    //                read version.json -> newer than C:\PELBENEX\PELBENEXWeb.version.txt ?
    //                -> download -> back up the existing site files (zip) -> back up the DB (.bak on the
    //                   SQL server) -> stop the IIS site + app pool -> run DBUpdater.sql inside a
    //                   transaction -> copy over the site folder -> start the site again
    //                If the schema change or the file copy fails, the site is started again and the
    //                version file is not written, so the next run retries; a failed schema change is
    //                rolled back.
    //
    // fix-uploads  one-shot cleanup for private documents whose file still sits under
    //              UserFilesBasePath\<CreatedBy>: the file is moved into the same subfolder under
    //              DocumentBasePath (never overwrites) and the row gets IsPrivate = 0.
    //              Without --apply it only reports.
    //
    // convert-config  writes PELBENEXWebConfiguration.data / PDIOCRConfiguration.data / PELBENEXWinConfiguration.data
    //                 (flat key=value, one line per setting) next to a PELBENEX*Configuration.json that has
    //                 no .data yet. The .json originals are kept.
    //                 bootstrap also runs it, BEFORE reading the configuration.
    //                 Idempotent: once the .data exists, nothing happens.
    internal static class Program
    {
        // ---------------------------------------------------------------- constants
        private const string OcrBaseUrl    = "https://updates.example/PELBENEX.OCR";
        /// <summary>
        /// GetManifest appends "/version.json" to each base URL, and the updaters append "/" plus
        /// the manifest's package name to download the zip.
        /// </summary>
        private const string WebBaseUrl    = "https://updates.example/PELBENEX.WEB";
        /// <summary>
        /// Holds the .data and .json configurations, the log, the web version marker, the Backups
        /// folder and the Deploy folder that the scheduled tasks run from.
        /// </summary>
        private const string ConfigDir     = @"C:\PELBENEX";
        private static readonly string WebConfigPath = Path.Combine(ConfigDir, "PELBENEXWebConfiguration.data");
        private static readonly string OcrConfigPath = Path.Combine(ConfigDir, "PDIOCRConfiguration.data");
        private static readonly string InstallDir    = Path.Combine(ConfigDir, "Deploy");
        private static readonly string LogFile       = Path.Combine(ConfigDir, "PELBENEX.Updater.log");
        private static readonly string WebVersionFile= Path.Combine(ConfigDir, "PELBENEXWeb.version.txt");
        private static readonly string DefaultBackupDir = Path.Combine(ConfigDir, "Backups");
        /// <summary>
        /// The one recipient for both the OK and the ERROR mails sent by TrySendEmail.
        /// </summary>
        private const string NotifyEmail   = "ops@mail.example";

        /// <summary>
        /// Used as the /TN value for schtasks; because CreateTask passes /F, re-running bootstrap
        /// replaces tasks of the same name instead of failing.
        /// </summary>
        private const string OcrTaskName   = "PELBENEX OCR Update";
        private const string WebTaskName   = "PELBENEX Web Update";

        /// <summary>
        /// Same folder as ConfigDir, so the on-disk scan also walks Deploy and Backups; it only
        /// matches a file literally named PELBENEX.OCR.exe, so zipped backups never count.
        /// </summary>
        private const string OcrSearchRoot = @"C:\PELBENEX";
        /// <summary>
        /// PruneBackups keeps this many newest site zips; with five PELBENEXWeb-*.zip files
        /// present, the two with the oldest last-write time are deleted.
        /// </summary>
        private const int    KeepWebBackups = 3;

        // Optional --ocr-dir=<folder> override, for when the task is named unexpectedly or OCR is run
        // some other way. Empty = auto-discover.
        private static string _ocrDirOverride;

        /// <summary>
        /// In-memory log buffer shared by Say, Flush and TrySendEmail. Flush empties it after
        /// writing, so a line is appended to the log file once.
        /// </summary>
        private static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Parsed holds the Version built from Version by GetManifest; the updaters compare Parsed
        /// against the installed marker, and Package names the zip under the base URL.
        /// </summary>
        private sealed class Manifest
        {
            public string Version;
            public string Package;
            public Version Parsed;
        }

        /// <summary>
        /// Result of DiscoverPelbenexSite; PhysicalPath has its trailing backslash removed, and
        /// SiteName is the first segment of the virtual-directory name.
        /// </summary>
        private sealed class SiteInfo
        {
            public string SiteName;
            public string AppPool;
            public string PhysicalPath;
        }

        // ============================================================== entry point
        private static int Main(string[] args)
        {
            // Process-wide setting, made before any WebClient request, so the manifest and package
            // downloads can negotiate TLS 1.0, 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                 | SecurityProtocolType.Tls11
                                                 | SecurityProtocolType.Tls12;

            // The command is the first argument unless it starts with "--", trimmed and
            // lower-cased, so "Update-Web" becomes "update-web"; no arguments, or only options
            // such as --ocr-dir, select bootstrap.
            string command = args.Length > 0 && !args[0].StartsWith("--") ? args[0].Trim().ToLowerInvariant() : "bootstrap";
            // The --apply flag is found anywhere in the argument list, case-insensitively, and
            // only fix-uploads reads it.
            bool   apply   = args.Any(a => a.Equals("--apply", StringComparison.OrdinalIgnoreCase));

            // Strips surrounding quotes and a trailing backslash from the --ocr-dir value, so
            // --ocr-dir=D:\OCR\ yields D:\OCR; the result is checked for existence later in
            // ResolveOcrInstallDir.
            string ocrDirArg = args.FirstOrDefault(a => a.StartsWith("--ocr-dir=", StringComparison.OrdinalIgnoreCase));
            if (ocrDirArg != null)
                _ocrDirOverride = ocrDirArg.Substring("--ocr-dir=".Length).Trim().Trim('"').TrimEnd('\\');

            try
            {
                // The banner goes into the buffer like every other line, so the log file and the
                // mail both start with the command name and start time.
                Say("=== PELBENEX.Updater '" + command + "' started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
                switch (command)
                {
                    case "bootstrap":      Bootstrap();            break;
                    case "update-web":     UpdateWeb();            break;
                    case "update-ocr":     UpdateOcr();            break;
                    case "fix-uploads":    FixPrivateUploads(apply); break;
                    case "convert-config": MigrateJsonConfigs();   break;
                    default:
                        // Only reachable with a non-empty args, because an empty list selects
                        // bootstrap, so args[0] is always present here.
                        throw new Exception("Unknown argument '" + args[0] + "'. Valid: (none) | update-web | update-ocr | fix-uploads [--apply] | convert-config. Options: --ocr-dir=<path>");
                }
                Say("=== finished OK ===");
                Flush();
                return 0;
            }
            catch (Exception ex)
            {
                // Logged before mailing, so the failure text with its inner exceptions and stack
                // trace is part of the mail body.
                Say("FAILED: " + Describe(ex));
                // The two update commands run from the scheduled tasks with no operator watching,
                // so they report by mail; the interactive commands print to the console instead.
                if (command == "update-web" || command == "update-ocr")
                    TrySendEmail(failed: true);
                else
                {
                    Console.WriteLine();
                    Console.WriteLine("FAILED");
                    Console.WriteLine(Describe(ex));
                    Console.WriteLine("Log: " + LogFile);
                }
                // Flushed after the mail attempt, so an "EMAIL FAILED" line added by TrySendEmail
                // also lands in the log file.
                Flush();
                return 1;
            }
        }

        // ============================================================== bootstrap
        private static void Bootstrap()
        {
            // Checked first because the later steps write under C:\PELBENEX, register tasks with
            // /RL HIGHEST and stop and start IIS.
            RequireAdministrator();

            // FIRST thing, before anything reads configuration: switch the text configs over.
            MigrateJsonConfigs();

            // Loaded only after MigrateJsonConfigs, so a host that still has only .json
            // configurations gets its .data files before they are read here.
            FlatConfig cfg     = FlatConfig.Load(WebConfigPath);
            FlatConfig ocrCfg  = FlatConfig.Load(OcrConfigPath);
            Say("Config found: " + WebConfigPath + " + " + OcrConfigPath);

            // Both manifests are fetched before anything is changed, so an unreachable download
            // host fails bootstrap with the box untouched.
            Manifest web = GetManifest(WebBaseUrl);
            Manifest ocr = GetManifest(OcrBaseUrl);
            Say("Host reachable. Web " + web.Version + ", OCR " + ocr.Version);

            // discover everything BEFORE installing/scheduling anything, so a failed discovery
            // leaves the box untouched
            string ocrDir = ResolveOcrInstallDir();
            // May append WebUpdater keys to the web configuration file; UpdateWeb later loads the
            // file from disk again, so it sees those keys.
            EnsureWebUpdaterKeys(cfg);

            // The self-copy precedes task creation because both tasks point at
            // PELBENEX.Updater.exe inside the Deploy folder.
            InstallSelf();
            CreateTask(OcrTaskName, "update-ocr", "02:00");
            CreateTask(WebTaskName, "update-web", "02:30");

            // Asks the operator to change the account each task runs as; WaitForKey then blocks
            // until a key is pressed, or continues at once when stdin is redirected.
            Console.WriteLine("SET ADMIN USER TO " + OcrTaskName);
            Console.WriteLine("SET ADMIN USER TO " + WebTaskName);
            WaitForKey();

            // Same order as the schedule: OCR, then web, then the upload cleanup with apply on. An
            // exception from any step goes to Main, and the remaining steps are skipped.
            UpdateOcr();
            UpdateWeb();
            FixPrivateUploads(apply: true);

            Console.WriteLine("SUCCESS.");
        }

        /// <summary>
        /// Converts any PELBENEX*Configuration.json into a flat .data once, unless the .data already exists.
        /// </summary>
        private static void MigrateJsonConfigs()
        {
            // Each of the three configurations is handled on its own; an existing .data is never
            // touched, and a name with no .json is skipped.
            foreach (string name in new[] { "PELBENEXWebConfiguration", "PDIOCRConfiguration", "PELBENEXWinConfiguration" })
            {
                string dataPath = Path.Combine(ConfigDir, name + ".data");
                string jsonPath = Path.Combine(ConfigDir, name + ".json");
                if (!File.Exists(dataPath) && File.Exists(jsonPath))
                    ConvertJsonConfig(jsonPath, dataPath);
            }
        }

        /// <summary>
        /// Reads the JSON one trimmed line at a time: a line must start with a quoted key followed
        /// by a colon, and a value that opens "{" makes that key the current section. Only string
        /// values are kept. Example: inside the AppSettings section, the line "DocumentBasePath":
        /// "D:\\Docs", gives the value between the first and last quote, D:\\Docs, which
        /// NormalizeSeparators turns into D:\Docs, stored as DocumentBasePath=D:\Docs.
        /// </summary>
        private static void ConvertJsonConfig(string jsonPath, string dataPath)
        {
            // Line-based reader: a key whose value opens '{' starts a section, only string values
            // are taken. No JSON serializer is involved.
            string section = null, dbConn = null;
            List<string> appSettings = new List<string>(), webUpdater = new List<string>();

            foreach (string raw in File.ReadAllLines(jsonPath))
            {
                string line = raw.Trim();
                // Skips braces, blank lines and anything too short to hold a quoted key.
                if (line.Length < 3 || line[0] != '"') continue;
                int keyEnd = line.IndexOf('"', 1);
                if (keyEnd < 0) continue;
                string key  = line.Substring(1, keyEnd - 1);
                // The colon is searched only after the key's closing quote, so colons inside the
                // value, such as a drive letter, do not move the split.
                int    sep  = line.IndexOf(':', keyEnd);
                if (sep < 0) continue;
                string tail = line.Substring(sep + 1).Trim();
                if (tail.Length == 0) continue;

                if (tail[0] == '{') { section = key; continue; }
                if (key.StartsWith("_")) continue;                 // a _ key is a doc comment
                if (tail[0] != '"')  continue;                      // number / bool / null
                // The last quote on the line closes the value, so a trailing comma after it is
                // dropped; valEnd of 0 means the only quote is the opening one, and the line is
                // skipped.
                int valEnd = tail.LastIndexOf('"');
                if (valEnd <= 0)     continue;
                string value = NormalizeSeparators(tail.Substring(1, valEnd - 1));

                // The connection string is taken only from the connectionString key while the
                // current section is pelbenexCS; keys in any other section are ignored.
                if      (section == "pelbenexCS"      && key == "connectionString") dbConn = value;
                else if (section == "AppSettings")  appSettings.Add(key + "=" + value);
                else if (section == "WebUpdater")   webUpdater.Add("WebUpdater." + key + "=" + value);
            }

            // Throws before anything is written, so no .data file exists afterwards and the next
            // run tries the conversion again.
            if (string.IsNullOrWhiteSpace(dbConn))
                throw new Exception("Cannot convert " + jsonPath + ": no ConnectionStrings.pelbenexCS.connectionString found. " +
                    "Write " + dataPath + " by hand (one key=value per line, starting with pelbenexCS=...).");

            List<string> lines = new List<string>();
            lines.Add("# Converted from " + Path.GetFileName(jsonPath) + " by PELBENEX.Updater on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ".");
            lines.Add("# Flat key=value, value taken verbatim: no JSON, no quotes, no backslash escaping.");
            lines.Add("# The .json is kept beside this file as a backup and is no longer read by anything.");
            lines.Add("");
            lines.Add("pelbenexCS=" + dbConn);
            if (appSettings.Count > 0) { lines.Add(""); lines.Add("# AppSettings"); lines.AddRange(appSettings); }
            if (webUpdater .Count > 0) { lines.Add(""); lines.Add("# WebUpdater");  lines.AddRange(webUpdater ); }

            // Written as UTF-8 without a byte order mark and ends with a newline, so the first
            // line begins with the "#" comment character and not with a BOM.
            File.WriteAllText(dataPath, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            // round-trip through the shipped parser so a bad conversion fails here, not in the app
            new SqlConnectionStringBuilder(FlatConfig.Load(dataPath).ConnectionString);
            // The key count adds one for the pelbenexCS line to the AppSettings and WebUpdater
            // entries.
            Say("Config migrated: " + Path.GetFileName(jsonPath) + " -> " + Path.GetFileName(dataPath) +
                " (" + (appSettings.Count + webUpdater.Count + 1) + " keys; the .json is kept as backup).");
        }

        /// <summary>
        /// Collapses every run of backslashes inside a value to a single one, keeping a leading
        /// UNC "\\". Idempotent - a single-backslash path is left untouched.
        /// </summary>
        private static string NormalizeSeparators(string value)
        {
            // A null, empty or backslash-free value is returned unchanged.
            if (string.IsNullOrEmpty(value) || value.IndexOf('\\') < 0) return value;
            // Counts leading backslashes: two or more become the UNC prefix, and one stays one.
            // Example: \\\\srv\\share has four leading backslashes and becomes \\srv\share.
            int lead = 0;
            while (lead < value.Length && value[lead] == '\\') lead++;   // UNC "\\srv\share"
            StringBuilder sb = new StringBuilder();
            if (lead >= 2) sb.Append(@"\\"); else if (lead == 1) sb.Append('\\');

            // After each backslash that is copied, any backslashes directly following it are
            // skipped; C:\\\\Temp becomes C:\Temp.
            for (int i = lead; i < value.Length; i++)
            {
                sb.Append(value[i]);
                if (value[i] == '\\')
                    while (i + 1 < value.Length && value[i + 1] == '\\') i++;
            }
            return sb.ToString();
        }

        private static void RequireAdministrator()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                // Under UAC an administrator's unelevated token is not in the Administrators role,
                // so a non-elevated prompt fails this check too.
                if (!new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new Exception("This must run from an elevated command prompt (Run as administrator).");
            }
        }

        /// <summary>
        /// Pause so the banner above is readable when the operator runs "PELBENEX.Updater.exe" by hand.
        /// </summary>
        private static void WaitForKey()
        {
            // Passes intercept true, so the pressed key is not echoed; with redirected input
            // ReadKey throws InvalidOperationException, and the catch lets an unattended run carry
            // on.
            try { Console.ReadKey(true); }
            catch (InvalidOperationException) { /* no console (redirected stdin) */ }
        }

        private static void InstallSelf()
        {
            // Assembly.Location is the path of the running executable, so its folder is the source
            // of the copy.
            string me  = typeof(Program).Assembly.Location;
            string dir = Path.GetDirectoryName(Path.GetFullPath(me));
            // Compared case-insensitively and without trailing backslashes; running from Deploy
            // itself would otherwise copy each file onto itself.
            if (string.Equals(dir.TrimEnd('\\'), InstallDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Say("Already running from " + InstallDir + " - no self-copy needed.");
                return;
            }
            Directory.CreateDirectory(InstallDir);
            // Copies only the files at the top level of the executable's folder, not its
            // subfolders, overwriting older copies in Deploy.
            foreach (string f in Directory.GetFiles(dir))
                File.Copy(f, Path.Combine(InstallDir, Path.GetFileName(f)), overwrite: true);
            Say("Installed to " + InstallDir + " (from " + dir + ").");
        }

        private static void CreateTask(string taskName, string verb, string time)
        {
            string exe = Path.Combine(InstallDir, "PELBENEX.Updater.exe");
            // The /TR value wraps the exe path in escaped quotes so a path with spaces survives;
            // for the OCR task it reads "C:\PELBENEX\Deploy\PELBENEX.Updater.exe" update-ocr, run
            // daily at the given HH:mm with highest privileges.
            string args = string.Format("/Create /F /TN \"{0}\" /TR \"\\\"{1}\\\" {2}\" /SC DAILY /ST {3} /RL HIGHEST",
                                         taskName, exe, verb, time);
            string output;
            // A non-zero schtasks exit stops bootstrap, and the captured stdout and stderr go into
            // the exception message.
            int rc = Run("schtasks.exe", args, out output);
            if (rc != 0)
                throw new Exception("Could not create the scheduled task '" + taskName + "' (schtasks exit " + rc + "): " + output);
            Say("Scheduled task created: '" + taskName + "' daily " + time + " -> " + exe + " " + verb);
        }

        // Override first, then the scheduled tasks, then any PELBENEX.OCR.exe under C:\PELBENEX on disk;
        // each source must give exactly one folder.
        private static string ResolveOcrInstallDir()
        {
            // 1. explicit override always wins
            if (!string.IsNullOrEmpty(_ocrDirOverride))
            {
                // Only the folder's existence is checked; whether PELBENEX.OCR.exe is inside is
                // not.
                if (!Directory.Exists(_ocrDirOverride))
                    throw new Exception("--ocr-dir points at a folder that does not exist: " + _ocrDirOverride);
                Say("OCR install dir (from --ocr-dir): " + _ocrDirOverride);
                return _ocrDirOverride;
            }

            // 2. a scheduled task that actually runs PELBENEX.OCR.exe - the ground truth for where it lives
            Dictionary<string, string> taskDirs = FindOcrDirsInScheduledTasks();
            // Keys are task paths relative to the Tasks folder, so two tasks running the same exe
            // still count as two and lead to the ambiguity error below.
            if (taskDirs.Count == 1)
            {
                Say("OCR install dir (from scheduled task '" + taskDirs.Keys.First() + "'): " + taskDirs.Values.First());
                return taskDirs.Values.First();
            }
            // With several candidates, the code stops instead of guessing, and the message lists
            // every task with its folder.
            if (taskDirs.Count > 1)
                throw new Exception("More than one scheduled task runs PELBENEX.OCR.exe (" +
                                     string.Join(" | ", taskDirs.Select(kv => kv.Key + " -> " + kv.Value)) +
                                     "). Re-run with --ocr-dir=\"<the right folder>\".");

            // 3. nothing scheduled - look for it on disk
            Say("WARNING: no scheduled task runs PELBENEX.OCR.exe. OCR processing may not be scheduled on this server at all - check Task Scheduler after the deploy.");

            // The disk scan runs only when no scheduled task names the exe, after a warning is
            // logged.
            List<string> found = FindOcrDirsOnDisk();
            if (found.Count == 1)
            {
                Say("OCR install dir (found on disk): " + found[0]);
                return found[0];
            }
            if (found.Count > 1)
                throw new Exception("PELBENEX.OCR.exe exists in more than one folder (" + string.Join(" | ", found) + "). Re-run with --ocr-dir=\"<the right folder>\".");

            throw new Exception("Could not find PELBENEX.OCR.exe: no scheduled task runs it and it is not under " + OcrSearchRoot + ". Re-run with --ocr-dir=\"<folder where PELBENEX.OCR.exe should live>\".");
        }

        /// <summary>
        /// Scheduled task definitions live as XML under %WINDIR%\System32\Tasks. A task "runs
        /// PELBENEX.OCR.exe" when one of its Exec Commands is the exe itself.
        /// Returns task-name -> parent folder of the exe.
        /// </summary>
        private static Dictionary<string, string> FindOcrDirsInScheduledTasks()
        {
            // Task names are compared case-insensitively, so one task file is recorded once
            // however its path is cased.
            Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The System special folder is System32, so this is the scheduler's XML store under
            // %WINDIR%\System32\Tasks, including its subfolders through SafeFiles.
            string tasksDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");
            if (!Directory.Exists(tasksDir)) return found;

            foreach (string file in SafeFiles(tasksDir))
            {
                string xml;
                try { xml = File.ReadAllText(file); }
                catch { continue; }            // protected / access-denied task definitions

                // cheap pre-filter before the regex
                if (xml.IndexOf("PELBENEX.OCR.exe", StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Each Command element is one Exec action, so a task with several actions is
                // checked action by action.
                foreach (Match m in Regex.Matches(xml, @"<Command>(?<c>[^<]+)</Command>", RegexOptions.IgnoreCase))
                {
                    // Surrounding quotes are removed and %VARIABLES% are expanded before the
                    // file-name test; arguments live in a separate element and are not part of
                    // Command.
                    string cmd = Environment.ExpandEnvironmentVariables(m.Groups["c"].Value.Trim().Trim('"'));
                    if (!cmd.EndsWith("PELBENEX.OCR.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    string dir = Path.GetDirectoryName(cmd);
                    // A bare "PELBENEX.OCR.exe" with no folder gives an empty directory and is
                    // ignored.
                    if (string.IsNullOrEmpty(dir)) continue;
                    // The task name is the file path below the Tasks folder, so a task stored in
                    // Tasks\Ops\Ocr is reported as Ops\Ocr.
                    string taskName = file.Substring(tasksDir.Length).TrimStart(Path.DirectorySeparatorChar);
                    // Only the first matching action of a task is recorded.
                    if (!found.ContainsKey(taskName)) found[taskName] = dir;
                }
            }
            return found;
        }

        private static List<string> FindOcrDirsOnDisk()
        {
            List<string> dirs = new List<string>();
            // A missing root yields an empty list, which makes ResolveOcrInstallDir throw its
            // not-found error.
            if (!Directory.Exists(OcrSearchRoot)) return dirs;
            foreach (string f in SafeFiles(OcrSearchRoot))
            {
                if (!Path.GetFileName(f).Equals("PELBENEX.OCR.exe", StringComparison.OrdinalIgnoreCase)) continue;
                string dir = Path.GetDirectoryName(f);
                // Folders are deduplicated case-insensitively.
                if (!dirs.Contains(dir, StringComparer.OrdinalIgnoreCase)) dirs.Add(dir);
            }
            return dirs;
        }

        // Walks dir by dir, skipping any folder we cannot read.
        private static IEnumerable<string> SafeFiles(string root)
        {
            // Explicit stack instead of recursion, yielded lazily. A folder whose file or
            // subfolder listing throws is skipped together with everything beneath it, and
            // enumeration continues with the remaining folders.
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                string[] files = null, sub = null;
                try { files = Directory.GetFiles(dir); sub = Directory.GetDirectories(dir); }
                catch { continue; }
                foreach (string f in files) yield return f;
                foreach (string d in sub)   pending.Push(d);
            }
        }

        private static string AppCmd
        {
            // appcmd.exe is looked up in inetsrv under System32; DiscoverPelbenexSite checks that
            // it exists before listing anything.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\appcmd.exe"); }
        }

        /// <summary>
        /// Existing keys are kept only when all three are real values and the path passes the
        /// content check. Otherwise the site is discovered from IIS and a new block is appended to
        /// the file, leaving earlier lines in place.
        /// </summary>
        private static void EnsureWebUpdaterKeys(FlatConfig cfg)
        {
            // Keys already present AND pointing at a PELBENEX.Web we can act on: prefer them.
            if (HasRealValue(cfg, "WebUpdater.webapp_path") &&
                HasRealValue(cfg, "WebUpdater.site") &&
                HasRealValue(cfg, "WebUpdater.apppool") &&
                LooksLikePelbenexWeb(cfg["WebUpdater.webapp_path"]))
            {
                Say("WebUpdater keys already set: site='" + cfg["WebUpdater.site"] +
                    "', pool='" + cfg["WebUpdater.apppool"] + "', path='" + cfg["WebUpdater.webapp_path"] + "'.");
                return;
            }

            // A path that is set but fails the content check is logged before discovery runs.
            if (HasRealValue(cfg, "WebUpdater.webapp_path"))
                Say("WebUpdater.webapp_path was set to '" + cfg["WebUpdater.webapp_path"] +
                    "' but PELBENEX.Web is not there - re-discovering from IIS.");

            SiteInfo site = DiscoverPelbenexSite();

            List<string> add = new List<string>();
            add.Add("");
            add.Add("# --- Added by PELBENEX.Updater on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " (discovered from IIS).");
            add.Add("#     Read by PELBENEX.Updater update-web; the site itself ignores these keys.");
            add.Add("WebUpdater.webapp_path=" + site.PhysicalPath);
            add.Add("WebUpdater.site="        + site.SiteName);
            add.Add("WebUpdater.apppool="     + site.AppPool);
            add.Add("WebUpdater.backup_dir="  + DefaultBackupDir);
            add.Add("# Folder ON THE SQL HOST for the pre-migration backup. Empty = no DB backup.");
            // Left empty, so UpdateWeb skips the database backup until this key is filled in.
            add.Add("WebUpdater.db_backup_dir=");

            // Appended instead of rewritten, so existing settings and comments in the file are
            // preserved.
            File.AppendAllText(WebConfigPath, string.Join(Environment.NewLine, add) + Environment.NewLine, new UTF8Encoding(false));
            cfg.Reload();
            Say("WebUpdater keys discovered and appended to " + WebConfigPath +
                ": site='" + site.SiteName + "', pool='" + site.AppPool + "', path='" + site.PhysicalPath + "'.");
        }

        /// <summary>
        /// Treats blank values and values starting with "&lt;", such as a placeholder like
        /// &lt;path&gt;, as unset; Require uses the same rule.
        /// </summary>
        private static bool HasRealValue(FlatConfig cfg, string key)
        {
            string v = cfg[key];
            return !string.IsNullOrWhiteSpace(v) && !v.StartsWith("<");
        }

        /// <summary>
        /// Walks the IIS virtual directories and returns the one that IS PELBENEX.Web - identified by its
        /// content (bin\PELBENEX.Web.dll and Login.aspx), not by what it happens to be called on this
        /// particular server. Returns the site name, its application-pool name and its disk folder.
        /// </summary>
        private static SiteInfo DiscoverPelbenexSite()
        {
            if (!File.Exists(AppCmd))
                throw new Exception("appcmd.exe not found at " + AppCmd + " - is the IIS management console installed?");

            string dirs;
            // appcmd prints one virtual-directory name per line, such as "Default Web
            // Site/PELBENEX/", which the loop below splits on CR and LF.
            int rc = Run(AppCmd, "list vdir /text:vdir.name", out dirs);
            if (rc != 0)
                throw new Exception("appcmd could not list the IIS virtual directories: " + dirs);

            List<SiteInfo> matches = new List<SiteInfo>();
            List<string>   seen    = new List<string>();
            foreach (string vdir in dirs.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                string physical; 
                // One appcmd call per virtual directory; a directory whose physical path cannot be
                // queried is skipped.
                if (Run(AppCmd, "list vdir \"" + vdir + "\" /text:physicalPath", out physical) != 0) continue;
                physical = Environment.ExpandEnvironmentVariables(physical.Trim());
                if (string.IsNullOrEmpty(physical)) continue;
                // Every inspected directory and its path is kept so both error messages can show
                // what was looked at.
                seen.Add(vdir + " -> " + physical);
                if (!LooksLikePelbenexWeb(physical)) continue;

                string pool;
                // The exit code of this call is ignored; an empty pool name drops the candidate
                // instead.
                Run(AppCmd, "list app \"" + vdir + "\" /text:APPPOOL.NAME", out pool);
                pool = pool.Trim();
                if (string.IsNullOrEmpty(pool)) continue;

                // Site name = first path segment of the virtual-directory name.
                matches.Add(new SiteInfo { SiteName = vdir.Split('/')[0], AppPool = pool, PhysicalPath = physical.TrimEnd('\\') });
            }

            // Exactly one match is required; zero or several throw with the inspected list
            // appended.
            if (matches.Count == 1) return matches[0];

            string inspected = " Inspected: " + string.Join(" | ", seen);
            if (matches.Count == 0)
                throw new Exception("No IIS application containing PELBENEX.Web (bin\\PELBENEX.Web.dll + Login.aspx) was found. " +
                                     "Set WebUpdater.webapp_path / .site / .apppool by hand in " + WebConfigPath + " and run again." + inspected);
            throw new Exception("More than one IIS application looks like PELBENEX.Web (" +
                                 string.Join(" | ", matches.Select(m => m.SiteName + " @ " + m.PhysicalPath)) +
                                 "). Set WebUpdater.webapp_path / .site / .apppool by hand in " + WebConfigPath + " and run again." + inspected);
        }

        /// <summary>
        /// Identifies the application by its content: bin\PELBENEX.Web.dll and Login.aspx must both
        /// exist; a path that makes the file APIs throw counts as no match.
        /// </summary>
        private static bool LooksLikePelbenexWeb(string dir)
        {
            try
            {
                return Directory.Exists(dir) &&
                       File.Exists(Path.Combine(dir, "bin", "PELBENEX.Web.dll")) &&
                       File.Exists(Path.Combine(dir, "Login.aspx"));
            }
            catch { return false; }
        }

        /// <summary>
        /// appcmd exit codes are ignored, so an already stopped site or pool does not fail the
        /// update; a fixed 3-second pause follows, without checking the pool's actual state.
        /// </summary>
        private static void StopSite(string site, string pool)
        {
            string o;
            Run(AppCmd, "stop site /site.name:\"" + site + "\"", out o);
            Run(AppCmd, "stop apppool /apppool.name:\"" + pool + "\"", out o);
            Thread.Sleep(3000);
            Say("IIS stopped (site '" + site + "', pool '" + pool + "').");
        }

        /// <summary>
        /// Starts the pool before the site, the reverse of StopSite; exit codes are ignored here
        /// too.
        /// </summary>
        private static void StartSite(string site, string pool)
        {
            string o;
            Run(AppCmd, "start apppool /apppool.name:\"" + pool + "\"", out o);
            Run(AppCmd, "start site /site.name:\"" + site + "\"", out o);
            Say("IIS started (site '" + site + "', pool '" + pool + "').");
        }

        // ============================================================== update-web
        private static void UpdateWeb()
        {
            // Loaded fresh on every run, so keys appended by bootstrap are visible to the
            // scheduled task.
            FlatConfig cfg        = FlatConfig.Load(WebConfigPath);
            string     webAppPath = Require(cfg, "WebUpdater.webapp_path");
            string     siteName   = Require(cfg, "WebUpdater.site");
            string     appPool    = Require(cfg, "WebUpdater.apppool");
            // A blank backup_dir falls back to C:\PELBENEX\Backups.
            string     backupDir  = string.IsNullOrWhiteSpace(cfg["WebUpdater.backup_dir"]) ? DefaultBackupDir : cfg["WebUpdater.backup_dir"];
            // Null or blank means no database backup is taken before a schema change.
            string     dbBackupDir = cfg["WebUpdater.db_backup_dir"];

            Version installed = ReadVersion(WebVersionFile);
            Manifest pub      = GetManifest(WebBaseUrl);
            // System.Version compares numerically per component, so published 1.4.2 against
            // installed 1.4.10 is older and nothing happens; note that 1.4 sorts below 1.4.0
            // because a missing component compares as lower.
            if (pub.Parsed <= installed)
            {
                Say("Web already at " + installed + " (published " + pub.Version + ") - nothing to do.");
                return;
            }
            Say("Updating Web " + installed + " -> " + pub.Version);

            // A GUID-named temp folder with the zip beside it keeps concurrent or leftover runs
            // apart; the finally block removes both.
            string work = Path.Combine(Path.GetTempPath(), "pdiweb_" + Guid.NewGuid().ToString("N"));
            string zip  = work + ".zip";
            Directory.CreateDirectory(work);
            try
            {
                Download(WebBaseUrl + "/" + pub.Package, zip);
                ZipFile.ExtractToDirectory(zip, work);

                string dbUpdater = Path.Combine(work, "DBUpdater.sql");
                // The presence of DBUpdater.sql at the package root is the only signal for a
                // schema change.
                bool schemaChange = File.Exists(dbUpdater);

                // back up the existing site files first
                Directory.CreateDirectory(backupDir);
                // Skipped when the site folder does not exist yet, so a first install does not
                // fail on the backup.
                if (Directory.Exists(webAppPath))
                {
                    // Named PELBENEXWeb-<installed>-<yyyyMMdd_HHmmss>.zip; on a first run the
                    // installed part is 0.0.0.0.
                    string backupZip = Path.Combine(backupDir, "PELBENEXWeb-" + installed + "-" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
                    // includeBaseDirectory false puts the folder's contents at the zip root, so
                    // restoring means extracting straight into the site folder.
                    ZipFile.CreateFromDirectory(webAppPath, backupZip, CompressionLevel.Optimal, includeBaseDirectory: false);
                    Say("Web folder backed up -> " + backupZip);
                    // Pruned after the new zip is written, so the fresh backup is one of the three
                    // kept.
                    PruneBackups(backupDir);
                }

                // DB backup: while it is still the OLD schema, so it is a clean rollback point
                if (schemaChange)
                {
                    // Taken while the site is still running on the old schema; any failure up to
                    // here leaves the site untouched and running.
                    if (!string.IsNullOrWhiteSpace(dbBackupDir))
                        BackupDatabase(cfg.ConnectionString, dbBackupDir);
                    else
                        Say("WARNING: DBUpdater.sql is bundled but WebUpdater.db_backup_dir is empty - no DB backup taken.");
                }

                // stop BEFORE touching files and BEFORE running the schema change
                StopSite(siteName, appPool);
                // Only the schema change and the file copy are covered, because the site is down
                // only from this point.
                try
                {
                    if (schemaChange)
                    {
                        RunSqlTransactional(cfg.ConnectionString, File.ReadAllText(dbUpdater));
                        // Deleted after a successful run because CopyOver copies everything in the
                        // work folder into the site.
                        File.Delete(dbUpdater);          // the .sql must not land in the site folder
                    }

                    CopyOver(work, webAppPath);
                    Say("Site files copied into " + webAppPath);
                }
                catch
                {
                    // bring the site back up; the version file is not written, so the next run retries
                    StartSite(siteName, appPool);
                    // Rethrown to Main, which logs the error and mails it; the version marker
                    // stays unchanged so the next scheduled run retries.
                    throw;
                }
                StartSite(siteName, appPool);

                // Reached only after the copy succeeded and the site was started again, so the
                // marker never claims a version whose files were not copied.
                File.WriteAllText(WebVersionFile, pub.Version);
                Say("Web update complete: " + pub.Version);
                TrySendEmail(failed: false);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot hide the update's own result or
                // exception.
                TryDeleteDir(work); TryDelete(zip);
            }
        }

        private static void PruneBackups(string backupDir)
        {
            // Matches only PELBENEXWeb-*.zip, orders newest first by last write time and skips the
            // first three; other files in the folder are left alone.
            foreach (FileInfo f in new DirectoryInfo(backupDir).GetFiles("PELBENEXWeb-*.zip")
                                                               .OrderByDescending(f => f.LastWriteTimeUtc)
                                                               .Skip(KeepWebBackups))
            {
                // A file that cannot be deleted is logged and does not fail the update.
                try { f.Delete(); } catch (Exception e) { Say("Could not prune " + f.Name + ": " + e.Message); }
            }
        }

        // ============================================================== update-ocr
        private static void UpdateOcr()
        {
            // Resolved on every run through the override, the scheduled tasks and the disk scan,
            // so an ambiguity stops the update with an error.
            string ocrDir = ResolveOcrInstallDir();
            // The marker lives in the OCR folder itself, so each OCR install keeps its own
            // version.
            string marker = Path.Combine(ocrDir, "installed-version.txt");

            Version installed = ReadVersion(marker);
            Manifest pub      = GetManifest(OcrBaseUrl);
            if (pub.Parsed <= installed)
            {
                Say("OCR already at " + installed + " (published " + pub.Version + ") - nothing to do.");
                return;
            }

            // If PELBENEX.OCR.exe is running, wait for it to finish rather than kill it.
            int waited = 0;
            // Polls every 20 seconds up to 600 seconds, which is 30 polls; the name has no .exe
            // because GetProcessesByName takes the process name without extension.
            while (Process.GetProcessesByName("PELBENEX.OCR").Length > 0 && waited < 600)
            {
                Thread.Sleep(20000);
                waited += 20;
            }
            // Still running after the wait: the method returns normally, so Main logs success, no
            // mail is sent and the marker stays old.
            if (Process.GetProcessesByName("PELBENEX.OCR").Length > 0)
            {
                Say("PELBENEX.OCR.exe is still running after " + waited + "s - skipping (the next run will retry).");
                return;
            }

            Say("Updating OCR " + installed + " -> " + pub.Version + " in " + ocrDir);

            string work = Path.Combine(Path.GetTempPath(), "pdiocr_" + Guid.NewGuid().ToString("N"));
            string zip  = work + ".zip";
            Directory.CreateDirectory(work);
            try
            {
                Download(OcrBaseUrl + "/" + pub.Package, zip);
                ZipFile.ExtractToDirectory(zip, work);

                // No backup is taken for OCR; the marker is written only after the copy finished
                // without an exception.
                CopyOver(work, ocrDir);
                File.WriteAllText(marker, pub.Version);
                Say("OCR update complete: " + pub.Version);
                TrySendEmail(failed: false);
            }
            finally
            {
                TryDeleteDir(work); TryDelete(zip);
            }
        }

        // ============================================================== fix-uploads

        private static void FixPrivateUploads(bool apply)
        {
            // Both base paths must be real values, or Require throws before the database is
            // queried.
            FlatConfig cfg     = FlatConfig.Load(WebConfigPath);
            string     docBase = Require(cfg, "DocumentBasePath");
            string     usrBase = Require(cfg, "UserFilesBasePath");

            // All rows are read into memory and the reading connection is closed before any file
            // is moved.
            List<Tuple<int, int, string, string>> rows = new List<Tuple<int, int, string, string>>();
            using (SqlConnection conn = new SqlConnection(cfg.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT Id, CreatedBy, Filename, UserFilename FROM Documents WHERE IsPrivate = 1 ORDER BY Id", conn))
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read()) rows.Add(Tuple.Create(r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3)));
                }
            }

            Say("fix-uploads: " + rows.Count + " private document(s) found" + (apply ? "" : " (report only)") + ".");
            int converted = 0, skippedExisting = 0, missing = 0;

            foreach (Tuple<int, int, string, string> row in rows)
            {
                int    id           = row.Item1;
                int    createdBy    = row.Item2;
                string storedName   = row.Item3;
                string userFilename = row.Item4;

                // Each creator's files are searched under a folder named by the numeric CreatedBy
                // id, for example UserFilesBasePath\42.
                string userDir = Path.Combine(usrBase, createdBy.ToString());
                // Searches the user folder recursively for the stored file name and takes the
                // first hit; a missing user folder counts as a miss.
                string found   = Directory.Exists(userDir) ? Directory.GetFiles(userDir, storedName, SearchOption.AllDirectories).FirstOrDefault() : null;
                if (found == null)
                {
                    Say("  MISS  Id " + id + " '" + userFilename + "': '" + storedName + "' not found under " + userDir);
                    missing++;
                    continue;
                }

                // mirror the subfolder that holds the file under the document store
                string subDir  = Path.GetDirectoryName(found).Substring(userDir.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar);
                string destDir = string.IsNullOrEmpty(subDir) ? docBase : Path.Combine(docBase, subDir);
                string dest    = Path.Combine(destDir, storedName);

                // An existing destination is never overwritten; the row stays private and counts
                // as skipped.
                if (File.Exists(dest))
                {
                    Say("  skip  Id " + id + ": destination already exists (" + dest + ")");
                    skippedExisting++;
                    continue;
                }

                // Logged in both modes, and converted is counted in report mode too, so the
                // summary shows what --apply would do.
                Say("  move  Id " + id + " '" + userFilename + "': " + found + " -> " + dest);
                if (apply)
                {
                    Directory.CreateDirectory(destDir);
                    // The file moves first and the row is updated afterwards, each on its own new
                    // connection.
                    File.Move(found, dest);
                    try
                    {
                        using (SqlConnection conn = new SqlConnection(cfg.ConnectionString))
                        {
                            conn.Open();
                            using (SqlCommand cmd = new SqlCommand("UPDATE Documents SET IsPrivate = 0 WHERE Id = @id", conn))
                            {
                                cmd.Parameters.AddWithValue("@id", id);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch
                    {
                        // put the file back so disk and database stay consistent
                        File.Move(dest, found);
                        throw;
                    }
                }
                converted++;
            }
            Say("fix-uploads: " + converted + " converted, " + skippedExisting + " skipped, " + missing + " without a physical file.");
        }

        // ============================================================== shared helpers

        private static Manifest GetManifest(string baseUrl)
        {
            // A trailing slash on the base is trimmed so the URL never contains a double slash.
            string url = baseUrl.TrimEnd('/') + "/version.json";
            string json;
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                try { json = wc.DownloadString(url); }
                catch (Exception ex) { throw new Exception("Could not read " + url + " (no route to the download host?): " + ex.Message, ex); }
            }
            // Removes a byte order mark and leading whitespace, which would otherwise break the
            // deserializer.
            json = json.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');   // PS5.1 Set-Content -Encoding utf8 writes a BOM
            // The keys "version" and "package" are looked up case-sensitively; a missing one is
            // caught by the check below.
            Dictionary<string, string> dict = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(json);
            Manifest m = new Manifest { Version = dict.ContainsKey("version") ? dict["version"] : null, Package = dict.ContainsKey("package") ? dict["package"] : null };
            if (string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Package))
                throw new Exception("Malformed manifest at " + url + ": " + json);
            // System.Version needs two to four numeric parts, so "1.2" parses but "1" or
            // "1.2-beta" throws and fails the run.
            m.Parsed = new Version(m.Version);
            return m;
        }

        /// <summary>
        /// Unreadable or unparsable marker text is logged and also treated as 0.0.0.0.
        /// </summary>
        private static Version ReadVersion(string path)
        {
            // A missing or empty marker is the FIRST RUN on a NEW host: treat as 0.0.0.0 so it installs
            // everything. Never throw.
            try
            {
                if (File.Exists(path))
                {
                    string v = File.ReadAllText(path).Trim();
                    if (v.Length > 0) return new Version(v);
                }
            }
            catch (Exception ex) { Say("Could not read " + path + " (" + ex.Message + ") - assuming 0.0.0.0."); }
            return new Version(0, 0, 0, 0);
        }

        private static void Download(string url, string destPath)
        {
            // DownloadFile writes the response to destPath, replacing a file already there.
            using (WebClient wc = new WebClient())
                wc.DownloadFile(url, destPath);
            Say("Downloaded " + url);
        }

        /// <summary>Copy a fully-extracted package folder over the live folder, overwriting files.</summary>
        private static void CopyOver(string source, string target)
        {
            // Creates every folder first, then copies every file with overwrite; nothing in the
            // target is deleted, so files dropped from a package remain. Relative paths are cut
            // from the source prefix, so work\bin\x.dll lands at target\bin\x.dll.
            Directory.CreateDirectory(target);
            foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(target, dir.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar)));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                File.Copy(file, dest, overwrite: true);
            }
        }

        private static void BackupDatabase(string connectionString, string dir)
        {
            // Used when the connection string names no database.
            string db = "pelbenex";
            // Accepts either key case-insensitively: "Server=s;Database=PDI;" gives PDI, and the
            // value ends at the next semicolon.
            Match m = Regex.Match(connectionString, @"(?i)(Initial Catalog|Database)\s*=\s*([^;]+)");
            if (m.Success) db = m.Groups[2].Value.Trim();

            // dir is resolved on the SQL Server host, not on this machine, because the server
            // itself writes the file.
            string file = Path.Combine(dir, db + "-" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak");
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // Database name and path are passed as parameters, which BACKUP accepts as
                // variables; WITH INIT overwrites backup sets already in that file, and a timeout
                // of 0 removes the time limit.
                using (SqlCommand cmd = new SqlCommand("BACKUP DATABASE @db TO DISK = @file WITH INIT", conn))
                {
                    cmd.Parameters.AddWithValue("@db", db);
                    cmd.Parameters.AddWithValue("@file", file);
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            Say("Database backed up (path is on the SQL host): " + file);
        }

        /// <summary>
        /// Runs DBUpdater.sql as ONE transaction: each GO-separated batch is executed on the same
        /// connection/transaction. Any error -> rollback.
        /// NOTE: this assumes DBUpdater.sql contains no statement that is illegal inside a user transaction
        /// (DBCC, ALTER DATABASE SET OPTION that requires exclusive use, BACKUP, CREATE FULLTEXT CATALOG IN PATH...).
        /// </summary>
        private static void RunSqlTransactional(string connectionString, string sql)
        {
            // Splits on lines holding only GO, any case, surrounded by optional whitespace; "GO 5"
            // is not a separator, and blank batches are dropped.
            List<string> batches = Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                                        .Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // Every batch runs on this connection inside one transaction, so a later batch
                // sees the earlier ones' changes and all are committed together.
                using (SqlTransaction tx = conn.BeginTransaction())
                {
                    try
                    {
                        foreach (string b in batches)
                        {
                            using (SqlCommand cmd = new SqlCommand(b, conn, tx))
                            {
                                cmd.CommandTimeout = 0;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        tx.Commit();
                        Say("DBUpdater.sql applied and committed (" + batches.Count + " batch(es)).");
                    }
                    catch
                    {
                        // Rolled back before rethrowing, so UpdateWeb's catch restarts the site on
                        // the old schema.
                        tx.Rollback();
                        Say("DBUpdater.sql FAILED - transaction rolled back.");
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the exit code and the combined stdout and stderr, trimmed; each caller decides
        /// whether a non-zero exit matters.
        /// </summary>
        private static int Run(string exe, string arguments, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                string so = p.StandardOutput.ReadToEnd();
                string se = p.StandardError.ReadToEnd();
                p.WaitForExit();
                output = (so + Environment.NewLine + se).Trim();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Same blank-or-"&lt;" rule as HasRealValue, but throws with the key name and the
        /// configuration path.
        /// </summary>
        private static string Require(FlatConfig cfg, string key)
        {
            string v = cfg[key];
            if (string.IsNullOrWhiteSpace(v) || v.StartsWith("<"))
                throw new Exception("Key '" + key + "' is missing (or still a placeholder) in " + WebConfigPath + ".");
            return v;
        }

        /// <summary>
        /// Lists every exception in the inner chain as type and message, then only the outermost
        /// stack trace.
        /// </summary>
        private static string Describe(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
                sb.AppendLine(e.GetType().Name + ": " + e.Message);
            sb.AppendLine();
            sb.AppendLine(ex.StackTrace);
            return sb.ToString();
        }

        /// <summary>
        /// Only buffers; nothing reaches disk until Flush, so output from a process that dies
        /// without reaching Main's exits is lost.
        /// </summary>
        private static void Say(string line)
        {
            Log.Add("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line);
        }

        /// <summary>
        /// Appends to the log file and then clears the buffer, so a second Flush does not write
        /// lines twice.
        /// </summary>
        private static void Flush()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.AppendAllLines(LogFile, Log);
                Log.Clear();
            }
            catch { /* never mask the real error */ }
        }

        private static void TryDelete(string path)       { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        private static void TryDeleteDir(string path)    { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }

        /// <summary>
        /// Rebuilds the buffered log as HTML and sends it over SMTP with the Email* settings from
        /// the web configuration; any failure, including a missing or non-numeric EmailPort, is
        /// only logged.
        /// </summary>
        private static void TrySendEmail(bool failed)
        {
            try
            {
                FlatConfig cfg = FlatConfig.Load(WebConfigPath);
                StringBuilder body = new StringBuilder("<html><body style='font-family:Consolas,monospace;font-size:12px;'><pre>");
                // The ampersand is escaped first so the entities added for < and > are not escaped
                // again.
                foreach (string line in Log) body.AppendLine(line.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
                body.Append("</pre></body></html>");

                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress(cfg["EmailFrom"], cfg["EmailFromName"]);
                    mail.To.Add(new MailAddress(NotifyEmail));
                    mail.Subject = "PELBENEX.Updater - " + (failed ? "ERROR" : "OK") + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    mail.Body = body.ToString(); mail.IsBodyHtml = true;

                    using (SmtpClient smtp = new SmtpClient(cfg["EmailIP"], int.Parse(cfg["EmailPort"])))
                    {
                        // SSL is on unless EmailSSL is exactly "false" in any case, so a missing
                        // key enables it; UseDefaultCredentials is on only for "true".
                        smtp.EnableSsl = !string.Equals(cfg["EmailSSL"], "false", StringComparison.OrdinalIgnoreCase);
                        smtp.UseDefaultCredentials = string.Equals(cfg["EmailUseDefaultCredentials"], "true", StringComparison.OrdinalIgnoreCase);
                        smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                        smtp.Credentials = new NetworkCredential(cfg["EmailFrom"], cfg["EmailPassword"]);
                        smtp.Send(mail);
                    }
                }
            }
            catch (Exception ex) { Say("EMAIL FAILED: " + ex.Message); }
        }
    }
}
