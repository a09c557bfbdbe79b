using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using gov.va.medora.utils;
using gov.va.medora.mdo;
using gov.va.medora.mdo.api;
using gov.va.medora.mdo.dao;
using gov.va.medora.mdo.dao.vista;

using System.Diagnostics;
using System.Runtime.InteropServices;


namespace GetOncology
{
    class Program
    {
        //global variables
        const string constScriptName = "DataTransformation.vbs";
        /// <summary>
        /// The daily log and the monthly report share the log folder and differ only by prefix and
        /// date stamp.
        /// </summary>
        const string constLogPrefix = "OncoTraX_Data_Extraction"; 
        const string constReportPrefix = "OncoTraX";
        public enum entryTypes { Blank, Data, Info, Error}; 
        /// <summary>
        /// These numeric values are sent to the extract call as "1" or "2", so they must not be
        /// renumbered.
        /// </summary>
        public enum type {New = 1, Updated = 2};
        /// <summary>
        /// Present means the site is in both the site info file and the site table. Added means it
        /// is only in the table. Removed means it is only in the file.
        /// </summary>
        public enum status {Present, Added, Removed};
        /// <summary>
        /// This is a value type, so any copy read from dicSites has to be written back into the
        /// dictionary for changes to persist.
        /// </summary>
        public struct udSite { 
            public string ID, City, State, lastNew, lastUpdated; public status siteStatus;
            /// <summary>
            /// An empty count means no successful retrieval this run. "-1" means the start date was
            /// already today, so nothing was pulled.
            /// </summary>
            public string newCount, updatedCount;
        }
        /// <summary>
        /// The key is the site ID. It is filled by fnGetSites, updated by fnGetAbstracts, and
        /// written out by fnSaveSiteInfo.
        /// </summary>
        public static Dictionary<string, udSite> dicSites = new Dictionary<string, udSite>();  //extracted from external site table tsv file

        public static string logFolder, dataFolder, scriptFolder, errMsg, procName, logFile, rptFile;
        public static SiteTable siteTbl;
        public static string siteInfoFile, siteTableFile;
        /// <summary>
        /// The order matters: config first, then log folder, then sites, then pull, then report,
        /// then save dates, then launch the script. A config error stops everything after the log
        /// entry.
        /// </summary>
        static void Main(string[] args)
        {
            errMsg = fnGetAppConfig();
            // The relative default from fnGetAppConfig resolves against the current directory,
            // which can differ from the exe folder under a scheduler.
            if (!Directory.Exists(logFolder)) //if taken from app config is invalid, then put a new log folder unsing the entry assembly location
            {
                try
                {
                    Directory.CreateDirectory(logFolder);
                }
                catch
                {
                    // This falls back to the folder of the running assembly when the configured
                    // folder cannot be created.
                    logFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(typeof(Program)).Location);
                    if (!logFolder.EndsWith(@"\")) logFolder += @"\";
                }
            } 
            // There is one log file per day; entries are appended for every run on that day.
            logFile = logFolder + constLogPrefix + "_" + DateTime.Now.ToString("yyMMdd") + ".log";
            if (errMsg != "")
            {
                fnLogEntry(logFile, errMsg, entryTypes.Error); //this warning would make the aggregated log to be initiated once everyday it runs
            }
            else
            {
                // There is one report file per month; every run in the month appends to it.
                rptFile = logFolder + constReportPrefix + "_" + DateTime.Now.ToString("yyMM") + ".log";
                if (fnGetSites()) //read existing sites info and the sites in the current local site table; set proper status accordingly
                {
                    List<string> lstSites = new List<string>(dicSites.Keys);
                    // Each call stores counts and new last dates back into dicSites. A failure for
                    // one site is logged and does not stop the other sites.
                    foreach (string siteID in lstSites) { fnGetAbstracts(siteID); } //only action in this loop is pulling data
                    // With an empty text and the Info type, this writes only a time-stamped
                    // "[INFO]: " line that separates this run's block in the report.
                    fnLogEntry(rptFile, "", entryTypes.Info);

                    //fnGetAbstracts gathers the new and updated counts; this is intentionally done in two loops
                    string rptText;
                    foreach (string siteID in lstSites) //report on the counts and clean up the site status
                    {
                        rptText = fnReportSite(siteID);
                        fnLogEntry(rptFile, rptText);
                    }

                    // This must run after the pulls, so the next run starts from today's dates.
                    // Removed sites are dropped from the file here.
                    fnSaveSiteInfo(); //saves the updated site info; also use it for manual cleanup
                    // With waitFinish false, the job exits without waiting for the conversion to
                    // finish, and script errors are not seen here.
                    errMsg = fnLaunchVBScript(scriptFolder + constScriptName, false);
                    if (errMsg != "") //launch transformation script
                    {
                        errMsg = "Error executing VBScript " + scriptFolder + constScriptName + " (" + errMsg + ")";
                        fnLogEntry(logFile, errMsg, entryTypes.Error);
                    }

                }
            }
        }

        /// <summary>
        /// This returns an empty string on launch, or an error message. It never throws.
        /// </summary>
        static string fnLaunchVBScript(string scriptName, bool waitFinish) //launches VBScript action to convert TSV files to XLSX
        {
            string vbsResult = "";
            try
            {
                Process prcVbScript = new Process();
                // wscript runs the script without a console window.
                prcVbScript.StartInfo.FileName = "wscript";  //the process with file type CScript is captured; therefore wscript
                if (System.IO.File.Exists(scriptName))
                {
                    // //B runs the script in batch mode, which suppresses script errors and
                    // prompts. The quotes keep paths with spaces as one argument.
                    prcVbScript.StartInfo.Arguments = "//B \"" + scriptName + "\"";
                    prcVbScript.StartInfo.UseShellExecute = false;
                    prcVbScript.StartInfo.ErrorDialog = false;
                    prcVbScript.Start();
                    if (waitFinish) prcVbScript.WaitForExit();
                    // Close releases the process handle only. It does not end the script.
                    if (prcVbScript != null) prcVbScript.Close();
                }
                else
                {
                    vbsResult = "Script could not be found";
                }
            }
            catch (Exception ex)
            {
                vbsResult = ex.Message;
            }
            return vbsResult;
        }


        /// <summary>
        /// The file is rewritten in full on each run. Its column order must match what fnGetSites
        /// reads: ID at index 0, last new at 1, last updated at 2.
        /// </summary>
        static void fnSaveSiteInfo() //save the site info to designed location (assumes status is set properly, and site info dictionary holds the latest)
        {
            string lineText;
            FileInfo siteInfo = new FileInfo(siteInfoFile);

            if (!Directory.Exists(siteInfo.DirectoryName))
            {
                try
                {
                    Directory.CreateDirectory(siteInfo.DirectoryName); //the folder location is not available
                }
                catch (Exception ex) //could not create the folder
                {
                    errMsg = "Unable to establish folder for site info file " + siteInfoFile + " (" + ex.Message + ")";
                    fnLogEntry(logFile, errMsg, entryTypes.Error);
                }
            }

            if (Directory.Exists(siteInfo.DirectoryName))
            {
                try
                {
                    using (StreamWriter strmSiteInfo = File.CreateText(siteInfoFile))  //if the file exists, it gets overwritten without warning
                    {
                        try
                        {
                            // fnGetSites skips the row whose first column is "Site_ID", so this
                            // header text must stay as it is.
                            lineText = String.Format("{0}\t{1}\t{2}\t{3}\t{4}", "Site_ID", "Last_New", "Last_Updated", "Site_City", "Site_State");  //headline
                            strmSiteInfo.WriteLine(lineText);

                            udSite udSitesRec;
                            foreach (KeyValuePair<string, udSite> kvpSite in dicSites)
                            {
                                udSitesRec = kvpSite.Value;
                                // Added sites are written here with their new dates, so on the
                                // next run they load as Present.
                                if (udSitesRec.siteStatus != status.Removed) //site info may get outdated; keeping the status allows site details to get removed from the file
                                {
                                    lineText = String.Format("{0}\t{1}\t{2}\t{3}\t{4}", udSitesRec.ID, udSitesRec.lastNew, udSitesRec.lastUpdated, udSitesRec.City, udSitesRec.State);
                                    strmSiteInfo.WriteLine(lineText);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            errMsg = "Unable to save site info (" + ex.Message + ")";
                            fnLogEntry(logFile, errMsg, entryTypes.Error);
                        }
                        finally
                        {
                            try
                            {
                                strmSiteInfo.Flush();
                                strmSiteInfo.Close();
                            }
                            catch (Exception ex)
                            {
                                fnLogEntry(logFile, ex.Message, entryTypes.Error);
                            }
                        }
                    }
                }
                catch (Exception ex) //file is not present or the location is known
                {
                    errMsg = "Unable to create new site info file " + siteInfoFile + " (" + ex.Message + ")";
                    fnLogEntry(logFile, errMsg, entryTypes.Error);
                }
            }
        }
                
        /// <summary>
        /// .Days truncates toward zero. Both callers pass date-only values, so the result is a
        /// whole number of days.
        /// </summary>
        static int fnDayDiff(DateTime startDate, DateTime endDate) //simple utility to find the number of days between dates
        {
            return endDate.Subtract(startDate).Days;
        }

        public enum nameParts {City, State};
        /// <summary>
        /// For example, "Tampa, FL" gives the city "Tampa" and the state "FL". "Tampa" alone gives
        /// the state "". "A&lt;B, FL" gives the city "A B" after cleaning.
        /// </summary>
        static string  fnGetSiteCityOrState(string siteName, nameParts namePart)  //site name may include site abbreviation and site city
        {
            string namePartValue = "";
            
            char[] chrStateSeparators = {'<'};  //VHA<testsite, FL
            // With more than one comma, the city is the first piece and the state is the last
            // piece. Middle pieces are dropped.
            string[] siteNameParts = siteName.Split(',');

            if (namePart == nameParts.City)  //has to exist
            {
                // Split always returns at least one element, so index 0 exists even with no comma.
                namePartValue = siteNameParts[0].Trim();  //first part could be a long city name, or combination of two separate names
            }
            else
            {
                if (siteNameParts.Count() < 2) //no state info in this example
                {
                    namePartValue = "";
                }
                else
                {
                    namePartValue = siteNameParts[siteNameParts.Count() - 1].Trim(); //last part should be two letter state initials
                }
            }

            //clean city or state
            if (namePartValue != "")
            {
               for (int ipos = 0; ipos < chrStateSeparators.Count(); ipos++)    //also clean the separator 
               {
                    namePartValue = namePartValue.Replace(chrStateSeparators[ipos], ' ');
               }
               namePartValue = namePartValue.Trim();
            }

            return namePartValue;
        }

        /// <summary>
        /// This returns an empty string on success, or a message. Missing folder settings are
        /// written back to the exe config with defaults, so later runs see them.
        /// </summary>
        static string fnGetAppConfig() //retrieves app settings and checks for final folder delimiter
        {
            string configResult = "";
            const string constLogFolder = @".\Logs\";  //if the values are empty, these defaults help minimize risk for out of control failures
            const string constDataFolder = ".\\OncoTraX_Data\\";
            // This is used as the script folder default, so the script is expected next to the exe
            // unless configured otherwise.
            string cnstScriptFolder = System.AppDomain.CurrentDomain.BaseDirectory; //AppDomain is the current directory executing this code
            if (!cnstScriptFolder.EndsWith(@"\")) cnstScriptFolder += @"\";

            try  //pull temp and final folder location settings, also sites file and current table
            {
                System.Configuration.Configuration configAppConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                System.Collections.Specialized.NameValueCollection appSettings = ConfigurationManager.AppSettings;
                logFolder = appSettings.Get("LogFolder");
                // A key that is present but blank is removed first, because Add on an existing key
                // would add a second value instead of replacing it.
                if (logFolder == null || logFolder.Trim() == "")
                {
                    if (logFolder != null) configAppConfig.AppSettings.Settings.Remove("LogFolder");
                    configAppConfig.AppSettings.Settings.Add("LogFolder", constLogFolder); 
                    configAppConfig.Save(ConfigurationSaveMode.Modified);
                    logFolder = constLogFolder;
                }
                else //add delimiter if needed
                {
                    if (!logFolder.EndsWith(@"\")) logFolder += @"\";
                }

                dataFolder = appSettings.Get("DataFolder");
                if (dataFolder == null || dataFolder.Trim() == "")
                {
                    if (dataFolder != null) configAppConfig.AppSettings.Settings.Remove("DataFolder");
                    configAppConfig.AppSettings.Settings.Add("DataFolder", constDataFolder);
                    configAppConfig.Save(ConfigurationSaveMode.Modified);
                    dataFolder = constDataFolder;
                }
                else
                {
                    if (!dataFolder.EndsWith(@"\")) dataFolder += @"\";
                }

                scriptFolder = appSettings.Get("ScriptFolder");
                if (scriptFolder == null || scriptFolder.Trim() == "")
                {
                    if (scriptFolder != null) configAppConfig.AppSettings.Settings.Remove("ScriptFolder");
                    configAppConfig.AppSettings.Settings.Add("ScriptFolder", cnstScriptFolder);
                    configAppConfig.Save(ConfigurationSaveMode.Modified);
                    scriptFolder = cnstScriptFolder;
                }
                else
                {
                    if (!scriptFolder.EndsWith(@"\")) scriptFolder += @"\";
                }

                // Without these two files nothing can run, so they are reported rather than
                // defaulted.
                siteInfoFile = appSettings.Get("SiteInfo");  //there are no defaults for these two files
                if (siteInfoFile == null || siteInfoFile.Trim() == "")
                {
                    configResult = "Unable to find SiteInfo setting in application configuration";
                }

               siteTableFile = appSettings.Get("SiteTable");
                if (siteTableFile == null || siteTableFile.Trim() == "")
                {
                     // If both settings are missing, this message replaces the SiteInfo one, so
                     // only the last is reported.
                     configResult = "Unable to find SiteTable setting in application configuration";
                }
            }
            catch (ConfigurationErrorsException cfgErr)
            {
                // Only configuration errors are caught. Any other exception here ends the program.
                configResult = cfgErr.Message;  //possibly the config file is missing or malformed
            }
            return configResult;
        }

        /// <summary>
        /// This builds dicSites. It returns false on an empty table, an unreadable info file or a
        /// malformed line. A malformed line is logged and reading goes on.
        /// </summary>
        static bool fnGetSites()  //load previously set site info as well as get the current site table
        {
            bool boolOK = true;  //problem with this method would raise error, so boolean OK here is not necessary
            string[] tsvLine;
            udSite udSiteRec;

            try  //still some [site specific] issue here, but rare
            {
                siteTbl = new SiteTable(siteTableFile);  //all sites
                IList keyList = siteTbl.Sites.GetKeyList(); //this is global keys, therefore it will include DOD sites

                    //using all sites in local site table, just built
                if (keyList.Count == 0) //consider sites are not available - this could happen if sites table is empty on sftp folder, or mod is set wrong
                {
                    errMsg = "List of VistA sites is empty";
                    fnLogEntry(logFile, errMsg, entryTypes.Error);
                    System.Diagnostics.Debug.Print(errMsg);
                    boolOK = false;
                }
                else
                {
                    //overall plan is to pull most current data from each known site 
                    //while keeping track of new and unavailable sites with statuses
                    if (File.Exists(siteInfoFile))
                    {
                        StreamReader srStream = null;
                        try
                        {
                            srStream = new StreamReader(siteInfoFile);
                            while (!srStream.EndOfStream)  //make the list based on site info file; include new sites, remove any unwanted; set proper status
                            {
                                string strLine = srStream.ReadLine();
                                tsvLine = strLine.Split('\t');
                                // Fewer than three tab fields cannot supply the ID and both last
                                // dates.
                                if (tsvLine.Count() < 3)
                                {
                                    boolOK = false;
                                    errMsg = "Malformed site info file " + siteInfoFile;
                                    fnLogEntry(logFile, errMsg, entryTypes.Error);
                                    System.Diagnostics.Debug.Print(errMsg);
                                }
                                else
                                {
                                    if (tsvLine[0] != "Site_ID") //header
                                    {
                                        if (!dicSites.ContainsKey(tsvLine[0])) //first group of sites from info file; could probably skip the check
                                        {
                                            udSiteRec.ID = tsvLine[0];
                                            // A site in the file but no longer in the table
                                            // becomes Removed. It is then skipped by the pull and
                                            // left out when the file is saved.
                                            if (keyList.Contains(tsvLine[0]))
                                            {
                                                udSiteRec.siteStatus = status.Present;
                                                udSiteRec.City = fnGetSiteCityOrState(siteTbl.getSite(tsvLine[0]).Name, nameParts.City);
                                                udSiteRec.State = fnGetSiteCityOrState(siteTbl.getSite(tsvLine[0]).Name, nameParts.State);
                                            }
                                            else
                                            {
                                                udSiteRec.siteStatus = status.Removed;
                                                //site status overrides... removed sites would not use the following
                                                udSiteRec.City = "";
                                                udSiteRec.State = "";
                                            }
                                            udSiteRec.lastNew = tsvLine[1];
                                            udSiteRec.lastUpdated = tsvLine[2];
                                            udSiteRec.newCount = "";
                                            udSiteRec.updatedCount = "";
                                            dicSites.Add(udSiteRec.ID, udSiteRec);
                                        }
                                    }
                                }
                            }
                            //only after the whole file is read: table sites that it does not name are added
                            for (int ikey = 0; ikey < keyList.Count; ikey++)
                            {
                                if (!dicSites.ContainsKey(keyList[ikey].ToString())) //first, check if its already included 
                                {
                                    udSiteRec.ID = keyList[ikey].ToString();
                                    udSiteRec.City = fnGetSiteCityOrState(siteTbl.getSite(keyList[ikey].ToString()).Name, nameParts.City);
                                    udSiteRec.State = fnGetSiteCityOrState(siteTbl.getSite(keyList[ikey].ToString()).Name, nameParts.State);
                                    udSiteRec.siteStatus = status.Added;
                                    udSiteRec.lastNew = "";  //data not known for it
                                    udSiteRec.lastUpdated = "";
                                    udSiteRec.newCount = "";
                                    udSiteRec.updatedCount = "";
                                    //check again before adding
                                    if (!dicSites.ContainsKey(udSiteRec.ID)) dicSites.Add(udSiteRec.ID, udSiteRec);
                                }
                            }
                            srStream.Close();
                        }
                        catch (Exception ex)
                        {
                            if (srStream != null) srStream.Close();
                            boolOK = false;
                            errMsg = "Unable to read site info file " + siteInfoFile + ex.ToString();
                            fnLogEntry(logFile, errMsg, entryTypes.Error);
                            System.Diagnostics.Debug.Print(errMsg);
                        }
                    }
                    else  //create new dictionary with all local known sites; set proper status
                    {
                        // Without an info file, every table site starts as Added. City and state
                        // stay empty here, so file names carry only the ID and the report shows
                        // "No city info".
                        for (int ikey = 0; ikey < keyList.Count; ikey++)
                        {
                            udSiteRec.ID = keyList[ikey].ToString();
                            udSiteRec.City = "";
                            udSiteRec.State = "";
                            udSiteRec.siteStatus = status.Added;
                            udSiteRec.lastNew = "";  //not known
                            udSiteRec.lastUpdated = "";
                            udSiteRec.newCount = "";
                            udSiteRec.updatedCount = "";
                            if (!dicSites.ContainsKey(udSiteRec.ID)) dicSites.Add(udSiteRec.ID, udSiteRec);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                boolOK = false;
                errMsg = "Unable to read list of VistA sites (" + ex.ToString() + ")";
                fnLogEntry(logFile, errMsg, entryTypes.Error);
                System.Diagnostics.Debug.Print(errMsg);
            }
            return boolOK;
        }

        /// <summary>
        /// This pulls new records, then updated records. If the new pull fails, nothing is written
        /// back, so both old dates are kept for the next run.
        /// </summary>
        static bool fnGetAbstracts(string siteID) //see if abstracts are updated on jlv
        {
            bool boolOK = true;
            udSite udSiteRec;
            string extractCountNew, extractCountUpdated, extractResult;
            string NEW_START_DATE, UPDATED_START_DATE;

            procName = "fnGetAbstracts";

            boolOK = true;
            if (dicSites.TryGetValue(siteID, out udSiteRec)) //site must exist among existing sites in the dictionary
            {
                if (udSiteRec.siteStatus != status.Removed)
                {
                    // Added sites have no history, so they start from yesterday. That covers a
                    // single day, since the end date is also yesterday.
                    if (udSiteRec.siteStatus == status.Added)
                    {
                        NEW_START_DATE = DateTime.Today.AddDays(-1).ToShortDateString();
                        UPDATED_START_DATE = DateTime.Today.AddDays(-1).ToShortDateString();
                    }
                    else
                    {
                        // These are strings from ToShortDateString, which fnExtractData parses
                        // back, so the machine's date culture must not change between runs.
                        NEW_START_DATE = udSiteRec.lastNew;
                        UPDATED_START_DATE = udSiteRec.lastUpdated;
                    }

                    extractResult = fnExtractData(siteID, udSiteRec.City, udSiteRec.State, 
                        NEW_START_DATE, type.New, out extractCountNew);

                    if (extractResult == "")
                    {
                        udSiteRec.newCount = extractCountNew;
                        // Today becomes the next start. Because the end date is yesterday, the
                        // next run's range begins where this one stopped, with no gap.
                        udSiteRec.lastNew = DateTime.Today.ToShortDateString();

                        extractResult = fnExtractData(siteID, udSiteRec.City, udSiteRec.State,
                            UPDATED_START_DATE, type.Updated, out extractCountUpdated);
                        if (extractResult == "")
                        {
                            udSiteRec.updatedCount = extractCountUpdated;
                            udSiteRec.lastUpdated = DateTime.Today.ToShortDateString();
                        }
                        else  //problem retrieving updated site records
                        {
                            boolOK = false;
                            fnLogEntry(logFile, extractResult, entryTypes.Error);
                            System.Diagnostics.Debug.Print(extractResult); //error details are reported by fnExtractData

                        }
                        // This writes the changed struct copy back. It happens even if the updated
                        // pull failed, so lastNew moves on while lastUpdated keeps its old date.
                        dicSites.Remove(siteID);
                        dicSites.Add(siteID, udSiteRec);
                    }
                    else  //error retrieving new records
                    {
                        boolOK = false;
                        fnLogEntry(logFile, extractResult, entryTypes.Error);
                        System.Diagnostics.Debug.Print(extractResult); //error details are reported by fnExtractData
                    }
                }
            }
            else  //this must not happen since dictionary was built from sites table
            {
                boolOK = false;
                errMsg = procName + ": Requested site ID " + siteID + " is not present among available sites";
                fnLogEntry(logFile, errMsg, entryTypes.Error);
                System.Diagnostics.Debug.Print(errMsg);
            }
            return boolOK;
        }

        //Log entry function overloads
        static string fnLogEntry(string logFile, string entryText)
        {
            return fnFileEntry(logFile, entryText, entryTypes.Blank, true);
        }
        static string fnLogEntry(string logFile, string entryText, entryTypes entryType)
        {
            return fnFileEntry(logFile, entryText, entryType, false);
        }
        /// <summary>
        /// This creates the file or appends to it. I/O errors are returned as text and never
        /// thrown, so logging cannot stop the job.
        /// </summary>
        static string fnFileEntry(string logFile, string entryText, entryTypes entryType, bool supressDateTime)
        {
            string fnResult = "";
            StreamWriter streamLog;
            string entryPrefix = ""; //date and time of entry, followd with entry type text
            streamLog = null;
            if (!File.Exists(logFile))
            {
                try
                {
                    streamLog = File.CreateText(logFile);
                }
                catch (Exception ex)
                {
                    fnResult = ex.Message;
                }
            }
            else
            {
                try
                {
                    streamLog = File.AppendText(logFile);
                }
                catch (Exception ex)
                {
                    fnResult = ex.Message;
                }
            }
            if (streamLog != null)
            {
                // Formats: "time [ERROR]: text", "time: text" for Blank, or plain text when the
                // time is suppressed with Blank.
                if (!supressDateTime) entryPrefix += System.DateTime.Now.ToString();
                if (entryType == entryTypes.Blank)
                {
                    if (entryPrefix != "") entryPrefix += ": "; //remove colon when not all three components exist in entry
                }
                else
                    entryPrefix += " [" + entryType.ToString().ToUpper() + "]: ";
                try
                {
                    streamLog.WriteLine(entryPrefix + entryText);
                }
                catch (Exception ex)
                {
                    fnResult = ex.Message;
                }
                finally
                {
                    try
                    {
                        streamLog.Flush();
                        streamLog.Close();
                    }
                    catch (Exception ex)
                    {
                        fnResult = ex.Message;
                    }
                }
            }
            return fnResult;
        }


        /// <summary>
        /// This returns an empty string on success or when the pull was skipped. recCount is "-1"
        /// when skipped, or the number of lines written.
        /// </summary>
        static string fnExtractData(string siteID, string siteCity, string siteState, string startDate, type extractType, out string recCount)
        {
            //currently, it calibrates end date to always retrieve an inclusive presentation, ignoring ISO messaging guidelines
            //just want to display the actual data entry dates including it, as discussed... fixing this should not affect anything significanly
            //just in formatting the data output as per guidelines
            DateTime iniDate = default(DateTime);
            string extractResult;
            string traxFileName;
            recCount = "";

            string extractType_NEW_UPDATED = "";
            if (extractType == type.New)
            {
                extractType_NEW_UPDATED = "NEW";
            }
            else
            {
                extractType_NEW_UPDATED = "UPDATED";
            }
            extractResult = "";

            if (!dicSites.ContainsKey(siteID))
            {
                extractResult = "Requested site ID " + siteID + " is not present among available sites";
                Debug.Print(extractResult);
            }

           //double check parameters...
            if (extractResult == "") 
            {
                if (!DateTime.TryParse(startDate, out iniDate)) //see if conversion is possible first
                {
                    extractResult = "Invalid start date " + startDate + " specified for retrieval of " + extractType_NEW_UPDATED + " abstracts from site ID " + siteID;
                    Debug.Print(extractResult);
                }
                else  //date conversion is possible
                {
                    // The start date is compared with today. A stored date of today means this run
                    // already happened today.
                    int DateDiff = fnDayDiff(iniDate, DateTime.Today);
                    if (DateDiff == 0) //dates are still valid, but today indicates pull was already executed by another client today already
                    {
                        // The result stays empty, so the caller counts this as success and keeps
                        // today as the last date.
                        recCount = "-1"; //no attempt, the process is launched twice in the day...
                    }
                    else  //today is ok
                    {
                        if (DateDiff < 0)
                        {
                            extractResult = "Future date " + startDate + " cannot be used as start date for retrieval of " + extractType_NEW_UPDATED + " abstracts from site ID " + siteID;
                            Debug.Print(extractResult);
                        }
                        //else date is in the past
                    }
                }
            }
            // This parses again because iniDate is needed below for the file name.
            if (DateTime.TryParse(startDate, out iniDate)  && extractResult == "" && recCount != "-1") 
            {
                // The end is always yesterday, so today's entries wait for the next run.
                DateTime lastDate = DateTime.Today.AddDays(-1);

                string endDate = lastDate.ToShortDateString(); //this could differ when scheduling process instead of manually launching it; particularly it will retrieve data for a week 
                ConnectionApi api = null;
                try
                {
                    Site site = (Site)(siteTbl.Sites[siteID]);
                    DataSource DataSrc = site.getDataSourceByModality("HIS");

                    User workUser = new User();
                    workUser.Name = new PersonName("DEPARTMENT OF DEFENSE,USER");
                    //following formatting is legacy to DAS database... front end applications should support another synch facility
                    workUser.LogonSiteId = new KeyValuePair<string, string>("200", "DoD");  
                    workUser.LogonSiteUid = "31066";
                    workUser.SSN = new SocSecNum("123456789");
                    workUser.PermissionString = "ONC RPC BROKER";

                    api = new ConnectionApi(DataSrc);
                    api.connect();

                    UserApi userApi = new UserApi();
                    string result = userApi.visit(api.MdoConnection, workUser, workUser.PermissionString, true);
                    VistaConnection vcxn = (VistaConnection)api.MdoConnection;
                    if (vcxn.IsConnected)
                    {
                        RegistriesApi registriesApi = new RegistriesApi();

                        // The extract type goes over as "1" or "2", taken from the enum values.
                        OncologyExtract records = registriesApi.getOncologyExtract(vcxn, startDate, endDate, ((int)extractType).ToString()); //records is vector of text
                        recCount = (records.Text.Count()).ToString();

                        // No file is written when there are no records, but the count "0" is still
                        // reported and the dates still advance.
                        if (records.Text.Count() != 0)
                        {
                            traxFileName = dataFolder + siteID + "_";
                            if (siteCity.Trim() != "") traxFileName += siteCity.Trim().Replace(' ','_') + "_";
                            if (siteState.Trim() != "") traxFileName += siteState.Trim().Replace(' ','_') + "_";
                            
                            // For example, site "500" in "Tampa, FL", New, gives
                            // "500_Tampa_FL_N_<start yyMMdd>_<end yyMMdd>". Substring gives "N" or
                            // "U".
                            traxFileName += extractType_NEW_UPDATED.Substring(0, 1) + "_" + iniDate.ToString("yyMMdd")
                                + "_" + lastDate.ToString("yyMMdd"); //append dates the _Y/_C and _E indicators are added in VBS

                            // A file with the same name is overwritten. A same-day rerun cannot
                            // reach this point because of the "-1" check above.
                            using (StreamWriter writerRecs = new StreamWriter(traxFileName)) //no end of line, so need to move the file in case of problem
                            {
                                for (int irow = 0; irow < records.Text.Count(); irow++)
                                {
                                    writerRecs.WriteLine(records.Text[irow]);
                                    Console.WriteLine(records.Text[irow].Length);
                                }
                                writerRecs.Flush();
                                writerRecs.Close();
                            }
                        }
                        
                        api.disconnect();
                    }
                    else
                    {
                        extractResult = "Unable to establish connection to site " + siteID;
                        Debug.Print(extractResult);
                    }                     
                }
                catch (Exception ex)
                {
                    if (api != null && api.MdoConnection.IsConnected) api.disconnect();
                    extractResult = "Unable to extract data from site ID " + siteID + " (" + ex.Message + ")";
                    Debug.Print(extractResult);
                }
            }

            return extractResult;
        }


        /// <summary>
        /// For example: "\tSite 500:\tNew - 3 extracted on &lt;today&gt;\tUpdated - Unable to
        /// retrieve on &lt;today&gt;\t(Tampa, FL)".
        /// </summary>
        static string fnReportSite(string siteID) //reports latest and retrieved counts with site name and details
        {
            string rptText = "\tSite " + siteID + ":\t";
            udSite udSiteRec;
            
            if (dicSites.TryGetValue(siteID, out udSiteRec))
            {
                if (udSiteRec.siteStatus == status.Removed)
                {
                    rptText += "No longer available";
                }
                else
                {
                    rptText += "New - ";
                    // An empty count covers both a failed pull and a pull that was never reached
                    // after an earlier failure.
                    if (udSiteRec.newCount == "")
                    {
                        rptText += "Unable to retrieve on " + System.DateTime.Today.ToShortDateString();
                    }
                    else if (udSiteRec.newCount == "-1") //flag indicating the site was already covered today
                    {
                        rptText += "Already retrieved on " + System.DateTime.Today.ToShortDateString();
                    }
                    else
                    {
                        rptText += udSiteRec.newCount + " extracted on ";
                        rptText += System.DateTime.Today.ToShortDateString();
                    }

                    rptText += "\tUpdated - ";
                    if (udSiteRec.updatedCount == "")
                    {
                        rptText += "Unable to retrieve on " + System.DateTime.Today.ToShortDateString();
                    }
                    else if (udSiteRec.updatedCount == "-1") //flag indicating the site was already covered today
                    {
                        rptText += "Already retrieved on " + System.DateTime.Today.ToShortDateString();
                    }
                    else
                    {
                        rptText += udSiteRec.updatedCount + " extracted on ";
                        rptText += System.DateTime.Today.ToShortDateString();
                    }

                    if (udSiteRec.City == "")
                    {
                        rptText += "\t(No city info, ";
                    }
                    else
                    {
                        rptText += "\t(" + udSiteRec.City + ", ";
                    }
                    if (udSiteRec.State == "")
                    {
                        rptText += "No state info)";
                    }
                    else
                    {
                        rptText += udSiteRec.State + ")";
                    }
                }
            }
            else
            {
                rptText += "No site information";
            }
            return rptText;
        }
    }
}
