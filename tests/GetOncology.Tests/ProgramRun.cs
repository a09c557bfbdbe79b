/*
 * Sets up a throwaway copy of the built program for one test and runs it. The constructor fills a
 * unique temporary folder with the executable, its access library and an empty data folder. The
 * test writes inputs with Write or Config, calls Run, then inspects results through Read, Lines,
 * Log and ReportFile. Dispose deletes the whole folder, so each test wraps its instance in using.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GetOncology.Tests
{
    /// <summary>
    /// The built program in a temporary folder of its own, started as the README starts it.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests from sharing files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "GetOncology_" + Guid.NewGuid().ToString("N"));

        public static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        public ProgramRun()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "OncoTraX_Data"));
            foreach (string file in new[] { "GetOncology.exe", "VistaAccess.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Folder, file));
        }

        /// <summary>
        /// Walks up from the test output folder until it finds a stubs folder holding a wscript
        /// file.
        /// </summary>
        static string FindStubs(string folder)
        {
            string stubs = Path.Combine(folder, "stubs");
            // TrimEnd matters because the base directory ends in a slash: "/x/bin/Debug/" trimmed
            // to "/x/bin/Debug" has parent "/x/bin", whereas untrimmed the parent would be the
            // same folder again.
            return File.Exists(Path.Combine(stubs, "wscript")) ? stubs : FindStubs(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        /// <summary>
        /// Dates relative to today, as the program writes them and as the stand-in files hold them.
        /// </summary>
        public static string Day(int days) { return DateTime.Today.AddDays(days).ToShortDateString(); }
        public static string FileDay(int days) { return DateTime.Today.AddDays(days).ToString("yyMMdd"); }
        /// <summary>
        /// Abstract("1", -10, "A2") gives type 1, the date ten days back as yyyy-MM-dd, then A2,
        /// tab-separated.
        /// </summary>
        public static string Abstract(string type, int days, string fields) { return type + "\t" + DateTime.Today.AddDays(days).ToString("yyyy-MM-dd") + "\t" + fields; }

        public const string SiteInfoHeader = "Site_ID\tLast_New\tLast_Updated\tSite_City\tSite_State";

        public void Write(string name, params string[] lines) { File.WriteAllLines(Path.Combine(Folder, name), lines); }

        public string Read(string name)
        {
            string path = Path.Combine(Folder, name);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// RemoveEmptyEntries drops the trailing blank line, and a missing file yields an empty
        /// array.
        /// </summary>
        public string[] Lines(string name) { return Read(name).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries); }

        /// <summary>
        /// The log is named by day and the report by month, both taken from the clock when
        /// asserting.
        /// </summary>
        public static string LogName { get { return "OncoTraX_Data_Extraction_" + DateTime.Now.ToString("yyMMdd") + ".log"; } }
        public string Log { get { return Read("Logs/" + LogName); } }
        public string ReportFile { get { return "Logs/OncoTraX_" + DateTime.Now.ToString("yyMM") + ".log"; } }

        /// <summary>
        /// Writes GetOncology.exe.config with these appSettings, given as key=value.
        /// </summary>
        public void Config(params string[] settings)
        {
            Write("GetOncology.exe.config", "<?xml version=\"1.0\" encoding=\"utf-8\"?>", "<configuration><appSettings>",
                string.Concat(settings.Select(s => "<add key=\"" + s.Split('=')[0] + "\" value=\"" + s.Split('=')[1] + "\" />")),
                "</appSettings></configuration>");
        }

        /// <summary>
        /// Runs the program with the site info file and site table of this folder, and returns what it printed.
        /// </summary>
        public string Run()
        {
            // A default config is written only when the test wrote none, so a test's own Config
            // call wins.
            if (!File.Exists(Path.Combine(Folder, "GetOncology.exe.config"))) Config("SiteInfo=SiteInfo.tsv", "SiteTable=SiteTable.tsv");
            // UseShellExecute must be false for output redirection and the environment changes
            // below.
            ProcessStartInfo start = new ProcessStartInfo("mono", "GetOncology.exe")
            {
                WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true
            };
            // MONO_IOMAP=all lets Mono resolve backslash paths such as the .\Logs\ folder setting.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Putting stubs first on PATH makes the program's wscript call reach the wscript found
            // there.
            start.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process program = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe can't stall the child
                // process.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        }

        public void Dispose() { Directory.Delete(Folder, true); }
    }
}
