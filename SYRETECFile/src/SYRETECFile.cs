/*
 * Runs as a Windows service, or interactively from a console, that watches one or more directories
 * for file creations and deletions and reports each event, with the file's owner, to syslog over
 * UDP, to a daily log file and to the console. Main must read syretec.ini into Settings before
 * anything else, because OnStart and the handlers only read those values. OnStart then builds one
 * FileSystemWatcher per configured path. The watcher handlers run on thread-pool threads, check
 * each path against the trust list and file types, and append a Capturedata record to FileQueue
 * under QueueLock. One background thread swaps that queue for an empty one and sends each record
 * to the enabled outputs outside the lock. With the single argument -i or -u, Main instead
 * installs and starts, or stops and uninstalls, the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Reflection;
using System.Collections;
using System.Linq;
using System.Security.Principal;
using System.ComponentModel;
using System.Net.Sockets;

namespace Syretec
{
    public class SYRETECFile : ServiceBase
    {
        /// <summary>
        /// One watcher per comma-separated entry of Settings.Filepath; entries after a failing path
        /// stay null, which OnStop allows for.
        /// </summary>
        private FileSystemWatcher[] _watchers;
        /// <summary>
        /// Guards every read, add and swap of FileQueue; both the watcher handlers and
        /// BackgroundThread take it.
        /// </summary>
        static object QueueLock = new object();
        /// <summary>
        /// Pending events from the handlers. The reference itself is replaced on each swap in
        /// BackgroundThread, so it is only touched under QueueLock.
        /// </summary>
        static List<Capturedata> FileQueue = new List<Capturedata>();
        /// <summary>
        /// Set by OnStop; BackgroundThread checks it at the top of each pass, so a batch already
        /// taken is finished before the thread ends.
        /// </summary>
        static bool BackgroundThreadStop = false;
        Thread workThread;
        /// <summary>
        /// Holds the program folder at first; after Main appends the file name it is the full
        /// syretec.ini path that GetIniValue reads.
        /// </summary>
        static string localPath;
        private IContainer components;

        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Reads one key through the Win32 profile API. A missing file, section or key yields the
        /// empty default. The 255-character buffer includes the terminator, so longer values come
        /// back cut to 254 characters.
        /// </summary>
        public static String GetIniValue(String Section, String Key)
        {
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, SYRETECFile.localPath);
            return temp.ToString();
        }

        /// <summary>
        /// One queued event: the owner account name, a type code that BackgroundThread switches on
        /// (206 from the create handler, 207 from the delete handler), and the full path as the
        /// message.
        /// </summary>
        struct Capturedata
        {
            public String user;
            public int type;
            public String message;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "SYRETECFile";
        }

        /// <summary>
        /// Polls FileQueue. When it is empty the thread sleeps 250 ms; otherwise it takes the whole
        /// list in one swap and sends each record by its type code.
        /// </summary>
        public static void BackgroundThread()
        {

            while (!BackgroundThreadStop)
            {
                //check for empty queue first
                bool isEmptyQueue = true;
                // Only the count is read under the lock, so the idle check never holds the lock
                // while sleeping.
                lock (QueueLock)
                {
                    if (FileQueue.Count != 0)
                    {
                        isEmptyQueue = false;
                    }
                }
                if (isEmptyQueue)
                {
                    // Keeps the idle loop from spinning; an event waits at most about 250 ms plus
                    // the current batch before it is sent.
                    Thread.Sleep(250);
                    continue;
                }


                //fetch the queue, and install a new, empty queue
                List<Capturedata> fileCopy;
                lock (QueueLock)
                {
                    // Swapping the reference instead of copying items keeps the lock held only
                    // briefly. Handlers that fire while this batch is being sent add to the new
                    // list, never to the one being iterated.
                    fileCopy = FileQueue;
                    FileQueue = new List<Capturedata>();
                }

                //Iterate over the old queue items without a lock on it
                foreach (Capturedata capturedata in fileCopy)
                {
                    // The numeric code also becomes the syslog priority text. The words passed to
                    // the file and console outputs come from the case chosen here.
                    switch (capturedata.type)
                    {
                        case 206:
                            if (Settings.b_SYSLOG)
                            {
                                SyslogSend("206", capturedata.user, capturedata.message);
                            }
                            if (Settings.b_FILE)
                            {
                                FileSend("Created", capturedata.user, capturedata.message);
                            }
                            // True only when started from a desktop session, which is the console
                            // mode Main runs, so a service never writes to the console.
                            if (Environment.UserInteractive)
                            {
                                ConsoleSend("Created", capturedata.user, capturedata.message);
                            }
                            break;

                        case 207:
                            if (Settings.b_SYSLOG)
                            {
                                SyslogSend("207", capturedata.user, capturedata.message);
                            }
                            if (Settings.b_FILE)
                            {
                                FileSend("Deleted", capturedata.user, capturedata.message);
                            }
                            if (Environment.UserInteractive)
                            {
                                ConsoleSend("Deleted", capturedata.user, capturedata.message);
                            }
                            break;
                    }
                }
            }

        }

        static private void SyslogSend(string priority, string user, string log)
        {
            UdpClient udpClient = new UdpClient();
            // A new client is made for each message. Only socket errors are turned into event-log
            // warnings here.
            try
            {
                string msgString = "<" + priority + "> " + user + " --> " + log;
                byte[] msg = Encoding.UTF8.GetBytes(msgString);
                udpClient.Send(msg, msg.Length, Settings.SYSLOGIP, 514);
            }
            catch (SocketException se)
            {
                EventLogger.LogEvent("syslog send failed with message: " + se.Message, EventLogEntryType.Warning);
            }
            finally
            {
                // Closed in finally, so the socket is released whether or not the send threw.
                udpClient.Close();
            }
        }

        static private void FileSend(string type, string user, string log)
        {
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("<" + type + ">");
                stringBuilder.Append(" ");
                stringBuilder.Append(user);
                stringBuilder.Append(" --> " + log);

                // The name is rebuilt from the current date on every call, so the first write
                // after midnight goes to a new day's file; the result is also left in
                // Settings.sLogfilename.
                Settings.sLogfilename = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                Settings.sLogfilename += "\\Log\\File_";
                Settings.sLogfilename += DateTime.Now.ToString("yyyyMMdd");
                Settings.sLogfilename += ".log";

                // OpenOrCreate keeps existing content, and the seek below moves past it, so each
                // call appends one line.
                using (FileStream fileStream = new FileStream(Settings.sLogfilename, FileMode.OpenOrCreate, FileAccess.Write))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    // Without this seek the writer would start at offset 0 and overwrite the
                    // file's earliest lines.
                    streamWriter.BaseStream.Seek(0, SeekOrigin.End);
                    streamWriter.WriteLine(String.Format("{0} {1} ||{2}", DateTime.Now.ToString(), "SYRETECFile", stringBuilder.ToString()));
                }
            }
            catch (Exception se)
            {
                EventLogger.LogEvent("file write failed with message: " + se.Message, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Prints the same "&lt;type&gt; user --&gt; path" text that FileSend writes, without the
        /// timestamp and source prefix.
        /// </summary>
        static private void ConsoleSend(string type, string user, string log)
        {
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("<" + type + ">");
                stringBuilder.Append(" ");
                stringBuilder.Append(user);
                stringBuilder.Append(" --> " + log);

                Console.WriteLine(stringBuilder.ToString());
            }
            catch (SocketException ce)
            {
                Console.WriteLine(ce.Message);
            }
        }

        /// <summary>
        /// Only sets the service name; all configuration comes from Main before OnStart runs.
        /// </summary>
        public SYRETECFile()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each path gets the same filter, subdirectory and event settings. If any path is invalid,
        /// the watchers created so far stay on and the worker thread, started first, sends what
        /// they queue.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                workThread = new Thread(BackgroundThread);
                workThread.Start();
                // The paths are split on commas without trimming. An empty DirectoryPath gives a
                // single empty entry, which the Path setter rejects, sending control to the catch
                // below.
                String[] _filepath = Settings.Filepath.Split(',');
                _watchers = new FileSystemWatcher[_filepath.Length];
                int i = 0;
                foreach (String spath in _filepath)
                {
                    FileSystemWatcher fileSystemWatcher = new FileSystemWatcher();
                    fileSystemWatcher.Path = spath;
                    fileSystemWatcher.IncludeSubdirectories = Settings.b_Subdir;
                    // Holds the single configured pattern, or "*.*" when FileType is absent. With
                    // several types it keeps its Settings initial value, and the create handler
                    // does the matching instead.
                    fileSystemWatcher.Filter = Settings.FileType;

                    if (Settings.b_Delete)
                    {
                        fileSystemWatcher.Deleted += new FileSystemEventHandler(fileSystemWatcher_Deleted);
                    }

                    if (Settings.b_Create)
                    {
                        fileSystemWatcher.Created += new FileSystemEventHandler(fileSystemWatcher_Created);
                    }

                    _watchers[i] = fileSystemWatcher;
                    // Raising is enabled only after the handlers are attached, so no event fires
                    // before they are in place.
                    fileSystemWatcher.EnableRaisingEvents = true;
                    i++;
                }
            }
            catch (Exception ex)
            {
                EventLogger.LogEvent("file monitor cant start with message: " + ex.Message, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Disposes the watchers first so no new records are queued, then sets the stop flag and
        /// waits for the background thread to leave its loop.
        /// </summary>
        protected override void OnStop()
        {
            if (_watchers != null)
            {
                foreach (FileSystemWatcher fileSystemWatcher in _watchers)
                {
                    if (fileSystemWatcher != null)
                    {
                        fileSystemWatcher.Dispose();
                    }
                }
            }

            BackgroundThreadStop = true;
            if (workThread != null)
            {
                // Join has no timeout, so OnStop returns only after one sleep or the batch in hand
                // has finished sending.
                workThread.Join();
            }
        }

        /// <summary>
        /// Trust-list matches are skipped. With several file types, a path is queued once if it
        /// contains any of them as a substring; otherwise every file the watcher filter passes is
        /// queued. The owner is read at event time; a file already gone, or whose owner can't be
        /// read, gives a warning instead.
        /// </summary>
        private void fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            bool whitelisted = false;
            // The path is upper-cased once because Main stores trust-list and file-type entries in
            // upper case, which makes the Contains checks ignore case. For example,
            // "C:\\Data\\Report.docx" matches the type ".DOCX".
            string path = e.FullPath.ToUpper();

            // Main always adds the program's Log folder, so in normal runs this list has at least
            // that entry.
            if (Settings.Whitelist.Count >= 1)
            {
                for (int i = 0; i < Settings.Whitelist.Count; i++)
                {
                    if (path.Contains(Settings.Whitelist[i]))
                    {
                        whitelisted = true;
                        break;
                    }
                }
            }

            if (!whitelisted)
            {
                if (Settings.Filefilter.Count >= 1)
                {
                    // Matching is by plain substring. With FileType ".doc,.xls", a path ending in
                    // "A.XLS" matches the second entry.
                    for (int i = 0; i < Settings.Filefilter.Count; i++)
                    {
                        if (path.Contains(Settings.Filefilter[i]))
                        {
                            try
                            {
                                Capturedata capturedata;
                                capturedata.user = File.GetAccessControl(e.FullPath).GetOwner(typeof(NTAccount)).ToString();
                                capturedata.type = 206;
                                capturedata.message = e.FullPath;
                                // The lock covers only the Add, since create events can arrive on
                                // several thread-pool threads at once.
                                lock (QueueLock)
                                {
                                    FileQueue.Add(capturedata);
                                }
                            }
                            catch (Exception ex)
                            {
                                EventLogger.LogEvent("file filter failed with message: " + ex.Message, EventLogEntryType.Warning);
                            }
                            break;
                        }
                    }
                }
                else
                {
                    try
                    {
                        Capturedata capturedata;
                        capturedata.user = File.GetAccessControl(e.FullPath).GetOwner(typeof(NTAccount)).ToString();
                        capturedata.type = 206;
                        capturedata.message = e.FullPath;
                        lock (QueueLock)
                        {
                            FileQueue.Add(capturedata);
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLogger.LogEvent("file monitor failed with message: " + ex.Message, EventLogEntryType.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// No file-type check is made here beyond the watcher's own filter. The owner lookup runs
        /// after the file has been deleted, so for most deletes it fails and the owner is
        /// reported as Unknown.
        /// </summary>
        private void fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            bool whitelisted = false;
            string path = e.FullPath.ToUpper();

            // Uses the same trust-list check as the create handler, on the upper-cased path.
            if (Settings.Whitelist.Count >= 1)
            {
                for (int i = 0; i < Settings.Whitelist.Count; i++)
                {
                    if (path.Contains(Settings.Whitelist[i]))
                    {
                        whitelisted = true;
                        break;
                    }
                }
            }

            if (!whitelisted)
            {
                try
                {
                    Capturedata capturedata;
                    try
                    {
                        capturedata.user = File.GetAccessControl(e.FullPath).GetOwner(typeof(NTAccount)).ToString();
                    }
                    catch (Exception)
                    {
                        capturedata.user = "Unknown";
                    }
                    // The code 207 selects the delete branch in BackgroundThread.
                    capturedata.type = 207;
                    capturedata.message = e.FullPath;
                    lock (QueueLock)
                    {
                        FileQueue.Add(capturedata);
                    }
                }
                catch (IOException ex)
                {
                    EventLogger.LogEvent("file monitor failed with message: " + ex.Message, EventLogEntryType.Warning);
                }
            }
        }

        /// <summary>
        /// Reading Status throws when no service of that name exists, so a successful read means
        /// the service is installed.
        /// </summary>
        private static bool IsInstalled()
        {
            using (ServiceController controller = new ServiceController("SYRETECFile"))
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

        /// <summary>
        /// IsInstalled is checked first because reading Status for a missing service would throw.
        /// </summary>
        private static bool IsRunning()
        {
            using (ServiceController controller = new ServiceController("SYRETECFile"))
            {
                if (!IsInstalled()) return false;
                return (controller.Status == ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// Wraps this assembly so the install framework runs every class in it marked
        /// RunInstaller(true), here SYRETECServiceInstaller. UseNewContext gives each run its own
        /// install context.
        /// </summary>
        private static AssemblyInstaller GetInstaller()
        {
            AssemblyInstaller installer = new AssemblyInstaller(typeof(SYRETECFile).Assembly, null);
            installer.UseNewContext = true;
            return installer;
        }

        /// <summary>
        /// Does nothing if the service is already installed. Install and Commit share one state
        /// dictionary; on any failure, Rollback is tried with that same state and the original
        /// exception is rethrown to Main.
        /// </summary>
        private static void InstallService()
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
        /// Does nothing when the service is absent; errors from Uninstall propagate to Main, which
        /// prints them.
        /// </summary>
        private static void UninstallService()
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
        /// Returns once the service reports Running. WaitForStatus throws a timeout exception after
        /// 10 seconds, and Main reports that as an error.
        /// </summary>
        private static void StartService()
        {
            if (!IsInstalled()) return;

            using (ServiceController controller = new ServiceController("SYRETECFile"))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// -u calls this before uninstalling, so the service is stopped before it is removed; it
        /// waits up to 10 seconds for Stopped.
        /// </summary>
        private static void StopService()
        {
            if (!IsInstalled()) return;

            using (ServiceController controller = new ServiceController("SYRETECFile"))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                }
                catch
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// With no arguments it loads syretec.ini and runs either as a service or interactively; with
        /// -i or -u it installs or uninstalls; any other argument count prints the usage. A single
        /// unknown argument prints nothing.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Created in every mode; in service mode this instance is the one passed to Run.
                SYRETECFile service = new SYRETECFile();

                // UserInteractive is false when the service control manager starts the process.
                // That flag decides between console prompts and event-log messages throughout
                // Main.
                if (Environment.UserInteractive)
                {
                    Console.WriteLine("SYRETEC File Version:" + Assembly.GetEntryAssembly().GetName().Version);
                }

                if (args.Length == 0)
                {
                    // The executable's folder is used rather than the working directory, which for
                    // a service is not the program folder.
                    localPath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                    try
                    {
                        // Only IOException is ignored, for example when a file named Log already
                        // exists there; FileSend would then fail and log warnings.
                        System.IO.Directory.CreateDirectory(localPath + "\\Log");
                    }
                    catch (IOException)
                    {
                     
                    }

                    // Trusting the Log folder means that creating FileSend's daily file is not
                    // itself reported if a watched path covers the program folder.
                    Settings.Whitelist.Add((localPath + "\\Log").ToUpper());

                    // From here on localPath is the ini path, so it must be set before the first
                    // GetIniValue call.
                    localPath += "\\syretec.ini";
                    FileInfo localfile = new FileInfo(localPath);

                    if (!localfile.Exists)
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

                    String[] _whitelist;

                    Settings.Filepath = GetIniValue("File", "DirectoryPath");
                    String Trust_List = GetIniValue("File", "Trust_List");

                    if (!String.IsNullOrEmpty(Trust_List))
                    {
                        // Trust_List entries are upper-cased to match the upper-cased paths in the
                        // handlers; an empty or missing key adds nothing beyond the Log folder.
                        _whitelist = Trust_List.Split(',');
                    }
                    else
                    {
                        _whitelist = null;
                    }

                    if (_whitelist != null)
                    {
                        foreach (String Sitem in _whitelist)
                        {
                            Settings.Whitelist.Add(Sitem.ToUpper());
                        }
                    }

                    String[] _filefilter;

                    String FileType = GetIniValue("File", "FileType");

                    if (!String.IsNullOrEmpty(FileType))
                    {
                        _filefilter = FileType.Split(',');
                    }
                    else
                    {
                        _filefilter = null;
                    }

                    if (_filefilter != null)
                    {
                        // Split always yields at least one entry, so this branch means exactly one
                        // type. A single value such as "*.txt" becomes the watcher's wildcard
                        // filter. Two or more, such as ".doc,.xls", become upper-case substrings
                        // checked only by the create handler.
                        if (_filefilter.Count() <= 1)
                        {
                            Settings.FileType = _filefilter[0];
                        }
                        else
                        {
                            foreach (String Sitem in _filefilter)
                            {
                                Settings.Filefilter.Add(Sitem.ToUpper());
                            }
                        }
                    }
                    else
                    {
                        Settings.FileType = "*.*";
                    }

                    // Each flag is true only for the exact text "true"; "True", "1" or a missing
                    // key leave it false.
                    Settings.b_Subdir = GetIniValue("File", "Include_Subdirectory") == "true";
                    Settings.b_Create = GetIniValue("File", "Create") == "true";
                    Settings.b_Delete = GetIniValue("File", "Delete") == "true";
                    Settings.b_FILE = GetIniValue("General", "File") == "true";
                    Settings.b_SYSLOG = GetIniValue("General", "Syslog") == "true";

                    // Syslog enabled without an address ends Main here, before Run or OnStart is
                    // called.
                    if (Settings.b_SYSLOG)
                    {
                        Settings.SYSLOGIP = GetIniValue("General", "Syslog_IP");
                        if (String.IsNullOrEmpty(Settings.SYSLOGIP))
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

                    if (!Environment.UserInteractive)
                    {
                        // Hands control to the service control manager, which calls OnStart and
                        // OnStop; Run blocks until the service stops.
                        Run(service);
                    }
                    else
                    {
                        try
                        {
                            String path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                            path += "\\log";

                            Console.WriteLine("Starting...");
                            // Console mode calls OnStart and OnStop directly, so the same watchers
                            // and background thread run until a key is pressed.
                            service.OnStart(args);
                            Console.WriteLine("Monitoring");
                            Console.WriteLine("     Directory: {0}", Settings.Filepath);
                            // Prints the raw FileType value, which is empty when the key is
                            // missing even though "*.*" is then in use.
                            Console.WriteLine("     FileType: {0}", FileType);
                            Console.WriteLine("");
                            Console.WriteLine("Logging");
                            Console.WriteLine("     Syslog Send: {0}", Settings.b_SYSLOG);
                            Console.WriteLine("     Syslog IP: {0}", Settings.SYSLOGIP);
                            Console.WriteLine("     File Write: {0}", Settings.b_FILE);
                            Console.WriteLine("     File log Path: {0}", path);
                            Console.WriteLine("");
                            Console.WriteLine("Filter");
                            Console.WriteLine("     Include Subdirectory: {0}", Settings.b_Subdir);
                            Console.WriteLine("     Create: {0}", Settings.b_Create);
                            Console.WriteLine("     Delete: {0}", Settings.b_Delete);
                            Console.WriteLine("     Trust File: {0}", Trust_List);
                            Console.WriteLine("");
                            Console.WriteLine("System running; press any key to stop");
                            Console.ReadKey(true);
                            service.OnStop();
                            Console.WriteLine("System stopped");
                        }
                        catch (Exception ce)
                        {
                            Console.WriteLine(ce.ToString());
                            return;
                        }
                    }
                }
                else
                {
                    try
                    {
                        if (args.Length == 1)
                        {
                            switch (args[0])
                            {
                                // Installs and then starts, so the service runs at once; the
                                // installer also sets it to start automatically later.
                                case "-i":
                                    InstallService();
                                    StartService();
                                    Console.WriteLine("Success to install services of SYRETEC File");
                                    break;

                                // The service is stopped before it is uninstalled.
                                case "-u":
                                    StopService();
                                    UninstallService();
                                    Console.WriteLine("Success to uninstall services of SYRETEC File");
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Option");
                            Console.WriteLine("     -i: install services of SYRETEC File");
                            Console.WriteLine("     -u: uninstall services of SYRETEC File");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("SYRETEC File Error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from any mode that escape the inner handlers end up here: printed in a
                // console, or written as a warning to the event log under a service.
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
