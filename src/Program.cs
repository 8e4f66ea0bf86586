/*
 * Runs a Windows service that launches the Sc_OnlineSync executable on a timer and retunes that
 * timer from the database. Main reads registry and app settings, arms a timer at a start delay,
 * then hands control to the service host. Each tick kills leftover Sc_OnlineSync processes, runs a
 * new one and waits for it to exit. While the start delay is still in force, a tick then calls
 * SetNewTimerMinutes, which looks up this machine's workstation row and, if this machine is the
 * one marked as running the sync, switches the interval to the location's sync frequency. Most
 * failures are first recorded as failed session rows by PopulateOnlineSyncSessionLog and then
 * written to the debug files.
 */
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Data.Odbc;
using VS_WebFramework;


namespace WelmeLin
{
    static class Program
    {

        /// <summary>
        /// These fields are set once by ReadConfigValues before the timer is created; ticks and
        /// queries only read them afterwards.
        /// </summary>
        static string _installdir;
        static string _staffcomini;
        static string _userrootdir;
        static string _staffcomdsn;
        static string _onlinesync_exe_filename;
        static string _workstationname;
        /// <summary>
        /// True while the timer still uses the START_DELAY_MINUTES interval; each finished tick
        /// calls SetNewTimerMinutes until it applies the database frequency and clears this.
        /// </summary>
        static bool defaultTimerSet = false;
        /// <summary>
        /// 1 while a tick runs, so that ticks never overlap.
        /// </summary>
        static int tickRunning = 0;
        /// <summary>
        /// Appended after "DSN=" plus the configured DSN name to form every ODBC connection string
        /// in this class, so it must begin with the separating semicolon.
        /// </summary>
        static string staffcomlogincredentails = ";uid=staffcom_app_user;pwd=<password>";

        /// <summary>
        /// Shared by every query; after Start, queries run only on timer ticks, which tickRunning
        /// keeps from overlapping.
        /// </summary>
        static LFIDBConnection DBConnection = new LFIDBConnection();
        static WELRETROWebServices Services = new WELRETROWebServices();
        /// <summary>
        /// Created by Start; its Elapsed handler is the only place the sync runs, and
        /// SetNewTimerMinutes changes its interval in place.
        /// </summary>
        static System.Timers.Timer _timer;

        static void Main()
        {
            // Start runs before the service host takes over, so config is read and the timer armed
            // in the process itself; the service's OnStart only logs.
            Start();
            // Blocks until the service stops.
            ServiceBase.Run(new ServiceBase[] { new WelmeLin() });
        }

        static void Start()
        {
                ReadConfigValues();

                defaultTimerSet = true;

                // Minutes from app settings are converted to milliseconds: a setting of 5 gives 5
                // * 60 * 1000 = 300000. A missing setting converts to 0, and a zero interval makes
                // the Timer constructor throw.
                _timer = new System.Timers.Timer(Convert.ToInt32(ConfigurationSettings.AppSettings["START_DELAY_MINUTES"]) * 60 * 1000);
                _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
                _timer.Enabled = true;

                Services.CreateDebugFiles("Initial Timer Set to " + ConfigurationSettings.AppSettings["START_DELAY_MINUTES"] + " Minutes\r\n", true);
          

        }

  

        /// <summary>
        /// Elapsed fires on a thread-pool thread. AutoReset stays true, so the next tick can come
        /// while a long sync is still waiting here; that tick does nothing.
        /// </summary>
        static void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that comes while the last one still runs leaves its sync alone.
            if (Interlocked.Exchange(ref tickRunning, 1) == 1)
                return;
            // The early return sits outside this try, so a skipped tick never reaches the finally
            // and cannot clear the flag that the running tick owns.
            try
            {
                // Stays empty unless launching or waiting throws; the later steps branch on its
                // length.
                string errormessage = "";
                Services.CreateDebugFiles("At " + DateTime.Now.ToString() + " Called Online Sync EXE File : " + _onlinesync_exe_filename + "\r\n", true);


                Process proc = new Process();

                try
                {
                    //Kill any Crashed Processes
                    foreach (Process _proc in Process.GetProcessesByName("Sc_OnlineSync"))
                    {
                        // Any Sc_OnlineSync process already running is killed before a new one
                        // starts, so this tick's launch does not run beside an older copy.
                        _proc.Kill();
                        _proc.Dispose();
                    }

                    proc.StartInfo.CreateNoWindow = false;
                    // With UseShellExecute false, FileName is started directly as an executable
                    // path.
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.FileName = _onlinesync_exe_filename;

                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                    // The child receives two arguments: the literal Y and the configured DSN name.
                    proc.StartInfo.Arguments = "Y" + " " + _staffcomdsn;
                    proc.Start();

                    // Blocks this thread-pool thread until the sync exits; ticks arriving
                    // meanwhile return at the guard.
                    proc.WaitForExit();
                }
                catch (Exception err)
                {
                    errormessage = err.Message;
                }


                if (errormessage.Length == 0 && !proc.HasExited)
                {
                    proc.Kill();
                }
                // Disposed in every case, including when Start threw before the process ran.
                proc.Dispose();

                if (errormessage.Length != 0)
                {
                    Services.CreateDebugFiles(errormessage, true);
                }


                // Retuning runs after the sync finishes, so the first database lookup happens one
                // start delay plus one sync run after launch.
                if (defaultTimerSet)
                    SetNewTimerMinutes();
            }
            finally
            {
                // Cleared in finally so an exception in the sync or the retune cannot leave every
                // later tick skipped.
                tickRunning = 0;
            }
        }


        /// <summary>
        /// Reads this machine's workstation row and switches the timer to the location's sync
        /// frequency only when this machine is the single workstation marked as running the sync.
        /// </summary>
        static void SetNewTimerMinutes()
        {
            DataSet WorkstationDataSet = new DataSet();

            // Returns one row per matching workstation: the application mode, how many
            // workstations at the same corp and location are marked online_sync_service_installed
            // = 'Y', the name of the marked one or '' if none, the corp and location codes, and
            // the sync frequency with null read as 0. Single quotes in the machine name are
            // doubled for the string literal.
            string sqlstmt = "Select system_configuration.application_mode as ApplicationMode, " +
                "   (Select count(*) from workstations     where workstations.corp_code = system_configuration.corp_code       and workstations.loc_code =system_configuration.loc_code       and online_sync_service_installed = 'Y') as TotalWorkstationsInstalled, " +
                "   Isnull((Select sub.computer_name               from workstations sub             where sub.corp_code = workstations.corp_code              and sub.loc_code = workstations.loc_code              and sub.online_sync_service_installed = 'Y'), '') as OnlineServiceWorkstationName, " +
                " location_info.corp_code as CorpCode, location_info.loc_code as LocCode, " +
                "   Isnull(online_sync_frequency, 0) as OnlineSyncFrequency  from workstations, system_configuration, location_info " +
                "where system_configuration.corp_code = workstations.corp_code " +
                "and system_configuration.loc_code = workstations.loc_code " +
                "and system_configuration.corp_code = location_info.corp_code " +
                "and system_configuration.loc_code = location_info.loc_code " +
                "and computer_name = '" + (_workstationname ?? "").Replace("'", "''") + "'";



            // ExecuteSEL fills the passed DataSet; the checks below treat no tables or no rows as
            // a failed query.
            DBConnection.ExecuteSEL(WorkstationDataSet, sqlstmt, "DSN=" + _staffcomdsn + staffcomlogincredentails);
            if (WorkstationDataSet == null)
            {
                Services.CreateDebugFiles(PopulateOnlineSyncSessionLog("Not able to Query System Configuration in DSN : " + _staffcomdsn), true);
                return;
            }
            else if (WorkstationDataSet != null && WorkstationDataSet.Tables.Count == 0)
            {

                Services.CreateDebugFiles(PopulateOnlineSyncSessionLog("Not able to Query System Configuration in DSN : " + _staffcomdsn), true);
                return;
            }
            else if (WorkstationDataSet.Tables[0].Rows.Count == 0)
            {
                Services.CreateDebugFiles(PopulateOnlineSyncSessionLog("Not able to Query System Configuration in DSN : " + _staffcomdsn), true);
                return;
            }
            else if (WorkstationDataSet.Tables[0].Rows[0]["OnlineServiceWorkstationName"].ToString().Length == 0)
            {
                Services.CreateDebugFiles(PopulateOnlineSyncSessionLog("None of the Workstation marked as Online Synchronization service installed."), true);
                return;
            }
            else if (WorkstationDataSet.Tables[0].Rows[0]["OnlineServiceWorkstationName"].ToString().ToUpper() != _workstationname.ToUpper())
            {
                // A different machine holds the sync (names compared upper-cased), so this one
                // keeps its start-delay interval and returns without logging; defaultTimerSet
                // stays true and the lookup repeats after every tick.
                return;
            }
            else if (Convert.ToInt32(WorkstationDataSet.Tables[0].Rows[0]["TotalWorkstationsInstalled"]) > 1)
            {

                // Checked only after this machine matched, so a machine that is not the marked one
                // never logs this; with a count of 2 the interval is left unchanged and the check
                // repeats next tick.
                Services.CreateDebugFiles(PopulateOnlineSyncSessionLog("Online Synchronization service installed in more than one workstation and cannot continue."), true);
                return;
            }

            // Frequency in minutes; 15 becomes an interval of 15 * 60 * 1000 = 900000 ms below.
            int _onlinesyncfrequencyminutes = Convert.ToInt32(WorkstationDataSet.Tables[0].Rows[0]["OnlineSyncFrequency"]);

            Services.CreateDebugFiles("Corp Code : " + WorkstationDataSet.Tables[0].Rows[0]["CorpCode"].ToString() + "\r\nLoc Code : " + WorkstationDataSet.Tables[0].Rows[0]["LocCode"].ToString() + "\r\nOnline Frequency Minutes : " + _onlinesyncfrequencyminutes.ToString() + "\r\n\r\n", true);

            if (_onlinesyncfrequencyminutes == 0)
            {
                // A zero frequency keeps the start-delay interval and leaves defaultTimerSet true,
                // so the lookup is retried after the next sync.
                Services.CreateDebugFiles(PopulateOnlineSyncSessionLog("Online Synchronization Frequency Minutes is set to Zero in Location."), true);
                return;
            }

            // Stopping, changing Interval and starting again makes the new countdown begin now.
            _timer.Stop();
            _timer.Interval = _onlinesyncfrequencyminutes * 60 * 1000;
            _timer.Start();

            // Once this is cleared, later ticks no longer query the database, so a frequency
            // changed there takes effect only after the process restarts.
            defaultTimerSet = false;
        }



        /// <summary>
        /// Loads the install paths from the registry, the DSN from app settings and the machine
        /// name, then builds the Sc_OnlineSync path.
        /// </summary>
        static void ReadConfigValues()
        {
            // The Wow6432Node key is tried first, and the plain key is used only when it is
            // absent.
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Labor Finders\\StaffCom");
            if (regkey == null)
            {
                //For 32 bit machine
                regkey = Registry.LocalMachine.OpenSubKey("Software\\Labor Finders\\StaffCom");
            }

            _userrootdir = regkey.GetValue("UserRootDir").ToString();
            _installdir = regkey.GetValue("InstallDir").ToString();

            _staffcomdsn = ConfigurationSettings.AppSettings["StaffComDSN"];

            // Compared with workstations.computer_name in SetNewTimerMinutes.
            _workstationname = Environment.MachineName;

            // With a trailing backslash, an install dir of D:\App\ gives
            // D:\App\bin\staffcom\Sc_OnlineSync.exe.
            if (_installdir[_installdir.Length - 1] != '\\')
            { _onlinesync_exe_filename = _installdir + "\\\\bin\\\\staffcom\\\\Sc_OnlineSync.exe"; }
            else { _onlinesync_exe_filename = _installdir + "bin\\staffcom\\Sc_OnlineSync.exe"; }


            // A missing executable is logged and skips the settings summary, but the fields stay
            // set and Start still arms the timer.
            if (!System.IO.File.Exists(_onlinesync_exe_filename))
            {
                Services.CreateDebugFiles(PopulateOnlineSyncSessionLog("Online Synchronization EXE does not exist in [" + _onlinesync_exe_filename + "]."), true);

                return;
            }

            Services.CreateDebugFiles("StaffCom Installed Directory : " + _installdir + "\r\n\r\nOnline Sync Exe will be called : " + _onlinesync_exe_filename + "\r\nStaffCom DSN : " + _staffcomdsn + "\r\nWorkstation Name : " + _workstationname + "\r\n\r\n", true);

        }



        /// <summary>
        /// Records a failed sync session for the first system_configuration row and returns the
        /// text the caller should log: the given message when both inserts succeed, otherwise the
        /// query, database or exception message that stopped it.
        /// </summary>
        static string PopulateOnlineSyncSessionLog(string errormessage)
        {
            try
            {
                string sqlstmt = "";
                string _corpcode = "";
                string _loccode = "";
                string _sessionlogid = "";
                string _onboardingportalappid = "";



                DataSet _dataset = new DataSet();
                DataSet _newdataset = new DataSet();

                // Takes only the first configuration row, with the onboarding portal app id
                // fetched beside it.
                sqlstmt = "select top 1 corp_code,loc_code,(select onboarding_portal_app_id from welretro_configuration) as OnboardingPortalAppId from system_configuration";

                DBConnection.ExecuteSEL(_dataset, sqlstmt, "DSN=" + _staffcomdsn + staffcomlogincredentails);
                if (_dataset == null)
                {
                    return ("Error querying corp and loc code in DSN : " + _staffcomdsn);
                }
                else if (_dataset.Tables.Count == 0)
                {
                    return ("Error querying corp and loc code in DSN : " + _staffcomdsn);
                }
                else if (_dataset.Tables[0].Rows.Count == 0)
                {
                    return ("Error querying corp and loc code in DSN : " + _staffcomdsn);
                }

                _corpcode = _dataset.Tables[0].Rows[0]["corp_code"].ToString();
                _loccode = _dataset.Tables[0].Rows[0]["loc_code"].ToString();
                _onboardingportalappid = _dataset.Tables[0].Rows[0]["OnboardingPortalAppId"].ToString();

                //Get Primary Key for Session Log ID  
                sqlstmt = "select sf_CreateUniqueIdentifier(" + _corpcode + "," + _loccode + ", sf_getSequence('online_sync_session_log_id', " + _corpcode + "," + _loccode + ")) as SessionLogId from dummy";
                // The session id comes from database functions keyed by the corp and location
                // codes and the online_sync_session_log_id sequence; the codes are inserted
                // unquoted.
                DBConnection.ExecuteSEL(_newdataset, sqlstmt, "DSN=" + _staffcomdsn + staffcomlogincredentails);
                if (_newdataset == null)
                {
                    return ("Error getting primary key for session Log Id in DSN : " + _staffcomdsn);
                }
                else if (_newdataset.Tables.Count == 0)
                {
                    return ("Error getting primary key for session Log Id in DSN : " + _staffcomdsn);
                }
                else if (_newdataset.Tables[0].Rows.Count == 0)
                {
                    return ("Error getting primary key for session Log Id in DSN : " + _staffcomdsn);
                }

                _sessionlogid = _newdataset.Tables[0].Rows[0]["SessionLogId"].ToString();


                // The header row gets the same formatted timestamp from Services for both start
                // and end, marking a session that ended as soon as it began.
                sqlstmt = "Insert into ONLINE_SYNC_SESSION_LOG "
                + " (online_sync_session_log_id, corp_code, loc_code, start_time, end_time) values "
                + " ('" + _sessionlogid + "'," + _corpcode + "," + _loccode + ",'" + Services.GetDateTimeCompatibletoISQL() + "','" + Services.GetDateTimeCompatibletoISQL() + "')";


                // A non-empty result from ExecuteCommand is returned instead of the caller's
                // message, and the detail row is then not written.
                string errmessage = DBConnection.ExecuteCommand(sqlstmt, "DSN=" + _staffcomdsn + staffcomlogincredentails);
                if (errmessage.Length != 0)
                    return errmessage;

                // The detail row has status 'F', record_ind 'M', the portal id unquoted, and the
                // message as session_comments with single quotes doubled.
                sqlstmt = "Insert into ONLINE_SYNC_SESSION_LOG_DETAILS "
                    + "(    online_sync_session_log_detail_id, "
                    + "    online_sync_session_log_id,        "
                    + "    corp_code,                 "
                    + "    loc_code,                  "
                    + "    portal_id,                 "
                    + "    start_time,                "
                    + "    end_time,                  "
                    + "    status_ind,                "
                    + "    session_comments,          "
                    + "    record_ind) "
                    + "Values ( "
                    + "   sf_CreateUniqueIdentifier(" + _corpcode + "," + _loccode + ", sf_getSequence('online_sync_session_log_detail_id', " + _corpcode + "," + _loccode + ")),"
                    + "'" + _sessionlogid + "'," + _corpcode + "," + _loccode + "," + _onboardingportalappid + ",Now(),Now(),'F','" + (errormessage ?? "").Replace("'", "''") + "','M')";


                errmessage = DBConnection.ExecuteCommand(sqlstmt, "DSN=" + _staffcomdsn + staffcomlogincredentails);
                // The caller's message comes back unchanged when both rows are written, so callers
                // pass the result straight to CreateDebugFiles.
                return errmessage.Length != 0 ? errmessage : errormessage;
            }
            catch (Exception err)
            { return err.Message; }
        }

    }
}
