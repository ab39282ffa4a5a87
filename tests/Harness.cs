using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// One syslog listener on 127.0.0.1:514 and one mono-service lock file per folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syretec.Tests
{
    /// <summary>
    /// The machine the services run on: a file-based event log of the tests' own, shared by this
    /// process and every service it starts, and the syslog server on 127.0.0.1:514.
    /// </summary>
    static class Host
    {
        public static readonly string Root = FindRoot();
        public static readonly string EventLogType = "local:" + NewFolder("eventlog");
        static readonly UdpClient syslog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 514));

        static Host()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", EventLogType);
            foreach (string log in new[] { "Application", "System", "Security" })
                Directory.CreateDirectory(Path.Combine(EventLogType.Substring(6), log));
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "start")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string NewFolder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "syretec-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The datagrams that reached the syslog server since the last call.</summary>
        public static List<string> Syslog()
        {
            var messages = new List<string>();
            while (syslog.Available > 0)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                messages.Add(Encoding.UTF8.GetString(syslog.Receive(ref from)));
            }
            return messages;
        }

        public static void Write(string log, string source, string message, EventLogEntryType type, int id)
        {
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, log);
            EventLog.WriteEntry(source, message, type, id);
        }

        public static int Count(string log)
        {
            using (var eventLog = new EventLog(log))
                return eventLog.Entries.Count;
        }

        /// <summary>Messages written under source into the Application log past entry number from.</summary>
        public static List<string> Application(string source, int from)
        {
            // Mono's file-based log throws on an entry that another process is still writing.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (var eventLog = new EventLog("Application"))
                        return eventLog.Entries.Cast<EventLogEntry>().Skip(from)
                            .Where(e => e.Source == source).Select(e => e.Message).ToList();
                }
                catch (NullReferenceException) when (tries < 20)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static bool WaitFor(Func<bool> done, int seconds = 20)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
                if (done())
                    return true;
            return done();
        }
    }

    /// <summary>
    /// One service exe copied from bin/ with its own syretec.ini (none when ini is null) and
    /// started through stubs/start; Dispose sends SIGTERM, which stops it through OnStop.
    /// </summary>
    sealed class Service : IDisposable
    {
        public readonly string Folder;
        readonly Process process;
        readonly string logPrefix;
        readonly List<string> datagrams = new List<string>();

        public Service(string exe, string logPrefix, string ini)
        {
            this.logPrefix = logPrefix;
            Folder = Host.NewFolder(exe);
            foreach (string file in Directory.GetFiles(Path.Combine(Host.Root, "bin")))
                if (Path.GetFileName(file) != "syretec.ini")
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            if (ini != null)
                File.WriteAllText(Path.Combine(Folder, "syretec.ini"), ini);
            Host.Syslog();
            var start = new ProcessStartInfo(Path.Combine(Host.Root, "stubs", "start"), Path.Combine(Folder, exe + ".exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = Host.EventLogType;
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public bool Ended(int seconds)
        {
            return process.WaitForExit(seconds * 1000);
        }

        /// <summary>Every datagram this run has sent to the syslog server so far.</summary>
        public List<string> Syslog()
        {
            datagrams.AddRange(Host.Syslog());
            return datagrams;
        }

        /// <summary>The reports in today's Log file, without the time stamp in front.</summary>
        public List<string> Log()
        {
            string path = Path.Combine(Folder, "Log", logPrefix + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            if (!File.Exists(path))
                return new List<string>();
            return File.ReadAllLines(path).Select(l => l.Substring(l.LastIndexOf(' ', l.IndexOf(" ||") - 1) + 1)).ToList();
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                if (!process.WaitForExit(15000))
                    process.Kill();
            }
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
