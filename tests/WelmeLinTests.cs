/*
 * Tests the WelmeLin service in two ways: in-process, by reflection on the static members of its
 * Program type, and as a separate mono-service process. Seed resets the StaffCom tables and the
 * debug log. Start invokes Program.Start and then disables the shared static timer, so only
 * explicit calls to _timer_Elapsed tick it. Sql runs positional queries, both for seeding and for
 * assertions. The tests check the timer interval, failed-session rows, debug log text and the file
 * named by SC_ONLINESYNC_CALLS, and Dispose stops the timer after each test.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace WelmeLin.Tests
{
    /// <summary>
    /// Runs under stubs/run.sh, which sets up the registry key, the sync program stand-in and the
    /// StaffCom database. One class, so the tests that share them run one at a time.
    /// </summary>
    public class WelmeLinTests : IDisposable
    {
        /// <summary>
        /// Program is looked up by name, so renaming it makes this null and every reflective call
        /// below throw.
        /// </summary>
        static readonly Type Program = typeof(global::WelmeLin.WelmeLin).Assembly.GetType("WelmeLin.Program");
        /// <summary>
        /// Same path CreateDebugFiles writes to; in-process, the service logs into the test's own
        /// base directory.
        /// </summary>
        static readonly string DebugLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DebugLog.txt");

        static System.Timers.Timer Timer
        {
            // Read on each access rather than cached, so it reflects whatever Program holds at
            // that moment.
            get { return (System.Timers.Timer)Program.GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        static void Call(string method, params object[] args)
        {
            // The target is null because the method is static; exceptions thrown inside arrive
            // wrapped in TargetInvocationException.
            Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        /// <summary>
        /// Runs Start as Main does, with its timer disabled so that only the test ticks.
        /// </summary>
        static void Start()
        {
            Call("Start");
            // Start leaves the timer enabled (the missing-program test asserts this), so it is
            // switched off here to stop real ticks racing the test's own calls; Interval is kept.
            Timer.Enabled = false;
        }

        static int Sql(string sql, params object[] values)
        {
            using (OdbcConnection connection = new OdbcConnection("DSN=StaffCom;uid=staffcom_app_user"))
            using (OdbcCommand command = new OdbcCommand(sql, connection))
            {
                // ODBC markers are positional '?', so the names stay empty and the values must
                // follow the order of the markers.
                foreach (object value in values)
                    command.Parameters.AddWithValue("", value);
                connection.Open();
                // Delete, update and insert give no scalar, so ExecuteScalar's null becomes 0;
                // count(*) queries return their count.
                return Convert.ToInt32(command.ExecuteScalar() ?? 0);
            }
        }

        /// <summary>
        /// Sets the location's frequency and the installed flag of this machine's workstation and
        /// of another one (null: no row), and empties the session log and the debug log.
        /// </summary>
        static void Seed(int frequency, string thisInstalled, string otherInstalled)
        {
            // Detail rows point at log rows through online_sync_session_log_id, so they are
            // removed before the log rows.
            Sql("delete from online_sync_session_log_details");
            Sql("delete from online_sync_session_log");
            Sql("delete from workstations");
            Sql("update location_info set online_sync_frequency = ?", frequency);
            // A null flag means no workstation row at all, which is how the first theory case
            // makes the configuration query fail.
            if (thisInstalled != null)
                Sql("insert into workstations values (1, 1, ?, ?)", Environment.MachineName, thisInstalled);
            if (otherInstalled != null)
                Sql("insert into workstations values (1, 1, ?, ?)", "OTHER-WORKSTATION", otherInstalled);
            // File.Delete does nothing when the file is absent, and clearing it means later
            // Contains checks see only this test's output.
            File.Delete(DebugLog);
        }

        static int FailedSessions(string message)
        {
            // Counts only failed ('F') detail rows with record_ind 'M' and portal_id 7 whose
            // comment matches the message exactly.
            return Sql("select count(*) from online_sync_session_log l join online_sync_session_log_details d " +
                "on d.online_sync_session_log_id = l.online_sync_session_log_id where d.status_ind = 'F' " +
                "and d.record_ind = 'M' and d.portal_id = 7 and d.session_comments = ?", message);
        }

        public void Dispose()
        {
            // The timer is null in tests that never call Start, such as the installer test.
            if (Timer != null)
                Timer.Stop();
        }

        [Fact]
        public void Service_CallsSyncProgramOnTickAndLogsItsRun()
        {
            Seed(5, "Y", null);
            // A fresh folder holding copies of the exe and its config becomes the service's base
            // directory, so its DebugLog.txt and calls file land there.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string log = Path.Combine(dir, "DebugLog.txt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelmeLin.exe"), Path.Combine(dir, "WelmeLin.exe"));
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(dir, "WelmeLin.exe.config"));
            // --no-daemon keeps the service in the foreground so this Process tracks it, and the
            // lock file sits in the private folder.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -d:" + dir + " -l:" + dir + "/lock WelmeLin.exe");
            start.UseShellExecute = false;
            // EnvironmentVariables only applies with UseShellExecute false; the child inherits
            // this value.
            start.EnvironmentVariables["SC_ONLINESYNC_CALLS"] = Path.Combine(dir, "calls");
            using (Process service = Process.Start(start))
            {
                // Polls once a second for up to 150 s, because the first tick waits out the
                // one-minute initial timer before logging the frequency.
                for (int i = 0; i < 150 && !(File.Exists(log) && File.ReadAllText(log).Contains("Online Frequency Minutes")); i++)
                    Thread.Sleep(1000);
                // SIGTERM lets mono-service stop the service normally, which the "Service Stopped
                // at " check relies on.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(30000));
            }

            // Exactly one line means the sync program was called once, with "Y StaffCom".
            Assert.Equal("Y StaffCom\n", File.ReadAllText(Path.Combine(dir, "calls")));
            string text = File.ReadAllText(log);
            foreach (string line in new[] { "StaffCom Installed Directory : ", "Online Sync Exe will be called : ",
                "StaffCom DSN : StaffCom\r\n", "Workstation Name : " + Environment.MachineName, "Initial Timer Set to 1 Minutes",
                "Service Started at ", "Called Online Sync EXE File : ",
                "Corp Code : 1\r\nLoc Code : 1\r\nOnline Frequency Minutes : 5\r\n", "Service Stopped at " })
                Assert.Contains(line, text);
        }

        [Fact]
        public void Installer_RegistersWelmeLinAsLocalSystemWithAutomaticStart()
        {
            // Single throws unless exactly one type carries RunInstaller(true).
            Installer installer = typeof(global::WelmeLin.WelmeLin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller))
                .Select(t => (Installer)Activator.CreateInstance(t)).Single();

            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("WelmeLin", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }

        [Fact]
        public void Tick_AppliesTheLocationFrequency()
        {
            Seed(5, "Y", null);
            Start();
            Call("_timer_Elapsed", null, null);

            // 5 minutes × 60000 ms = 300000.
            Assert.Equal(300000, Timer.Interval);
            Assert.Contains("Corp Code : 1\r\nLoc Code : 1\r\nOnline Frequency Minutes : 5\r\n", File.ReadAllText(DebugLog));
        }

        [Fact]
        public void Tick_WhileTheLastSyncStillRuns_LeavesItAlone()
        {
            Seed(5, "Y", null);
            string calls = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("SC_ONLINESYNC_CALLS", calls);
            Environment.SetEnvironmentVariable("SC_ONLINESYNC_SECONDS", "5");
            try
            {
                Start();
                // The first tick runs on its own thread with SC_ONLINESYNC_SECONDS at 5, and the
                // loop waits up to 10 s for the calls file to show it launched.
                Thread first = new Thread(() => Call("_timer_Elapsed", null, null));
                first.Start();
                for (int i = 0; i < 100 && !File.Exists(calls); i++)
                    Thread.Sleep(100);
                // This second tick comes while the first sync is still running; the single line
                // checked below proves it launched nothing more.
                Call("_timer_Elapsed", null, null);
                first.Join();
            }
            finally
            {
                // Cleared in finally so later tests in this process don't inherit them.
                Environment.SetEnvironmentVariable("SC_ONLINESYNC_CALLS", null);
                Environment.SetEnvironmentVariable("SC_ONLINESYNC_SECONDS", null);
            }

            Assert.Equal("Y StaffCom\n", File.ReadAllText(calls));
            Assert.Equal(300000, Timer.Interval);
        }

        /// <summary>
        /// The last row has this machine at "N" and another at "Y": no message is expected, so no
        /// session rows are written.
        /// </summary>
        [Theory]
        [InlineData(5, null, "Y", "Not able to Query System Configuration in DSN : StaffCom")]
        [InlineData(5, "N", null, "None of the Workstation marked as Online Synchronization service installed.")]
        [InlineData(0, "Y", null, "Online Synchronization Frequency Minutes is set to Zero in Location.")]
        [InlineData(5, "N", "Y", null)]
        public void Tick_FailedCheck_RecordsFailedSessionAndKeepsStartDelay(int frequency, string thisInstalled, string otherInstalled, string message)
        {
            Seed(frequency, thisInstalled, otherInstalled);
            Start();
            Call("_timer_Elapsed", null, null);

            // 60000 is the one-minute start delay, unchanged because the tick failed.
            Assert.Equal(60000, Timer.Interval);
            Assert.Equal(message == null ? 0 : 1, Sql("select count(*) from online_sync_session_log"));
            Assert.Equal(message == null ? 0 : 1, Sql("select count(*) from online_sync_session_log_details"));
            if (message != null)
            {
                Assert.Equal(1, FailedSessions(message));
                Assert.Contains(message, File.ReadAllText(DebugLog));
            }
        }

        [Fact]
        public void Start_WithSyncProgramMissing_RecordsFailedSessionAndSetsTimer()
        {
            Seed(5, "Y", null);
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Opening for write needs rights to the HKLM key that Start reads InstallDir from.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Labor Finders\\StaffCom", true))
            {
                object installdir = key.GetValue("InstallDir");
                key.SetValue("InstallDir", missing);
                try
                {
                    Call("Start");
                }
                finally
                {
                    // Restored in finally so the other tests still find the real install
                    // directory.
                    key.SetValue("InstallDir", installdir);
                }
            }

            Assert.True(Timer.Enabled);
            Assert.Equal(60000, Timer.Interval);
            // In the expected message each path separator appears as two backslashes.
            Assert.Equal(1, FailedSessions("Online Synchronization EXE does not exist in [" + missing + "\\\\bin\\\\staffcom\\\\Sc_OnlineSync.exe]."));
        }
    }
}
