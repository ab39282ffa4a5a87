/*
 * Forwards selected event log entries to a syslog server over UDP, to a daily file and to the
 * console, or, with -i or -u, installs or removes itself as a service. Main reads syretec.ini from
 * the executable's folder into Settings and sets each log's seen count to its current size. Only
 * after that does it subscribe the enabled logs, so only entries written after startup are
 * reported. Each EntryWritten handler rescans its log from the seen count, which StillSeen adjusts
 * for dropped entries, and queues each match with a level code. BackgroundThread takes the queue
 * and picks the output format by that code.
 */
namespace Syretec
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Runs as a Windows service, or as a console app when the session is interactive. EventLog
    /// callbacks fill EventQueue, and one worker thread drains it to syslog, file and console.
    /// </summary>
    public class JalvoLio : ServiceBase
    {
        /// <summary>
        /// Guards every check of, add to and swap of EventQueue; the EntryWritten handlers run on
        /// other threads than BackgroundThread, so no access to the list may skip this lock.
        /// </summary>
        private static object QueueLock = new object();
        private static object EventLock = new object();
        /// <summary>
        /// BackgroundThread replaces this list rather than clearing it, so code must reach the
        /// queue through the field under QueueLock and never keep a reference to an older list.
        /// </summary>
        private static List<Capturedata> EventQueue = new List<Capturedata>();
        private Thread workThread;
        /// <summary>
        /// Holds the executable's folder, then, once Main appends the file name, the full path of
        /// syretec.ini; GetIniValue reads from it, so it must be set before the first GetIniValue
        /// call.
        /// </summary>
        private static String localPath;
        /// <summary>
        /// Set by OnStop and read only at the top of each BackgroundThread pass; nothing sets it
        /// back to false.
        /// </summary>
        private static bool BackgroundThreadStop = false;
        private IContainer components;

        /// <summary>
        /// Win32 call that copies the value of key in section of the INI file at filePath into
        /// retVal, or def when the key is absent, up to size characters.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs twice. From the constructor, Settings still holds its false defaults, so only
        /// ServiceName is set. From Main, after the ini file is read, it subscribes the Security
        /// log if either logon flag is on, and the System and Application logs by their own flags.
        /// Each subscription makes that log raise EntryWritten for new entries.
        /// </summary>
        public void InitializeComponent()
        {
            ServiceName = "JalvoLio";

            if (Settings.b_LoginSuccess || Settings.b_LoginFail)
            {
                EventLog securityLog = new EventLog();
                securityLog.BeginInit();

                securityLog.EnableRaisingEvents = true;
                securityLog.Log = "Security";
                securityLog.EntryWritten += new EntryWrittenEventHandler(this.securityLog_EntryWritten);

                securityLog.EndInit();
            }

            if(Settings.b_Systemmonitoring)
            {
                EventLog systemLog = new EventLog();
                systemLog.BeginInit();

                systemLog.EnableRaisingEvents = true;
                systemLog.Log = "System";
                systemLog.EntryWritten += new EntryWrittenEventHandler(this.systemLog_EntryWritten);


                systemLog.EndInit();
            }

            if (Settings.b_Applicationmonitoring)
            {
                EventLog applicationLog = new EventLog();
                applicationLog.BeginInit();

                applicationLog.EnableRaisingEvents = true;
                applicationLog.Log = "Application";
                applicationLog.EntryWritten += new EntryWrittenEventHandler(this.applicationLog_EntryWritten);


                applicationLog.EndInit();
            }
        }

        /// <summary>
        /// Passes an empty default, so a missing section or key gives an empty string; values are
        /// read into a 255-character buffer. Main compares results with the exact string true, so
        /// True or 1 count as off.
        /// </summary>
        public static string GetIniValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, localPath);
            return temp.ToString();
        }

        /// <summary>
        /// Polls the queue. When it is empty the thread sleeps 250 ms; otherwise it takes the whole
        /// batch in one swap and writes each entry outside the lock, so handlers can keep queuing
        /// while syslog and file writes run. The stop flag is read only at the top of each pass, so
        /// a batch already taken is written in full before the thread ends, and OnStop's Join waits
        /// that long.
        /// </summary>
        public static void BackgroundThread()
        {
            while (!BackgroundThreadStop)
            {
                bool isEmptyQueue = true;

                lock (QueueLock)
                {
                    if (EventQueue.Count != 0) isEmptyQueue = false;
                }

                if (isEmptyQueue)
                {
                    System.Threading.Thread.Sleep(250);
                    continue;
                }

                List<Capturedata> tmpEventQueue;

                lock (QueueLock)
                {
                    // After this swap, handler adds go to the new list, so the list iterated below
                    // is never changed while the foreach runs.
                    tmpEventQueue = EventQueue;
                    EventQueue = new List<Capturedata>();
                }

                foreach (Capturedata WriteData in tmpEventQueue)
                {
                    // 198 and 199 are the internal markers for logon success and logon failure set
                    // by securityLog_EntryWritten. All other levels are system or application
                    // entries.
                    if (WriteData.level == 198 || WriteData.level == 199)
                    {
                        // With reportAllLogons off, a logon is kept only if its full message
                        // contains Settings.Text as an exact, case-sensitive substring; with Text
                        // set to Administrator, a message containing only administrator is
                        // dropped.
                        bool report = false;
                        string AccountName = null;
                        string SourceAddress = null;

                        if (Settings.reportAllLogons == false)
                        {
                            report = WriteData.message.Contains(Settings.Text);
                        }
                        else
                        {
                            report = true;
                        }


                        if (report)
                        {
                            // Splits on CRLF and looks in each line for the account-name and
                            // source-address labels, each in an English and a Korean-language
                            // form; a label not found leaves its variable null.
                            string[] entries = Regex.Split(WriteData.message, "\r\n");

                            // Counts every label hit, not distinct fields, and the scan stops at
                            // the third. If the first three hits are two account-name lines and
                            // one address line, AccountName keeps the later account name and no
                            // further lines are read.
                            int matched = 0;
                            foreach (var item in entries)
                            {
                                // The value is what is left after removing all tabs and then as
                                // many leading characters as the label has: 6 here, 13 for the
                                // English form. For example, a line of tab, Account Name:, two
                                // tabs, bob becomes Account Name:bob and then bob.
                                if (item.TrimStart().StartsWith("계정 이름:"))
                                {
                                    // \t 삭제
                                    string delword1 = item.Replace("\t", "");
                                    // 문자열 삭제
                                    AccountName = delword1.Remove(0, 6);
                                    matched++;
                                }

                                if (item.TrimStart().StartsWith("Account Name:"))
                                {
                                    // \t 삭제
                                    string delword1 = item.Replace("\t", "");
                                    // 문자열 삭제
                                    AccountName = delword1.Remove(0, 13);
                                    matched++;
                                }

                                // Address lines match the label anywhere in the line, but the
                                // value still comes from dropping 11 characters, or 23 for the
                                // English label, after tabs are removed, so the label has to start
                                // the line once tabs are gone.
                                if (item.Contains("원본 네트워크 주소:"))
                                {
                                    // \t 삭제
                                    string delword2 = item.Replace("\t", "");
                                    // 문자열 삭제
                                    SourceAddress = delword2.Remove(0, 11);
                                    matched++;
                                }


                                if (item.Contains("Source Network Address:"))
                                {
                                    // \t 삭제
                                    string delword2 = item.Replace("\t", "");
                                    // 문자열 삭제
                                    SourceAddress = delword2.Remove(0, 23);
                                    matched++;
                                }

                                if (matched == 3)
                                    break;
                            }


                            StringBuilder sb = new StringBuilder();
                            sb.Append("<");
                            sb.Append(WriteData.level);
                            sb.Append(">");
                            sb.Append(" ");
                            sb.Append(SourceAddress);
                            sb.Append(" --> ");
                            sb.Append(AccountName);

                            if (Settings.b_Syslog)
                            {
                                // syslog
                                UdpClient syslogSocket = new UdpClient();
                                // A new UdpClient is made for each message and closed in finally;
                                // the text goes as UTF-8 to Syslogip on port 514, the standard
                                // syslog UDP port. A SocketException becomes a warning in the
                                // Application log, and the file and console outputs below still
                                // run.
                                try
                                {
                                    byte[] syslogData = Encoding.UTF8.GetBytes(sb.ToString());
                                    syslogSocket.Send(syslogData, syslogData.Length, Settings.Syslogip, 514);
                                }
                                catch (SocketException SocketEx)
                                {
                                    EventLogger.LogEvent("securitylog syslog send failed with message: " + SocketEx.Message, System.Diagnostics.EventLogEntryType.Warning);
                                }
                                finally
                                {
                                    syslogSocket.Close();
                                }
                            }

                            if (Settings.b_Filelog)
                            {
                                try
                                {
                                    // One file per day: the executable's folder, Log, then
                                    // Eventlog_ with the local date as yyyyMMdd and .log; Main
                                    // creates the Log folder at startup. Each line is the local
                                    // time, JalvoLio and || before the message.
                                    string path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                                    path += "\\Log\\Eventlog_";
                                    path += DateTime.Now.ToString("yyyyMMdd");
                                    path += ".log";

                                    // OpenOrCreate together with the Seek to the end gives append
                                    // behaviour.
                                    using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                                    using (StreamWriter m_streamWriter = new StreamWriter(fs))
                                    {
                                        m_streamWriter.BaseStream.Seek(0, SeekOrigin.End);
                                        m_streamWriter.WriteLine(string.Format("{0} {1} ||{2}", DateTime.Now.ToString(), "JalvoLio", sb.ToString()));
                                        m_streamWriter.Flush();
                                    }
                                }
                                catch (Exception IOEx)
                                {
                                    EventLogger.LogEvent("securitylog file write failed with message: " + IOEx.Message, System.Diagnostics.EventLogEntryType.Warning);
                                }
                            }

                            // Console output happens only in an interactive session, which is when
                            // Main runs the program as a console app.
                            if (Environment.UserInteractive)
                            {
                                try
                                {
                                    Console.WriteLine(sb.ToString());
                                }
                                catch (Exception Ex)
                                {
                                    Console.WriteLine(Ex.Message);
                                }
                            }

                            sb.Clear();
                        }
                    }
                    else
                    {
                        // Entries from the System and Application logs: id 1000 from source App
                        // with first line Stopped gives EventID: 1000 --> App: Stopped.
                        StringBuilder sb = new StringBuilder();
                        sb.Append("EventID: ");
                        sb.Append(WriteData.id);
                        sb.Append(" --> ");
                        sb.Append(WriteData.source);
                        sb.Append(": " + WriteData.message);

                        if (Settings.b_Syslog)
                        {
                            // syslog
                            UdpClient syslogSocket = new UdpClient();
                            try
                            {
                                // The <level> prefix is added to the syslog copy only; file and
                                // console lines carry the text without it. Logon lines, by
                                // contrast, hold the prefix in all three outputs.
                                string syslogMessage = "<" + WriteData.level + "> " + sb.ToString();

                                byte[] syslogData = Encoding.UTF8.GetBytes(syslogMessage);

                                syslogSocket.Send(syslogData, syslogData.Length, Settings.Syslogip, 514);
                            }
                            catch (SocketException SocketEx)
                            {
                                EventLogger.LogEvent("syslog send failed with message: " + SocketEx.Message, System.Diagnostics.EventLogEntryType.Warning);
                            }
                            finally
                            {
                                syslogSocket.Close();
                            }
                        }

                        if (Settings.b_Filelog)
                        {
                            try
                            {
                                // Same daily file and line format as in the logon branch.
                                string path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                                path += "\\Log\\Eventlog_";
                                path += DateTime.Now.ToString("yyyyMMdd");
                                path += ".log";

                                using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                                using (StreamWriter m_streamWriter = new StreamWriter(fs))
                                {
                                    m_streamWriter.BaseStream.Seek(0, SeekOrigin.End);
                                    m_streamWriter.WriteLine(string.Format("{0} {1} ||{2}", DateTime.Now.ToString(), "JalvoLio", sb.ToString()));
                                    m_streamWriter.Flush();
                                }
                            }
                            catch (Exception IOEx)
                            {
                                EventLogger.LogEvent("file write failed with message: " + IOEx.Message, System.Diagnostics.EventLogEntryType.Warning);
                            }
                        }

                        if (Environment.UserInteractive)
                        {
                            try
                            {
                                Console.WriteLine(sb.ToString());
                            }
                            catch (Exception Ex)
                            {
                                Console.WriteLine(Ex.Message);
                            }
                        }

                        sb.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Runs before Main reads syretec.ini, so InitializeComponent here subscribes nothing.
        /// </summary>
        public JalvoLio()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the worker thread; Main calls this directly in console mode too, and the start
        /// arguments are not used.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            this.workThread = new System.Threading.Thread(BackgroundThread);
            this.workThread.Start();
        }

        /// <summary>
        /// Sets the flag and blocks until BackgroundThread leaves its loop; workThread is set only
        /// in OnStart, so OnStart must have run first.
        /// </summary>
        protected override void OnStop()
        {
            BackgroundThreadStop = true;
            this.workThread.Join();
        }

        /// <summary>
        /// One queued entry. level picks the output: 198 and 199 for logon success and failure, 27
        /// or 28 for System errors or other non-Information entries, and 235 or 236 for the same in
        /// Application. source is set only for System and Application entries; message is the full
        /// text for logons and the first line otherwise.
        /// </summary>
        private struct Capturedata
        {
            public int level;
            public int id;
            public string source;
            public string message;
        }

        /// <summary>
        /// Opens its own reader and walks every entry past SecurityLastCount. It queues every
        /// matching logon, and at the end it marks all entries as seen.
        /// </summary>
        private void securityLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            // Reads a fresh EventLog instead of using sender or e, and scans by index from the
            // seen count; Entries.Count is read again at each loop check.
            EventLog aLog = new EventLog("Security");

            Settings.SecurityLastCount = StillSeen(aLog, Settings.SecurityLastCount, ref Settings.SecurityFirstIndex);
            if (aLog.Entries.Count > Settings.SecurityLastCount)
            {
                for (int i = Settings.SecurityLastCount; aLog.Entries.Count > i; i++)
                {
                    // Success entries need the logon-success flag and the winlogon path in the
                    // message; failure entries need only the logon-fail flag. Other instance ids
                    // are skipped.
                    if (aLog.Entries[i].InstanceId == 4624 && Settings.b_LoginSuccess == true && aLog.Entries[i].Message.Contains("Windows\\System32\\winlogon"))
                    {
                        Capturedata e1 = new Capturedata();

                        e1.level = 198;
                        e1.id = (int)aLog.Entries[i].InstanceId;
                        e1.message = aLog.Entries[i].Message;

                        lock (QueueLock)
                        {
                            EventQueue.Add(e1);
                        }
                    }
                    else if (aLog.Entries[i].InstanceId == 4625 && Settings.b_LoginFail == true)
                    {
                        Capturedata e2 = new Capturedata();

                        e2.level = 199;
                        e2.id = (int)aLog.Entries[i].InstanceId;
                        e2.message = aLog.Entries[i].Message;

                        lock (QueueLock)
                        {
                            EventQueue.Add(e2);
                        }
                    }
                }

                // Unlike the System and Application handlers, the seen count is set once after the
                // loop rather than per entry.
                Settings.SecurityLastCount = aLog.Entries.Count;
            }
            aLog.Close();
        }

        private void systemLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            EventLog aLog = new EventLog("System");

            // A full log drops its oldest entries, and StillSeen moves the count back by as many.
            // When a cleared log starts its record numbers again, the count falls below
            // SystemLastCount and nothing is reported until it passes that value again.
            Settings.SystemLastCount = StillSeen(aLog, Settings.SystemLastCount, ref Settings.SystemFirstIndex);
            if (aLog.Entries.Count > Settings.SystemLastCount)
            {
                for (int i = Settings.SystemLastCount; aLog.Entries.Count > i; i++)
                {
                    // Information entries are skipped but still counted below; Error gives level
                    // 27, and every other type, Warning included, gives 28.
                    if (aLog.Entries[i].EntryType != EventLogEntryType.Information)
                    {
                        // Only the first line goes into the queue: a message Disk full CRLF
                        // Details queues Disk full.
                        string[] entries = System.Text.RegularExpressions.Regex.Split(aLog.Entries[i].Message, "\r\n");
                        Capturedata e1 = new Capturedata();

                        if (aLog.Entries[i].EntryType == EventLogEntryType.Error)
                            e1.level = 27;
                        else
                            e1.level = 28;

                        e1.id = (int)aLog.Entries[i].InstanceId;
                        e1.source = aLog.Entries[i].Source;
                        e1.message = entries[0];
                        lock (QueueLock)
                        {
                            EventQueue.Add(e1);
                        }
                    }

                    // Advanced once per scanned entry, skipped ones included, so the next call
                    // starts past all of them.
                    Settings.SystemLastCount = Settings.SystemLastCount + 1;
                }
            }
            aLog.Close();
        }
        /// <summary>
        /// Same scan as the System handler, run on the Application log, with level 235 for Error
        /// and 236 for other non-Information types.
        /// </summary>
        private void applicationLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            EventLog aLog = new EventLog("Application");

            Settings.ApplicationLastCount = StillSeen(aLog, Settings.ApplicationLastCount, ref Settings.ApplicationFirstIndex);
            if (aLog.Entries.Count > Settings.ApplicationLastCount)
            {
                for (int i = Settings.ApplicationLastCount; aLog.Entries.Count > i; i++)
                {
                    if (aLog.Entries[i].EntryType != EventLogEntryType.Information)
                    {
                        string[] entries = System.Text.RegularExpressions.Regex.Split(aLog.Entries[i].Message, "\r\n");
                        Capturedata e1 = new Capturedata();

                        if (aLog.Entries[i].EntryType == EventLogEntryType.Error)
                            e1.level = 235;
                        else
                            e1.level = 236;

                        e1.id = (int)aLog.Entries[i].InstanceId;
                        e1.source = aLog.Entries[i].Source;
                        e1.message = entries[0];

                        lock (QueueLock)
                        {
                            EventQueue.Add(e1);
                        }
                    }
                    Settings.ApplicationLastCount = Settings.ApplicationLastCount + 1;
                }
            }
            aLog.Close();
        }
        /// <summary>
        /// A full log overwrites its oldest entries and keeps its count, so the entries already
        /// seen move down by as many as were dropped from the front. Gives how many of the
        /// LastCount entries seen are still in the log, and keeps the record number of the first
        /// entry in FirstIndex for the next call; the first call only records it.
        /// </summary>
        private static int StillSeen(EventLog aLog, int LastCount, ref int FirstIndex)
        {
            // An empty log changes nothing and keeps FirstIndex, and a stored FirstIndex of 0
            // makes no shift. Example: FirstIndex 1000, LastCount 500 and a first index now 1040
            // give 460. A shift larger than LastCount, such as 30 dropped with 20 seen, gives 0
            // through Math.Max. A first index equal to or below the stored one leaves LastCount as
            // it is.
            if (aLog.Entries.Count > 0)
            {
                int first = aLog.Entries[0].Index;
                if (FirstIndex != 0 && first > FirstIndex)
                    LastCount = Math.Max(0, LastCount - (first - FirstIndex));
                FirstIndex = first;
            }
            return LastCount;
        }

        /// <summary>
        /// Reading Status throws when no service named JalvoLio exists, and any exception there is
        /// taken as not installed.
        /// </summary>
        private static bool IsInstalled() // To check if the service is already installed
        {
            using (ServiceController controller =
                    new ServiceController("JalvoLio"))
            {
                try
                {
                    ServiceControllerStatus status = controller.Status;
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        private static bool IsRunning() // To check if the service is running 
        {
            using (ServiceController controller =
                new ServiceController("JalvoLio"))
            {
                if (!IsInstalled()) return false;
                return (controller.Status == ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// Wraps this assembly, so AssemblyInstaller runs each Installer class marked
        /// RunInstaller(true), here SYRETECServiceInstaller; null passes no command-line options.
        /// </summary>
        private static AssemblyInstaller GetInstaller() // To get the installation settings which are contained in SYRETECServiceInstaller
        {
            AssemblyInstaller installer = new AssemblyInstaller(
                typeof(JalvoLio).Assembly, null);
            installer.UseNewContext = true;
            return installer;
        }

        /// <summary>
        /// Does nothing when the service exists. Install and Commit share one state dictionary. If
        /// either fails, Rollback is tried with that state, its own errors are ignored, and the
        /// first exception goes on to Main.
        /// </summary>
        private static void InstallService() // To install the service with all its settings
        {
            if (IsInstalled()) return;
            try
            {
                using (AssemblyInstaller installer = GetInstaller())
                {
                    IDictionary state = new Hashtable();
                    try
                    {
                        installer.Install(state);
                        installer.Commit(state);
                    }
                    catch
                    {
                        try
                        {
                            installer.Rollback(state);
                        }
                        catch { }
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Does nothing when the service is absent; Main calls StopService first, so a running
        /// service is stopped before it is removed.
        /// </summary>
        private static void UninstallService() // To uninstall a service (if it is already installed)
        {
            if (!IsInstalled()) return;
            try
            {
                using (AssemblyInstaller installer = GetInstaller())
                {
                    IDictionary state = new Hashtable();
                    try
                    {
                        installer.Uninstall(state);


                    }

                    catch
                    {
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Waits up to 10 seconds for Running; if that isn't reached, WaitForStatus throws a
        /// timeout exception, which Main prints as an error instead of its success line.
        /// </summary>
        private static void StartService()
        {
            if (!IsInstalled()) return;

            using (ServiceController controller =
                new ServiceController("JalvoLio"))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running,
                            TimeSpan.FromSeconds(10));
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Stopping the service runs OnStop, which joins the worker; the wait for Stopped likewise
        /// gives up after 10 seconds with an exception.
        /// </summary>
        private static void StopService()
        {
            if (!IsInstalled()) return;
            using (ServiceController controller =
                new ServiceController("JalvoLio"))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(10));
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        private static void Main(string[] args)
        {
            try
            {
                var servicesToRun = new JalvoLio();

                if (Environment.UserInteractive)
                {
                    Console.WriteLine("SYRETEC Event Version:" + Assembly.GetExecutingAssembly().GetName().Version);
                }

                // With no arguments the program monitors, as a service or a console app. With any
                // argument it only installs, uninstalls or prints usage, and syretec.ini is not
                // read.
                if (args.Length == 0)
                {
                    localPath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                    try
                    {
                        // CreateDirectory does nothing when the folder exists; only IOException is
                        // ignored here, and other failures reach the outer catch.
                        System.IO.Directory.CreateDirectory(localPath + "\\Log");
                    }
                    catch (IOException)
                    {
                    }


                    localPath += "\\syretec.ini";

                    FileInfo fi = new FileInfo(localPath);
                    // Without the ini file, Main returns before Run or OnStart, so nothing is
                    // monitored; in service mode the reason goes to the Application log.
                    if (!fi.Exists)
                    {
                        if (Environment.UserInteractive)
                        {
                            Console.WriteLine("can't read syretec.ini file. you must check syretec.ini file.");
                            Console.WriteLine("press any key to stop.");
                            Console.ReadKey(true);
                        }
                        else
                        {
                            EventLogger.LogEvent("can't read syretec.ini file. you must check syretec.ini file.", EventLogEntryType.Warning);
                        }
                        return;
                    }
                    else
                    {
                        // A flag is on only when its value is exactly true in lowercase; a missing
                        // key reads as empty and so as off.
                        Settings.b_Systemmonitoring = GetIniValue("Eventlog", "System") == "true";
                        Settings.b_Applicationmonitoring = GetIniValue("Eventlog", "Application") == "true";
                        Settings.b_Syslog = GetIniValue("General", "Syslog") == "true";
                        Settings.b_Filelog = GetIniValue("General", "File") == "true";
                        Settings.Syslogip = GetIniValue("General", "Syslog_IP");

                        // The syslog IP is required only when syslog output is on; an empty value
                        // stops startup the same way as a missing ini file.
                        if (Settings.b_Syslog)
                        {
                            Settings.Syslogip = GetIniValue("General", "Syslog_IP");
                            if (string.IsNullOrEmpty(Settings.Syslogip))
                            {
                                if (Environment.UserInteractive)
                                {
                                    Console.WriteLine("syslog ip empty. you must check syretec.ini file.");
                                    Console.WriteLine("press any key to stop.");
                                    Console.ReadKey(true);
                                }
                                else
                                {
                                    EventLogger.LogEvent("syslog ip empty. you must check syretec.ini file.", EventLogEntryType.Warning);
                                }
                                return;
                            }
                        }

                        Settings.b_LoginSuccess = GetIniValue("Eventlog", "Login_Success") == "true";
                        Settings.b_LoginFail = GetIniValue("Eventlog", "Login_Fail") == "true";
                        Settings.Text = GetIniValue("Eventlog", "Text");
                        // An empty or missing Text sets reportAllLogons, so BackgroundThread
                        // reports every queued logon without the substring test.
                        if (string.IsNullOrEmpty(Settings.Text))
                        {
                            Settings.reportAllLogons = true;
                        }
                    }

                    // The seen counts are still at their zero defaults here, so each block runs
                    // once. It sets the count to the current number of entries, and StillSeen,
                    // seeing FirstIndex 0, only records the first record number. A System log of
                    // 3000 entries gives SystemLastCount 3000, so the handlers report from index
                    // 3000 on; an empty log keeps 0.
                    if (Settings.ApplicationLastCount == 0)
                    {
                        EventLog aLog = new EventLog("Application", Environment.MachineName);
                        Settings.ApplicationLastCount = StillSeen(aLog, aLog.Entries.Count, ref Settings.ApplicationFirstIndex);
                        aLog.Close();


                    }

                    if (Settings.SystemLastCount == 0)
                    {
                        EventLog aLog = new EventLog("System", Environment.MachineName);
                        Settings.SystemLastCount = StillSeen(aLog, aLog.Entries.Count, ref Settings.SystemFirstIndex);
                        aLog.Close();
                    }

                    if (Settings.SecurityLastCount == 0)
                    {
                        EventLog aLog = new EventLog("Security", Environment.MachineName);
                        Settings.SecurityLastCount = StillSeen(aLog, aLog.Entries.Count, ref Settings.SecurityFirstIndex);
                        aLog.Close();
                    }

                    // Must come after the settings and counts are set, since it subscribes only
                    // the logs whose flags are now on; entries queued before OnStart wait for the
                    // worker.
                    servicesToRun.InitializeComponent();

                    if (!Environment.UserInteractive)
                    {
                        // Running as service
                        Run(servicesToRun);
                    }
                    else
                    {
                        // Running as console app
                        try
                        {
                            // Start or equivalent to start
                            string path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                            // This path is only shown on screen; BackgroundThread builds its own
                            // file path under Log.
                            path += "\\log";

                            Console.WriteLine("Starting...");
                            // Console mode calls OnStart and OnStop directly, so the same worker
                            // thread runs as in service mode, and OnStop waits for it before
                            // System stopped is printed.
                            servicesToRun.OnStart(args);
                            Console.WriteLine("Monitoring");
                            Console.WriteLine("     System Event: {0}", Settings.b_Systemmonitoring);
                            Console.WriteLine("     Application Event: {0}", Settings.b_Applicationmonitoring);
                            Console.WriteLine("     Login Success: {0}", Settings.b_LoginSuccess);
                            Console.WriteLine("     Login Fail: {0}", Settings.b_LoginFail);
                            Console.WriteLine("");
                            Console.WriteLine("Logging");
                            Console.WriteLine("     Syslog Send: {0}", Settings.b_Syslog);
                            Console.WriteLine("     Syslog IP: {0}", Settings.Syslogip);
                            Console.WriteLine("     File Write: {0}", Settings.b_Filelog);
                            Console.WriteLine("     File log Path: {0}", path);
                            Console.WriteLine("");
                            Console.WriteLine("Filter");
                            Console.WriteLine("     UserSet: {0}", Settings.Text);
                            Console.WriteLine("");
                            Console.WriteLine("System running; press any key to stop");
                            Console.ReadKey(true);
                            servicesToRun.OnStop();
                            Console.WriteLine("System stopped");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.ToString());
                            return;
                        }
                    }
                }
                else // Welcome to this part of the code which will change the state of your service on the fly
                {
                    try
                    {
                        // Exactly one argument selects -i or -u; any other single value throws an
                        // ArgumentException that the catch below prints, and two or more arguments
                        // print the usage.
                        if (args.Length == 1)
                        {
                            switch (args[0])
                            {
                                case "-i":
                                    // Install first, because StartService returns without doing
                                    // anything while the service isn't installed.
                                    InstallService(); // To call the installation routine
                                    StartService(); // To call the start routine which will turn your service on in the machine where it is run
                                    Console.WriteLine("Success to install services of SYRETEC Event");
                                    break;
                                case "-u":
                                    // Stop first, so the service is not running when it is
                                    // removed.
                                    StopService();
                                    UninstallService();
                                    Console.WriteLine("Success to uninstall services of SYRETEC Event");
                                    break;
                                default:
                                    throw new ArgumentException("Unknown option: " + args[0]);
                            }
                        }
                        else
                        {
                            Console.WriteLine("Option");
                            Console.WriteLine("     -i: install services of SYRETEC Event");
                            Console.WriteLine("     -u: uninstall services of SYRETEC Event");
                        }
                    }
                    catch (Exception e2)
                    {
                        Console.WriteLine("SYRETEC Event Error: " + e2.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Startup errors, such as those from constructing the service, reading a log or
                // Run, go to the console in an interactive session or to the Application log
                // otherwise.
                if (Environment.UserInteractive)
                {
                    Console.WriteLine("Can't start with message: {0}", ex.Message);
                    Console.WriteLine("press any key to stop");
                    Console.ReadKey(true);
                }
                else
                {
                    EventLogger.LogEvent("SYRETEC Event Error: " + ex.Message, EventLogEntryType.Warning);
                }
            }
        }
    }
}
