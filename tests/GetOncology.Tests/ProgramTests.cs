/*
 * Runs the built program end to end through ProgramRun and checks the monthly report, the per-site
 * data files, the rewritten site info file, the log and the config. Each test writes a site table,
 * per-site abstracts files and often a site info file, with every date relative to today, then
 * runs the program once or more in the same folder. They cover a normal pull, skipped and failed
 * pulls, sites that only the table or only the site info file lists, fatal input errors, config
 * defaults and the script launch.
 */
using System.IO;
using Xunit;
using static GetOncology.Tests.ProgramRun;

namespace GetOncology.Tests
{
    public class PullTests
    {
        [Fact]
        public void EachSitesRangeGoesIntoItsDataFilesTheReportAndTheSiteInfoFile()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Write("SiteTable.tsv", "500\tTampa, FL\tHIS\tSite500.tsv", "516\tBay Pines, FL\tHIS\tSite516.tsv");
                // With both last dates twenty days back, the pull covers day -20 through
                // yesterday: A1 is too old, A4 is today and left out, A2 is new and A3 is updated.
                run.Write("Site500.tsv", Abstract("1", -40, "A1"), Abstract("1", -10, "A2"), Abstract("2", -5, "A3"), Abstract("1", 0, "A4"));
                run.Write("Site516.tsv", Abstract("1", -20, "B1"));
                // City and state start empty and are expected back filled from the table's site
                // name.
                run.Write("SiteInfo.tsv", SiteInfoHeader, "500\t" + Day(-20) + "\t" + Day(-20) + "\t\t", "516\t" + Day(-20) + "\t" + Day(-20) + "\t\t");

                run.Run();

                string[] report = run.Lines(run.ReportFile);
                // A header line ending in " [INFO]: ", then one line per site.
                Assert.Equal(3, report.Length);
                Assert.EndsWith(" [INFO]: ", report[0]);
                Assert.Equal("\tSite 500:\tNew - 1 extracted on " + Day(0) + "\tUpdated - 1 extracted on " + Day(0) + "\t(Tampa, FL)", report[1]);
                Assert.Equal("\tSite 516:\tNew - 1 extracted on " + Day(0) + "\tUpdated - 0 extracted on " + Day(0) + "\t(Bay Pines, FL)", report[2]);
                // Data files are named site ID, site name with comma and spaces turned to
                // underscores, N or U, then start and end as yyMMdd; "Bay Pines, FL" becomes
                // Bay_Pines_FL.
                string range = "_" + FileDay(-20) + "_" + FileDay(-1);
                Assert.Equal(new[] { Abstract("1", -10, "A2") }, run.Lines("OncoTraX_Data/500_Tampa_FL_N" + range));
                Assert.Equal(new[] { Abstract("2", -5, "A3") }, run.Lines("OncoTraX_Data/500_Tampa_FL_U" + range));
                Assert.Equal(new[] { Abstract("1", -20, "B1") }, run.Lines("OncoTraX_Data/516_Bay_Pines_FL_N" + range));
                // Site 516 had no updated abstracts, so it gets no U file.
                Assert.Equal(3, Directory.GetFiles(Path.Combine(run.Folder, "OncoTraX_Data")).Length);
                Assert.Equal(new[] { SiteInfoHeader, "500\t" + Day(0) + "\t" + Day(0) + "\tTampa\tFL", "516\t" + Day(0) + "\t" + Day(0) + "\tBay Pines\tFL" },
                    run.Lines("SiteInfo.tsv"));
            }
        }

        [Fact]
        public void SkippedAndFailedPullsAreReportedAndAFailedNewPullKeepsBothDates()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // Site 503 points at a file that doesn't exist, so connecting leaves it
                // unconnected.
                run.Write("SiteTable.tsv", "501\tTampa, FL\tHIS\tSite501.tsv", "502\tTampa, FL\tHIS\tSite502.tsv", "503\tTampa, FL\tHIS\tMissing.tsv");
                run.Write("Site501.tsv", Abstract("1", -1, "A1"));
                run.Write("Site502.tsv", Abstract("1", -1, "A1"));
                // 501 was already pulled today, 502's new date lies two days ahead, and 503 has
                // dates three days back.
                run.Write("SiteInfo.tsv", SiteInfoHeader, "501\t" + Day(0) + "\t" + Day(0) + "\t\t", "502\t" + Day(2) + "\t" + Day(-3) + "\t\t", "503\t" + Day(-3) + "\t" + Day(-3) + "\t\t");

                run.Run();

                string[] report = run.Lines(run.ReportFile);
                Assert.Equal("\tSite 501:\tNew - Already retrieved on " + Day(0) + "\tUpdated - Already retrieved on " + Day(0) + "\t(Tampa, FL)", report[1]);
                Assert.Equal("\tSite 502:\tNew - Unable to retrieve on " + Day(0) + "\tUpdated - Unable to retrieve on " + Day(0) + "\t(Tampa, FL)", report[2]);
                Assert.StartsWith("\tSite 503:\tNew - Unable to retrieve on ", report[3]);
                Assert.Contains("[ERROR]: Future date " + Day(2) + " cannot be used as start date for retrieval of NEW abstracts from site ID 502", run.Log);
                Assert.Contains("[ERROR]: Unable to establish connection to site 503", run.Log);
                Assert.Empty(Directory.GetFiles(Path.Combine(run.Folder, "OncoTraX_Data")));
                // 501 keeps today, and the failed 502 and 503 keep their old dates, yet city and
                // state are still filled in.
                Assert.Equal(new[] { SiteInfoHeader, "501\t" + Day(0) + "\t" + Day(0) + "\tTampa\tFL", "502\t" + Day(2) + "\t" + Day(-3) + "\tTampa\tFL",
                    "503\t" + Day(-3) + "\t" + Day(-3) + "\tTampa\tFL" }, run.Lines("SiteInfo.tsv"));
            }
        }
    }

    public class SitesTests
    {
        [Fact]
        public void TableOnlySitesAreAddedFromYesterdayAndFileOnlySitesAreRemoved()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // No site info file exists on this first run, so site 600 is pulled for yesterday
                // only, with no city, state or name in the file name; the '<' later shows as a
                // space once a site info file exists.
                run.Write("SiteTable.tsv", "600\tVHA<Orlando, FL\tHIS\tSite600.tsv");
                run.Write("Site600.tsv", Abstract("1", -2, "A1"), Abstract("1", -1, "A2"));

                run.Run();

                Assert.Equal("\tSite 600:\tNew - 1 extracted on " + Day(0) + "\tUpdated - 0 extracted on " + Day(0) + "\t(No city info, No state info)", run.Lines(run.ReportFile)[1]);
                Assert.Equal(new[] { Abstract("1", -1, "A2") }, run.Lines("OncoTraX_Data/600_N_" + FileDay(-1) + "_" + FileDay(-1)));

                // The second run's file lists only 700, which the table lacks; the old report and
                // data are cleared so only this run's output is checked.
                run.Write("SiteInfo.tsv", SiteInfoHeader, "700\t" + Day(-3) + "\t" + Day(-3) + "\t\t");
                File.Delete(Path.Combine(run.Folder, run.ReportFile));
                Directory.Delete(Path.Combine(run.Folder, "OncoTraX_Data"), true);
                Directory.CreateDirectory(Path.Combine(run.Folder, "OncoTraX_Data"));

                run.Run();

                string[] report = run.Lines(run.ReportFile);
                // The file-only site is reported as gone, ahead of the table site, and drops out
                // of the rewritten file.
                Assert.Equal("\tSite 700:\tNo longer available", report[1]);
                Assert.Equal("\tSite 600:\tNew - 1 extracted on " + Day(0) + "\tUpdated - 0 extracted on " + Day(0) + "\t(VHA Orlando, FL)", report[2]);
                Assert.True(File.Exists(Path.Combine(run.Folder, "OncoTraX_Data/600_VHA_Orlando_FL_N_" + FileDay(-1) + "_" + FileDay(-1))));
                Assert.Equal(new[] { SiteInfoHeader, "600\t" + Day(0) + "\t" + Day(0) + "\tVHA Orlando\tFL" }, run.Lines("SiteInfo.tsv"));

                // A header-only file re-adds 600 the same way and ends with the same line.
                run.Write("SiteInfo.tsv", SiteInfoHeader);
                run.Run();
                Assert.Equal(new[] { SiteInfoHeader, "600\t" + Day(0) + "\t" + Day(0) + "\tVHA Orlando\tFL" }, run.Lines("SiteInfo.tsv"));
            }
        }

        [Fact]
        public void AnEmptyTableOrAMalformedSiteInfoLineStopsTheRun()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Write("SiteTable.tsv");
                run.Run();
                Assert.Contains("[ERROR]: List of VistA sites is empty", run.Log);

                run.Write("SiteTable.tsv", "600\tOrlando, FL\tHIS\tSite600.tsv");
                run.Write("Site600.tsv", Abstract("1", -1, "A1"));
                // A site info line with two of its five columns.
                run.Write("SiteInfo.tsv", SiteInfoHeader, "600\t" + Day(-3));
                run.Run();
                Assert.Contains("[ERROR]: Malformed site info file SiteInfo.tsv", run.Log);

                // Neither fatal run leaves a report or a data file.
                Assert.Equal("", run.Read(run.ReportFile));
                Assert.Empty(Directory.GetFiles(Path.Combine(run.Folder, "OncoTraX_Data")));
            }
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void MissingFoldersGetDefaultsInTheConfigAndAMissingFileSettingIsLogged()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // With only SiteTable set, the run is expected to add folder defaults to the
                // config and then stop on the missing SiteInfo setting before any report.
                run.Config("SiteTable=SiteTable.tsv");
                run.Run();

                string config = run.Read("GetOncology.exe.config");
                Assert.Contains("<add key=\"LogFolder\" value=\".\\Logs\\\" />", config);
                Assert.Contains("<add key=\"DataFolder\" value=\".\\OncoTraX_Data\\\" />", config);
                Assert.Contains("<add key=\"ScriptFolder\" value=\"" + run.Folder + "/\\\" />", config);
                Assert.Contains("[ERROR]: Unable to find SiteInfo setting in application configuration", run.Log);
                Assert.Equal("", run.Read(run.ReportFile));
            }
        }

        [Fact]
        public void ALogFolderThatCantBeMadeFallsBackToTheProgramsFolder()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // An empty file named plain makes plain/Logs impossible to create, so the log is
                // read under today's log name in the program's own folder.
                run.Write("plain");
                run.Config("LogFolder=plain/Logs", "SiteInfo=SiteInfo.tsv");
                run.Run();

                Assert.Contains("[ERROR]: Unable to find SiteTable setting in application configuration",
                    run.Read(LogName));
            }
        }
    }

    public class ScriptTests
    {
        [Fact]
        public void TheScriptIsLaunchedThroughWscriptOrItsAbsenceIsLogged()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Write("SiteTable.tsv", "600\tOrlando, FL\tHIS\tSite600.tsv");
                // An empty abstracts file, and no DataTransformation.vbs in the script folder yet.
                run.Write("Site600.tsv");
                run.Run();
                Assert.Contains("[ERROR]: Error executing VBScript " + run.Folder + "/\\DataTransformation.vbs (Script could not be found)", run.Log);

                // Removing Logs clears the earlier error, since the second run logs to the same
                // dated file.
                Directory.Delete(Path.Combine(run.Folder, "Logs"), true);
                run.Write("DataTransformation.vbs");
                // The wscript found through PATH receives the script path, and what it prints
                // comes back from Run.
                Assert.Contains("wscript: asked to run " + run.Folder + "//DataTransformation.vbs", run.Run());
                Assert.DoesNotContain("VBScript", run.Log);
            }
        }
    }
}
