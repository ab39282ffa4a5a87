/*
 * Captures TCP and UDP traffic on one network adapter, drops trusted traffic, looks up the process
 * that owns each connection through netstat, and reports runs of traffic to the same destination
 * as one line each to syslog, a daily log file or the console. Main reads syretec.ini into
 * Settings and builds a BPF capture filter, then runs the class as a Windows service or directly
 * from the console; "-i" and "-u" install or remove the service instead. OnStart opens the device,
 * then starts a worker thread and a 60-second timer. The capture callback only queues address and
 * port data under QueueLock, and the worker thread swaps the queue out, applies the port whitelist
 * and process lookup, and merges consecutive entries. The run summary fields are shared between
 * the worker thread and the timer under Lock. OnStop stops capture, waits for the queue to drain,
 * stops the worker and flushes the last summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
using System.Timers;
using PacketDotNet;
using SharpPcap;

namespace Syretec
{
    /// <summary>
    /// All runtime state is held in static fields, so the capture callback, the worker thread, the
    /// timer callback and Main share it; the instance itself is needed only for ServiceBase.Run and
    /// for the console path that calls OnStart and OnStop directly.
    /// </summary>
    public class SYRETECNetwork : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Created in OnStart only after the capture device has opened, and joined in OnStop once
        /// the stop flag is set.
        /// </summary>
        static Thread workThread = null;
        /// <summary>
        /// The opened capture device; Devicestart sets it, OnStop closes it, and the console path
        /// in Main reads its Description after OnStart.
        /// </summary>
        static ICaptureDevice device = null;

        /// <summary>
        /// Created in OnStart with a 60000 ms interval and wired to lastpacketSend; OnStop stops it
        /// before anything else.
        /// </summary>
        static System.Timers.Timer lastpacketTimer = null;

        /// <summary>
        /// Win32 profile reader: it copies the value of a key in an INI file into retVal, writing
        /// at most size characters including the terminator, and copies def when the key or section
        /// is missing.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(
            string section,
            string key,
            string def,
            StringBuilder retVal,
            int size,
            string filePath);
        /// <summary>
        /// Set in Main first to the executable's folder and then to the full path of syretec.ini
        /// there; every GetIniValue call reads from it, so it has to be set before the first
        /// setting is read.
        /// </summary>
        private static string localPath;

        /// <summary>
        /// Guards PacketQueue, which the capture thread adds to and the worker thread checks and
        /// swaps.
        /// </summary>
        static object QueueLock = new object();
        /// <summary>
        /// Guards the last* summary fields and sameipcount, which both the worker thread and the
        /// timer's thread-pool callback read and reset.
        /// </summary>
        static object Lock = new object();
        /// <summary>
        /// Null until OnStart creates it. The worker replaces the list object on every batch, so
        /// code that uses it reads the field again under QueueLock rather than keeping a reference.
        /// </summary>
        static List<Capturedata> PacketQueue = null;
        /// <summary>
        /// Set only by OnStop; the worker checks it at the top of each loop pass, so it finishes
        /// the batch in hand before it exits.
        /// </summary>
        static bool BackgroundThreadStop = false;
        
        /// <summary>
        /// Sets only the service name; configuration is read in Main and capture is started in
        /// OnStart.
        /// </summary>
        public SYRETECNetwork()
        {
            InitializeComponent();
        }
    
        /// <summary>
        /// Maps a PID taken from netstat to a process name. If the process has exited since netstat
        /// ran, GetProcessById throws and "-" is returned; "-" is not "Unknown", so Skip_System_Use
        /// does not drop such entries.
        /// </summary>
        static string LookupProcess(int pid)
        {
            string procName;
            try
            {
                procName = Process.GetProcessById(pid).ProcessName;
            }
            catch (Exception)
            {
                procName = "-";
            }
            return procName;
        }

        /// <summary>
        /// Holds only the strings and numbers taken from a packet, so the raw packet is not kept
        /// alive while it waits in the queue.
        /// </summary>
        struct Capturedata
        {
            public string srcip;
            public string dstip;
            public int dstport;
            public int srcport;
            public string protocol;
        }
        /// <summary>
        /// The last* fields describe the current run of consecutive reported entries to one
        /// destination IP; a null or empty lastdstIP means no run is pending.
        /// </summary>
        private static string lastProcess = null;
        private static string lastProtocol = null;
        private static string lastdstIP = null;
        private static string lastsrcIP = null;
        private static int lastPort = 0;
        private static int lastsrcPort = 0;
        /// <summary>
        /// Starts at 1 because the entry that opens a run counts itself; three entries in a row to
        /// the same destination end as "[3]" in the summary.
        /// </summary>
        private static int sameipcount = 1;

        /// <summary>
        /// Timer callback that flushes the pending summary every 60 seconds so a run of identical
        /// destinations is still reported when no different destination follows it.
        /// </summary>
        private static void lastpacketSend(object sender, System.EventArgs e)
        {
            // The worker thread reads and changes the same fields, so the whole flush holds Lock.
            lock (Lock)
            {
                // An empty lastdstIP means there is no pending summary, so nothing is sent.
                if (!String.IsNullOrEmpty(lastdstIP))
                {
                    // The same flags choose the outputs here and in the worker thread, so a
                    // summary flushed by the timer looks the same as one flushed by a change of
                    // destination.
                    if(Settings.b_SYSLOG)
                    {
                        SyslogSend(lastProcess, lastProtocol, lastdstIP, lastsrcIP, lastPort, sameipcount, lastsrcPort);
                    }
                    if (Settings.b_FILE)
                    {
                        FileSend(lastProcess, lastProtocol, lastdstIP, lastsrcIP, lastPort, sameipcount, lastsrcPort);
                    }
                    // Console output is written only when running interactively, not when running
                    // under the service control manager.
                    if (Environment.UserInteractive)
                    {
                        ConsoleSend(lastProcess, lastProtocol, lastdstIP, lastsrcIP, lastPort, sameipcount, lastsrcPort);
                    }
                    // Setting sameipcount back to 1 matches the state the worker thread sets when it
                    // starts a new run.
                    lastProcess = null;
                    lastProtocol = null;
                    lastdstIP = null;
                    lastsrcIP = null;
                    lastPort = 0;
                    lastsrcPort = 0;
                    sameipcount = 1;
                }
            }
        }

        /// <summary>
        /// Capture callback: it only copies addresses, ports and protocol into the queue, leaving
        /// whitelist checks and process lookup, which start netstat, to the worker thread.
        /// </summary>
        static void device_OnPacketArrival(object sender, PacketCapture e)
        {
            // The raw bytes are decoded according to the device's link-layer type; the result is
            // then tested for Ethernet.
            var rawCapture = e.GetPacket();
            var packet = PacketDotNet.Packet.ParsePacket(rawCapture.LinkLayerType, rawCapture.Data);
            try
            {
                // Only Ethernet frames are handled; other link-layer frames are dropped without
                // being queued.
                if (packet is EthernetPacket)
                {
                    // Extract searches the nested payloads for an IP layer and returns null when
                    // the frame carries none, such as an ARP frame, which is then dropped.
                    var ipPacket = packet.Extract<PacketDotNet.IPPacket>();
                    if (ipPacket != null)
                    {
                        Capturedata capturedata = new Capturedata();
                        if (PacketDotNet.ProtocolType.Tcp == ipPacket.Protocol)
                        {
                            // If the TCP layer cannot be extracted, the dereference below throws
                            // and the catch logs the packet and drops it.
                            PacketDotNet.TcpPacket tcp = packet.Extract<PacketDotNet.TcpPacket>();
                            // The protocol field carries a code, "214" for TCP and "215" for UDP,
                            // that Whitelist switches on and that every output writes inside the
                            // leading angle brackets.
                            capturedata.protocol = "214";
                            capturedata.srcport = tcp.SourcePort;
                            capturedata.dstport = tcp.DestinationPort;
                        }
                        if (PacketDotNet.ProtocolType.Udp == ipPacket.Protocol)
                        {
                            PacketDotNet.UdpPacket udp = packet.Extract<PacketDotNet.UdpPacket>();
                            capturedata.protocol = "215";
                            capturedata.srcport = udp.SourcePort;
                            capturedata.dstport = udp.DestinationPort;
                        }
                        // For an IP packet that is neither TCP nor UDP, protocol stays null and
                        // both ports stay 0; such entries match no port range in Whitelist.
                        capturedata.dstip = ipPacket.DestinationAddress.ToString();
                        // Addresses are kept as text because the worker compares them as strings
                        // and looks them up in netstat's text output.
                        capturedata.srcip = ipPacket.SourceAddress.ToString();
                        // The lock is held only for the Add, so the capture thread never waits
                        // while the worker processes a batch.
                        lock (QueueLock)
                        {
                            PacketQueue.Add(capturedata);
                        }
                    }
                }
            }   
            catch (Exception ex)
            {
                // A failure affects only this packet; capture goes on with the next one.
                EventLogger.LogEvent("networklog add queue failed with message: " + ex.Message, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Returns true when a port falls inside any configured range for its protocol: for TCP the
        /// source ranges are checked first, then the destination ranges. Bounds are inclusive, so a
        /// range 1000-2000 matches both 1000 and 2000.
        /// </summary>
        private static bool Whitelist(string protocol, int dstport, int srcport)
        {
            // Stays false unless a range below matches.
            bool trusted = false;
            int i = 0;
            // The codes are set in device_OnPacketArrival, one for TCP and one for UDP.
            switch (protocol)
            {
                case "214":
                    // Source ranges come from the "a-b" entries of Trust_ServicePort_TCP; single
                    // ports from that key are excluded by the capture filter and never reach this
                    // check.
                    if (Settings.Whitelist_SRCTCP_Start.Count >= 1)
                    {
                        for (i = 0; i < Settings.Whitelist_SRCTCP_Start.Count; i++)
                        {
                            // Start and End lists are parallel: index i of each holds the two ends
                            // of the same range, always added in pairs with the smaller end first.
                            if (srcport >= Settings.Whitelist_SRCTCP_Start[i] && srcport <= Settings.Whitelist_SRCTCP_End[i])
                            {
                                trusted = true;
                                break;
                            }
                        }
                    }
                    // Destination ranges are checked only when no source range matched; with a
                    // range 400-500, a destination port of 443 is trusted here.
                    if (!trusted && Settings.Whitelist_DSTTCP_Start.Count >= 1)
                    {
                        for (i = 0; i < Settings.Whitelist_DSTTCP_Start.Count; i++)
                        {
                            if (dstport >= Settings.Whitelist_DSTTCP_Start[i] && dstport <= Settings.Whitelist_DSTTCP_End[i])
                            {
                                trusted = true;
                                break;
                            }
                        }
                    }
                    break;
                // UDP works the same way as TCP, with the lists built from the UDP keys.
                case "215":
                    if (Settings.Whitelist_SRCUDP_Start.Count >= 1)
                    {
                        for (i = 0; i < Settings.Whitelist_SRCUDP_Start.Count; i++)
                        {
                            if (srcport >= Settings.Whitelist_SRCUDP_Start[i] && srcport <= Settings.Whitelist_SRCUDP_End[i])
                            {
                                trusted = true;
                                break;
                            }
                        }
                    }
                    if (!trusted && Settings.Whitelist_DSTUDP_Start.Count >= 1)
                    {
                        for (i = 0; i < Settings.Whitelist_DSTUDP_Start.Count; i++)
                        {
                            if (dstport >= Settings.Whitelist_DSTUDP_Start[i] && dstport <= Settings.Whitelist_DSTUDP_End[i])
                            {
                                trusted = true;
                                break;
                            }
                        }
                    }
                    break;
                // A null or unknown protocol code is never whitelisted.
                default:
                    trusted = false;
                    break;
            }
            return trusted;
        }

        /// <summary>
        /// Runs "netstat -a -n -o" and takes the owning PID from the first row that holds
        /// "ip:port" as one of its addresses. Returns "Unknown" when no row matches, and null if
        /// netstat or the lookup throws.
        /// </summary>
        private static string Processname(string ip, int dstport)
        {
            // Stays null when netstat or the lookup throws; the caller compares the result only
            // with "Unknown", so such entries are not dropped by Skip_System_Use.
            string procName = null;
            try
            {
                using (Process p = new Process())
                {
                    ProcessStartInfo ps = new ProcessStartInfo();
                    // -a lists all connections and listening ports, -n prints numeric addresses so
                    // they can be compared as text with the captured IP, and -o adds the owning
                    // PID column.
                    ps.Arguments = "-a -n -o";
                    ps.FileName = "netstat.exe";
                    // Output can only be redirected with shell execute turned off.
                    ps.UseShellExecute = false;
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.RedirectStandardInput = true;
                    ps.RedirectStandardOutput = true;
                    ps.RedirectStandardError = true;
                    p.StartInfo = ps;
                    p.Start();

                    StreamReader stdOutput = p.StandardOutput;
                    // All output is read before WaitForExit, so netstat cannot block on a full
                    // output pipe while this thread waits for it to exit.
                    string output = stdOutput.ReadToEnd();
                    p.WaitForExit();
                    // Builds the text to search for, e.g. "a.b.c.d:443"; with the spaces added
                    // around it below, "a.b.c.d:44" does not match a row holding "a.b.c.d:443".
                    ip = ip + ":" + dstport;
                    // netstat ends its lines with CRLF, so each row becomes one array element.
                    string[] rows = Regex.Split(output, "\r\n");

                    foreach (string row in rows)
                    {
                        // Both the local and the foreign address column are surrounded by spaces,
                        // so the address may match either one.
                        if (row.Contains(" " + ip + " "))
                        {
                            // For example, "  TCP    a.b.c.d:50000    e.f.g.h:443    ESTABLISHED
                            // 1234" splits into "", "TCP", the two addresses, the state and
                            // "1234".
                            string[] tokens = Regex.Split(row, "\\s+");
                            // Rows with another protocol in the second column are skipped and the
                            // search goes on with the next row.
                            if (tokens.Length > 4 & (tokens[1].Equals("UDP") || tokens[1].Equals("TCP")))
                            {
                                // netstat -o rows have no state column for UDP, so the PID is the
                                // fifth token for UDP and the sixth for TCP; a leading space on
                                // each row makes tokens[0] empty.
                                procName = tokens[1] == "UDP" ? LookupProcess(Convert.ToInt32(tokens[4])) : LookupProcess(Convert.ToInt32(tokens[5]));
                                break;
                            }
                        }
                    }
                    // Reached when no row matched or the name came back empty; "Unknown" is the
                    // value BackgroundThread tests for.
                    if (String.IsNullOrEmpty(procName))
                    {
                        procName = "Unknown";
                    }
                }
            }
            catch (Exception e)
            {
                EventLogger.LogEvent("queue process failed with message: " + e.Message, EventLogEntryType.Warning);
            }
            return procName;
        }

        /// <summary>
        /// Worker loop: it polls the queue every 250 ms while empty and stops only when
        /// BackgroundThreadStop is set, after the current batch is finished.
        /// </summary>
        private static void BackgroundThread()
        {
            while (!BackgroundThreadStop)
            {
                // Emptiness is checked under the lock, but the sleep below happens outside it, so
                // the capture callback is never held up by the wait.
                bool NoPackets = false;
                lock (QueueLock)
                {
                    if (PacketQueue.Count == 0)
                    {
                        NoPackets = true;
                    }
                }

                if (NoPackets)
                {
                    // Polling every 250 ms means a packet may wait up to about a quarter second
                    // before a batch is taken.
                    Thread.Sleep(250);
                    continue;
                }

                List<Capturedata> capturequeue = null;
                lock (QueueLock)
                {
                    // The whole list is swapped out under the lock so the capture callback can
                    // keep adding to a fresh list while this batch is processed without holding
                    // the lock.
                    capturequeue = PacketQueue;
                    PacketQueue = new List<Capturedata>();
                }
             
                // Entries are handled in arrival order; packets that arrive meanwhile go into the
                // fresh list for the next batch.
                foreach (Capturedata capturedata in capturequeue)
                {
                    try
                    {
                        // skip starts as the whitelist result; Skip_System_Use can only add to it.
                        bool skip = Whitelist(capturedata.protocol, capturedata.dstport, capturedata.srcport);

                        // The lookup runs netstat once for every entry, including whitelisted
                        // ones, and searches for the destination address and port.
                        string processName = Processname(capturedata.dstip, capturedata.dstport);

                        // With Skip_System_Use set, connections whose process cannot be found in
                        // netstat are dropped as well as whitelisted ones.
                        if (processName == "Unknown" && Settings.b_SkipSystemUse)
                        {
                            skip = true;
                        }
                        // Skipped entries do not end the current run, so entries to the same
                        // destination on either side of them are still counted together.
                        if (!skip)
                        {
                            // The summary fields are also read and reset by the timer callback on
                            // another thread, so they are compared, counted, sent and replaced
                            // under Lock.
                            lock (Lock)
                            {
                                // Consecutive entries to the same destination IP are merged into
                                // one summary line; only the first entry's process, ports and
                                // protocol are kept, and later ones just raise the count.
                                if (lastdstIP == capturedata.dstip)
                                {
                                    // For entries to A, A, then B, the count for A reaches 2 here,
                                    // and A is reported with "[2]" when B arrives.
                                    sameipcount = sameipcount + 1;
                                }
                                else
                                {
                                    // A new destination flushes the summary of the previous run
                                    // before it is replaced, so each run is reported once, with
                                    // its final count.
                                    if (!String.IsNullOrEmpty(lastdstIP))
                                    {
                                        if (Settings.b_SYSLOG)
                                        {
                                            SyslogSend(lastProcess, lastProtocol, lastdstIP, lastsrcIP, lastPort, sameipcount, lastsrcPort);
                                        }
                                        if (Settings.b_FILE)
                                        {
                                            FileSend(lastProcess, lastProtocol, lastdstIP, lastsrcIP, lastPort, sameipcount, lastsrcPort);
                                        }
                                        if (Environment.UserInteractive)
                                        {
                                            ConsoleSend(lastProcess, lastProtocol, lastdstIP, lastsrcIP, lastPort, sameipcount, lastsrcPort);
                                        }
                                    }

                                    // The new run takes its process, addresses, ports and protocol
                                    // from its first entry.
                                    lastdstIP = capturedata.dstip;
                                    lastsrcIP = capturedata.srcip;
                                    lastProtocol = capturedata.protocol;
                                    lastPort = capturedata.dstport;
                                    lastsrcPort = capturedata.srcport;
                                    lastProcess = processName;
                                    sameipcount = 1;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing entry is logged and the loop goes on with the rest of the
                        // batch.
                        EventLogger.LogEvent("queue process failed with message: " + e.Message, EventLogEntryType.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Formats "&lt;code&gt; name --&gt; src:srcport &gt;&gt; dst:dstport [count]", e.g.
        /// "&lt;code&gt; app --&gt; a.b.c.d:50000 &gt;&gt; e.f.g.h:443 [3]", and sends it as one
        /// UDP datagram to Settings.SYSLOGIP.
        /// </summary>
        private static void SyslogSend(String name, String protocol, String dstip, String srcip, int dstport, int count, int srcport)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<");
            builder.Append(protocol);
            builder.Append(">");
            builder.Append(" ");
            builder.Append(name);
            builder.Append(" --> " + srcip + ":");
            builder.Append(srcport);
            builder.Append(" >> ");
            builder.Append(dstip);
            builder.Append(":");
            builder.Append(dstport);
            builder.Append(" [" + count + "]");

            // Only socket errors are caught here; any other exception reaches the caller's
            // handler.
            UdpClient syslogClient = new UdpClient();
            try
            {
                string outMsg = builder.ToString();
                Byte[] sendBytes = Encoding.UTF8.GetBytes(outMsg);
                // 514 is the standard syslog UDP port; Settings.SYSLOGIP is passed as a host name,
                // so either a name or an address works there.
                syslogClient.Send(sendBytes, sendBytes.Length, Settings.SYSLOGIP, 514);
            }
            catch (SocketException e)
            {
                EventLogger.LogEvent("syslog send failed with message: " + e.Message, EventLogEntryType.Warning);
            }
            finally
            {
                syslogClient.Close();
            }
        }

        /// <summary>
        /// Writes the same line format as SyslogSend to standard output.
        /// </summary>
        private static void ConsoleSend(String name, String protocol, String dstip, String srcip, int dstport, int count, int srcport)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<");
            builder.Append(protocol);
            builder.Append(">");
            builder.Append(" ");
            builder.Append(name);
            builder.Append(" --> " + srcip + ":");
            builder.Append(srcport);
            builder.Append(" >> ");
            builder.Append(dstip);
            builder.Append(":");
            builder.Append(dstport);
            builder.Append(" [" + count + "]");

            try
            {
                Console.WriteLine(builder.ToString());
            }
            catch (SocketException e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Appends one line, prefixed with the current time and "SYRETECFile", to
        /// Log\Network_yyyyMMdd.log next to the executable, so a new file is used each day. The Log
        /// directory is created in Main.
        /// </summary>
        private static void FileSend(String name, String protocol, String dstip, String srcip, int dstport, int count, int srcport)
        {
            try
            {
                // The message text is built the same way as in SyslogSend and ConsoleSend.
                StringBuilder builder = new StringBuilder();
                builder.Append("<");
                builder.Append(protocol);
                builder.Append(">");
                builder.Append(" ");
                builder.Append(name);
                builder.Append(" --> " + srcip + ":");
                builder.Append(srcport);
                builder.Append(" >> ");
                builder.Append(dstip);
                builder.Append(":");
                builder.Append(dstport);
                builder.Append(" [" + count + "]");

                // The path is based on the executable's folder, so it does not depend on the
                // working directory.
                string filepath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                filepath = filepath + "\\Log\\Network_";
                // The local date in yyyyMMdd form goes into the name, so writes after midnight go
                // to a new file.
                filepath = filepath + DateTime.Now.ToString("yyyyMMdd");
                filepath = filepath + ".log";
                // OpenOrCreate with a seek to the end appends to the file rather than overwriting
                // it.
                using (FileStream fs = new FileStream(filepath, FileMode.OpenOrCreate, FileAccess.Write))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.BaseStream.Seek(0, SeekOrigin.End);
                    // The line starts with the current time in the current culture's format, then
                    // the literal tag, then "||" and the message.
                    sw.WriteLine("{0} {1} ||{2}", DateTime.Now.ToString(), "SYRETECFile", builder.ToString());
                }
            }
            catch (Exception e)
            {
                // A failed write is logged and the summary is not retried.
                EventLogger.LogEvent("filesend failed with message: " + e.Message, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Standard component cleanup, followed by the base ServiceBase dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The name set here is the one used by every ServiceController call below, so the two have
        /// to stay equal.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "SYRETECNetwork";
        }

        /// <summary>
        /// Opens the configured capture device in promiscuous mode and applies the filter built in
        /// Main. Returns false on any failure so OnStart can retry.
        /// </summary>
        public static bool Devicestart()
        {
            try
            {
                // The configured number indexes the list of capture devices SharpPcap finds; a
                // number out of range throws and the attempt returns false.
                device = CaptureDeviceList.Instance[Settings.intDevice];
                // The read timeout, in milliseconds, passed to Open.
                int readTimeoutMilliseconds = 1000;
                // Promiscuous mode lets the adapter pass on frames addressed to other machines as
                // well.
                device.Open(DeviceModes.Promiscuous, readTimeoutMilliseconds);
                // Frames addressed to this adapter's own MAC are excluded, so the capture only
                // sees traffic that is not destined to this machine's adapter.
                Settings.CaptureFilter = Settings.CaptureFilter + " and not ether dst " + device.MacAddress;
                // Setting the filter compiles the BPF expression; an invalid expression throws and
                // the attempt fails.
                device.Filter = Settings.CaptureFilter;
                // Added after every other step has worked, so a failed attempt leaves no handler
                // behind for the next attempt to add again.
                device.OnPacketArrival += new PacketArrivalEventHandler(device_OnPacketArrival);
                // StartCapture captures on SharpPcap's own thread, which is the thread that calls
                // device_OnPacketArrival.
                device.StartCapture();
                return true;
            }
            catch (Exception)
            {
                // Closed again, so that the next attempt opens the device anew.
                if (device != null)
                    device.Close();
                // No error detail is kept; OnStart only counts the failed attempt.
                return false;
            }
        }

        /// <summary>
        /// Tries to start the device up to 10 times, 500 ms apart. The queue is created before the
        /// capture, the worker thread and timer start because all of them dereference PacketQueue.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Counts the attempts; the loop stops after 10.
            int count = 0;
            bool check_device = false;
            try
            {
                PacketQueue = new List<Capturedata>();
                for (; count != 10; count++)
                {
                    // Every attempt is followed by a 500 ms sleep, even a successful one, so the
                    // retries can take about 5 seconds in all.
                    check_device = Devicestart();
                    Thread.Sleep(500);
                    if (check_device == true)
                    {
                        // A new Thread is a foreground thread by default, so the process keeps
                        // running until BackgroundThread returns after OnStop sets the stop flag.
                        workThread = new Thread(new ThreadStart(BackgroundThread));
                        workThread.Start();
                        // 60000 ms is 60 seconds; Elapsed runs on a thread-pool thread, which is
                        // why lastpacketSend takes Lock.
                        lastpacketTimer = new System.Timers.Timer(60000);
                        lastpacketTimer.Elapsed += new ElapsedEventHandler(lastpacketSend);
                        // AutoReset defaults to true, so the timer keeps firing every 60 seconds
                        // until OnStop stops it.
                        lastpacketTimer.Enabled = true;
                        lastpacketTimer.Start();
                        break;
                    }
                }
                // If every attempt fails, the process exits with code 1 after logging the failure.
                if (check_device == false)
                {
                    // Reached only when all 10 attempts returned false.
                    EventLogger.LogEvent("Fail to start service.", EventLogEntryType.Warning);
                    if (lastpacketTimer != null)
                        lastpacketTimer.Stop();
                    // Environment.Exit ends the whole process, in service mode as well as in
                    // console mode.
                    Environment.Exit(1);
                }
            }
            catch (Exception e)
            {
                // Exceptions from thread or timer creation are logged here, and the service is
                // left running without them.
                EventLogger.LogEvent("service start failed with message: " + e.Message, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Stops capture first so no new packets arrive, then waits for the worker thread to empty
        /// the queue before signalling it to stop and joining it, and sends the pending summary.
        /// </summary>
        protected override void OnStop()
        {
            // The timer is stopped first; a flush already running still takes Lock, so it cannot
            // mix with the final flush below.
            if(lastpacketTimer != null)
                lastpacketTimer.Stop();
            if (device != null)
            {
                // Capture stops before the queue is drained, so the wait below does not keep
                // seeing new packets.
                device.StopCapture();
                device.Close();
            }

            if (PacketQueue != null)
            {
                // The worker empties the queue by swapping in a new list, so this loop ends once
                // the last batch has been taken, not once it is processed; the Join below waits
                // for the processing.
                while (PacketQueue.Count != 0)
                {
                    Thread.Sleep(10);
                }
                // The flag is set only after the queue is empty, so the worker does not exit with
                // entries still waiting.
                BackgroundThreadStop = true;
                workThread.Join();
                // Called after the Join, so the summary includes every entry of the last batch and
                // is sent with its final count.
                lastpacketSend(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reads a key from syretec.ini through the Win32 profile API. A missing key gives an empty
        /// string, and values are cut to 254 characters.
        /// </summary>
        internal static String GetIniValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(255);
            // The return value is not used; a missing key and an empty value both give "", and
            // callers treat "" as not set.
            GetPrivateProfileString(Section, Key, "", temp, 255, localPath);
            return temp.ToString();
        }

        /// <summary>
        /// The service counts as installed when its Status can be read; any exception, such as the
        /// service not existing, means not installed.
        /// </summary>
        private static bool IsInstalled()
        {
            using (ServiceController controller =
                new ServiceController("SYRETECNetwork"))
            {
                try
                {
                    // The value itself is not used; reading Status is the test, since it throws
                    // when no service of this name exists.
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
        /// Returns true only for the Running state; pending states such as StartPending count as
        /// not running.
        /// </summary>
        private static bool IsRunning()
        {
            using (ServiceController controller =
                new ServiceController("SYRETECNetwork"))
            {
                if (!IsInstalled()) return false;
                return (controller.Status == ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// Builds an installer for this assembly; UseNewContext gives each run its own install log
        /// context.
        /// </summary>
        private static AssemblyInstaller GetInstaller()
        {
            // The installer runs the installer components this assembly defines, with no
            // command-line options.
            AssemblyInstaller installer = new AssemblyInstaller(
                typeof(SYRETECNetwork).Assembly, null);
            installer.UseNewContext = true;
            return installer;
        }

        /// <summary>
        /// Installs and commits; if either step fails, it tries a rollback and rethrows the
        /// original error. Does nothing if already installed.
        /// </summary>
        private static void InstallService()
        {
            if (IsInstalled()) return;

            try
            {
                using (AssemblyInstaller installer = GetInstaller())
                {
                    // The same state dictionary has to be passed to Install, Commit and Rollback,
                    // since the installer stores what it did in it.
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
                            // Rollback errors are swallowed, so the rethrow below reports the
                            // install error, not the rollback error.
                            installer.Rollback(state);
                        }
                        catch { }
                        throw;
                    }
                }
            }
            catch
            {
                // Errors reach Main's handler for "-i", which prints the message.
                throw;
            }
        }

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
                        // Uninstall starts from a new, empty state dictionary.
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

        private static void StartService()
        {
            if (!IsInstalled()) return;

            using (ServiceController controller =
                new ServiceController("SYRETECNetwork"))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        // Start returns before the service is running, so the wait that follows
                        // blocks for up to 10 seconds and throws if the Running state is not
                        // reached.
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

        private static void StopService()
        {
            if (!IsInstalled()) return;

            using (ServiceController controller =
                new ServiceController("SYRETECNetwork"))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        // Stop is followed by a wait of up to 10 seconds for the Stopped state; a
                        // timeout throws to the caller.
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

        /// <summary>
        /// With no arguments it loads syretec.ini and runs as a service, or in the console when
        /// interactive. "-i" installs and starts the service, "-u" stops and uninstalls it, and any
        /// other argument count prints the usage.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // The instance is created before the arguments are checked; the install and
                // uninstall paths do not use it.
                SYRETECNetwork _service = new SYRETECNetwork();
                if (Environment.UserInteractive)
                {
                    // The version is printed only when a console is attached.
                    Console.WriteLine("SYRETEC Network Version:" + Assembly.GetExecutingAssembly().GetName().Version);
                }
                if (args.Length == 0)
                {
                    // These lists hold single ports only; they are used just to build the capture
                    // filter, while "a-b" ranges go into the Settings range lists.
                    List<UInt16> Whitelist_DSTTCP = new List<UInt16>();
                    List<UInt16> Whitelist_DSTUDP = new List<UInt16>();
                    List<UInt16> Whitelist_SRCTCP = new List<UInt16>();
                    List<UInt16> Whitelist_SRCUDP = new List<UInt16>();

                    // The folder holding the executable, where both the Log folder and syretec.ini
                    // are expected.
                    localPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    try
                    {
                        // FileSend writes into this folder; only IOException is ignored here, and
                        // other errors reach the outer handler.
                        System.IO.Directory.CreateDirectory(localPath + "\\Log");
                    }
                    catch (IOException)
                    {
                    }
                    localPath += "\\syretec.ini";
                    FileInfo fi = new FileInfo(localPath);
                    // Without the ini file nothing runs: neither the service nor the console mode
                    // starts.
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

                    {
                        // Boolean settings are on only for the exact lowercase text "true";
                        // anything else, including "True", turns them off.
                        Settings.b_FILE = SYRETECNetwork.GetIniValue("General", "File") == "true";

                        // Syslog_IP is read only when syslog output is on, and an empty value
                        // stops start-up.
                        Settings.b_SYSLOG = SYRETECNetwork.GetIniValue("General", "Syslog") == "true";
                        if (Settings.b_SYSLOG)
                        {
                            Settings.SYSLOGIP = SYRETECNetwork.GetIniValue("General", "Syslog_IP");
                            if (string.IsNullOrEmpty(Settings.SYSLOGIP))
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
                    }

                    {
                        // The device number indexes the capture device list in Devicestart; an
                        // empty or non-numeric value throws here and is reported by the outer
                        // handler.
                        Settings.intDevice = Convert.ToInt16(SYRETECNetwork.GetIniValue("Network", "Device"));
                        // A comma-separated list of host addresses and networks, parsed below into
                        // Whitelist_IP and Whitelist_Net.
                        string Trust_IP = SYRETECNetwork.GetIniValue("Network", "Trust_IP");
                        String[] byIP;
                        String[] subIP;
                        if (!String.IsNullOrEmpty(Trust_IP))
                        {
                            // Entries are split on commas only; an empty key leaves the array null
                            // and the matching loop below is skipped.
                            byIP = Trust_IP.Split(',');
                        }
                        else
                        {
                            byIP = null;
                        }
                        string Trust_ServicePort_TCP = SYRETECNetwork.GetIniValue("Network", "Trust_ServicePort_TCP");
                        String[] byRange_ServiceTCP;
                        if (!String.IsNullOrEmpty(Trust_ServicePort_TCP))
                        {
                            byRange_ServiceTCP = Trust_ServicePort_TCP.Split(',');
                        }
                        else
                        {
                            byRange_ServiceTCP = null;
                        }
                        string Trust_ServicePort_UDP = SYRETECNetwork.GetIniValue("Network", "Trust_ServicePort_UDP");
                        String[] byRange_ServiceUDP;
                        if (!String.IsNullOrEmpty(Trust_ServicePort_UDP))
                        {
                            byRange_ServiceUDP = Trust_ServicePort_UDP.Split(',');
                        }
                        else
                        {
                            byRange_ServiceUDP = null;
                        }
                        string Trust_DestinationPort_TCP = SYRETECNetwork.GetIniValue("Network", "Trust_DestinationPort_TCP");
                        String[] byRange_DestinationTCP;
                        if (!String.IsNullOrEmpty(Trust_DestinationPort_TCP))
                        {
                            byRange_DestinationTCP = Trust_DestinationPort_TCP.Split(',');
                        }
                        else
                        {
                            byRange_DestinationTCP = null;
                        }
                        string Trust_DestinationPort_UDP = SYRETECNetwork.GetIniValue("Network", "Trust_DestinationPort_UDP");
                        String[] byRange_DestinationUDP;
                        if (!String.IsNullOrEmpty(Trust_DestinationPort_UDP))
                        {
                            byRange_DestinationUDP = Trust_DestinationPort_UDP.Split(',');
                        }
                        else
                        {
                            byRange_DestinationUDP = null;
                        }

                        // Read with the same exact "true" rule as the other booleans.
                        Settings.b_SkipSystemUse = SYRETECNetwork.GetIniValue("Network", "Skip_System_Use") == "true";

                        if (byIP != null)
                        {
                            // Each entry is either "A.B.C.D/N" for a network or a plain "A.B.C.D"
                            // for a host.
                            foreach (string ip in byIP)
                            {
                                // Splits into at most two parts, so anything after a second "/"
                                // stays in the prefix text.
                                Regex regex1 = new Regex("/", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                subIP = regex1.Split(ip, 2);
                                // Only prefixes 24, 16 and 8 are used, keeping the first three,
                                // two or one octets: "A.B.C.D/24" becomes "A.B.C". Any other
                                // prefix, or an address without four parts, is ignored without a
                                // message.
                                if (subIP.Length == 2)
                                {
                                    StringBuilder ippart = new StringBuilder();
                                    string[] ipFragments = subIP[0].Split('.');
                                    if (ipFragments.Length == 4)
                                    {
                                        if (subIP[1] == "24")
                                        {
                                            ippart.Append(ipFragments[0]);
                                            ippart.Append(".");
                                            ippart.Append(ipFragments[1]);
                                            ippart.Append(".");
                                            ippart.Append(ipFragments[2]);
                                            Settings.Whitelist_Net.Add(ippart.ToString());
                                        }

                                        if (subIP[1] == "16")
                                        {
                                            ippart.Append(ipFragments[0]);
                                            ippart.Append(".");
                                            ippart.Append(ipFragments[1]);
                                            Settings.Whitelist_Net.Add(ippart.ToString());
                                        }

                                        if (subIP[1] == "8")
                                        {
                                            ippart.Append(ipFragments[0]);
                                            Settings.Whitelist_Net.Add(ippart.ToString());
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a "/", an entry is accepted only if it has four
                                    // dot-separated parts, and it is then used as a host
                                    // exclusion.
                                    string[] ipFragments = subIP[0].Split('.');
                                    if (ipFragments.Length == 4)
                                    {
                                        Settings.Whitelist_IP.Add(subIP[0]);
                                    }
                                }
                            }
                        }

                        if (byRange_ServiceTCP != null)
                        {
                            foreach (string scport_tcp in byRange_ServiceTCP)
                            {
                                // Splits on the first "-" only, so "a-b" gives two parts and a
                                // single port gives one.
                                Regex regex1 = new Regex("-", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                String[] SCPort = regex1.Split(scport_tcp, 2);
                                // An "a-b" entry becomes an inclusive range checked in Whitelist,
                                // with the ends ordered so "2000-1000" is stored as 1000 to 2000.
                                // A single port goes into the capture filter instead, and a value
                                // outside 0-65535 or non-numeric throws.
                                if (SCPort.Length == 2)
                                {
                                    // Both ends must parse as 0-65535; a bad value throws to the
                                    // outer handler and start-up stops.
                                    UInt16 output1 = Convert.ToUInt16(SCPort[0]);
                                    UInt16 output2 = Convert.ToUInt16(SCPort[1]);
                                    if (output1 < output2)
                                    {
                                        Settings.Whitelist_SRCTCP_Start.Add(output1);
                                        Settings.Whitelist_SRCTCP_End.Add(output2);
                                    }
                                    else
                                    {
                                        Settings.Whitelist_SRCTCP_Start.Add(output2);
                                        Settings.Whitelist_SRCTCP_End.Add(output1);
                                    }
                                }
                                else
                                {
                                    // A single port is excluded in the capture filter as "not tcp
                                    // src port N".
                                    UInt16 output = Convert.ToUInt16(scport_tcp);
                                    Whitelist_SRCTCP.Add(output);
                                }
                            }
                        }

                        // The same parsing for UDP service ports, filling the UDP source lists.
                        if (byRange_ServiceUDP != null)
                        {
                            foreach (string scport_udp in byRange_ServiceUDP)
                            {
                                Regex regex1 = new Regex("-", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                String[] SCPort = regex1.Split(scport_udp, 2);
                                if (SCPort.Length == 2)
                                {
                                    UInt16 output1 = Convert.ToUInt16(SCPort[0]);
                                    UInt16 output2 = Convert.ToUInt16(SCPort[1]);
                                    if (output1 < output2)
                                    {
                                        Settings.Whitelist_SRCUDP_Start.Add(output1);
                                        Settings.Whitelist_SRCUDP_End.Add(output2);
                                    }
                                    else
                                    {
                                        Settings.Whitelist_SRCUDP_Start.Add(output2);
                                        Settings.Whitelist_SRCUDP_End.Add(output1);
                                    }
                                }
                                else
                                {
                                    UInt16 output = Convert.ToUInt16(scport_udp);
                                    Whitelist_SRCUDP.Add(output);
                                }
                            }
                        }

                        // The same parsing for TCP destination ports; ranges are checked in
                        // Whitelist against the destination port.
                        if (byRange_DestinationTCP != null)
                        {
                            foreach (string dstport_tcp in byRange_DestinationTCP)
                            {
                                Regex regex1 = new Regex("-", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                String[] DSTPort = regex1.Split(dstport_tcp, 2);
                                if (DSTPort.Length == 2)
                                {
                                    UInt16 output1 = Convert.ToUInt16(DSTPort[0]);
                                    UInt16 output2 = Convert.ToUInt16(DSTPort[1]);
                                    if (output1 < output2)
                                    {
                                        Settings.Whitelist_DSTTCP_Start.Add(output1);
                                        Settings.Whitelist_DSTTCP_End.Add(output2);
                                    }
                                    else
                                    {
                                        Settings.Whitelist_DSTTCP_Start.Add(output2);
                                        Settings.Whitelist_DSTTCP_End.Add(output1);
                                    }
                                }
                                else
                                {
                                    UInt16 output = Convert.ToUInt16(dstport_tcp);
                                    Whitelist_DSTTCP.Add(output);
                                }
                            }
                        }

                        // The same parsing for UDP destination ports.
                        if (byRange_DestinationUDP != null)
                        {
                            foreach (string dstport_udp in byRange_DestinationUDP)
                            {
                                Regex regex1 = new Regex("-", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                String[] DSTPort = regex1.Split(dstport_udp, 2);
                                if (DSTPort.Length == 2)
                                {
                                    UInt16 output1 = Convert.ToUInt16(DSTPort[0]);
                                    UInt16 output2 = Convert.ToUInt16(DSTPort[1]);
                                    if (output1 < output2)
                                    {
                                        Settings.Whitelist_DSTUDP_Start.Add(output1);
                                        Settings.Whitelist_DSTUDP_End.Add(output2);
                                    }
                                    else
                                    {
                                        Settings.Whitelist_DSTUDP_Start.Add(output2);
                                        Settings.Whitelist_DSTUDP_End.Add(output1);
                                    }
                                }
                                else
                                {
                                    UInt16 output = Convert.ToUInt16(dstport_udp);
                                    Whitelist_DSTUDP.Add(output);
                                }
                            }
                        }

                        // Builds a BPF expression that excludes every trusted network, host and
                        // single port, for example "(tcp or udp) and not dst net 10 and not tcp
                        // dst port 80". Devicestart later appends the own-MAC exclusion to it.
                        StringBuilder filter = new StringBuilder();
                        // Only TCP and UDP are captured at all; each group below adds exclusions
                        // joined with "and".
                        filter.Append("(tcp or udp) ");

                        // No leading space is needed here because the base text ends with a space;
                        // later groups start with " and ".
                        if (Settings.Whitelist_Net.Count >= 1)
                        {
                            filter.Append("and ");
                            for (int i = 0; i < Settings.Whitelist_Net.Count; i++)
                            {
                                filter.Append("not ");
                                filter.Append("dst net ");
                                filter.Append(Settings.Whitelist_Net[i]);
                                if (i != (Settings.Whitelist_Net.Count - 1))
                                {
                                    filter.Append(" and ");
                                }
                            }
                        }

                        // Each trusted host becomes "not dst host A.B.C.D".
                        if (Settings.Whitelist_IP.Count >= 1)
                        {
                            filter.Append(" and ");
                            for (int i = 0; i < Settings.Whitelist_IP.Count; i++)
                            {
                                filter.Append("not ");
                                filter.Append("dst host ");
                                filter.Append(Settings.Whitelist_IP[i]);
                                if (i != (Settings.Whitelist_IP.Count - 1))
                                {
                                    filter.Append(" and ");
                                }
                            }
                        }

                        // Each single trusted TCP service port becomes "not tcp src port N".
                        if (Whitelist_SRCTCP.Count >= 1)
                        {
                            filter.Append(" and ");
                            for (int i = 0; i < Whitelist_SRCTCP.Count; i++)
                            {
                                filter.Append("not ");
                                filter.Append("tcp src port ");
                                filter.Append(Whitelist_SRCTCP[i]);
                                if (i != (Whitelist_SRCTCP.Count - 1))
                                {
                                    filter.Append(" and ");
                                }
                            }
                        }

                        // Each single trusted TCP destination port becomes "not tcp dst port N".
                        if (Whitelist_DSTTCP.Count >= 1)
                        {
                            filter.Append(" and ");
                            for (int i = 0; i < Whitelist_DSTTCP.Count; i++)
                            {
                                filter.Append("not ");
                                filter.Append("tcp dst port ");
                                filter.Append(Whitelist_DSTTCP[i]);
                                if (i != (Whitelist_DSTTCP.Count - 1))
                                {
                                    filter.Append(" and ");
                                }
                            }
                        }

                        // Each single trusted UDP service port becomes "not udp src port N".
                        if (Whitelist_SRCUDP.Count >= 1)
                        {
                            filter.Append(" and ");
                            for (int i = 0; i < Whitelist_SRCUDP.Count; i++)
                            {
                                filter.Append("not ");
                                filter.Append("udp src port ");
                                filter.Append(Whitelist_SRCUDP[i]);
                                if (i != (Whitelist_SRCUDP.Count - 1))
                                {
                                    filter.Append(" and ");
                                }
                            }
                        }

                        // Each single trusted UDP destination port becomes "not udp dst port N".
                        if (Whitelist_DSTUDP.Count >= 1)
                        {
                            filter.Append(" and ");
                            for (int i = 0; i < Whitelist_DSTUDP.Count; i++)
                            {
                                filter.Append("not ");
                                filter.Append("udp dst port ");
                                filter.Append(Whitelist_DSTUDP[i]);
                                if (i != (Whitelist_DSTUDP.Count - 1))
                                {
                                    filter.Append(" and ");
                                }
                            }
                        }

                        // Stored for Devicestart, which appends the own-MAC exclusion before it
                        // applies the filter.
                        Settings.CaptureFilter = filter.ToString();

                        // Run under the service control manager when not interactive; otherwise
                        // the same OnStart and OnStop run from the console until a key is pressed.
                        if (!Environment.UserInteractive)
                        {
                            // Run blocks while the service control manager calls OnStart and
                            // OnStop, and returns when the service stops.
                            ServiceBase.Run(_service);
                        }
                        else
                        {
                            try
                            {
                                // The path printed here is only shown; "\\log" names the same
                                // folder as the "\\Log" used by FileSend, since Windows paths
                                // ignore case.
                                string filepath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                                filepath = filepath + "\\log";
                                Console.WriteLine("Starting...");
                                // OnStart is called directly here; if no attempt opens the device,
                                // it ends the process before the lines below run.
                                _service.OnStart(args);
                                Console.WriteLine("Monitoring");
                                // device was set by Devicestart inside OnStart.
                                Console.WriteLine("     Device: {0}", SYRETECNetwork.device.Description);
                                Console.WriteLine("");
                                Console.WriteLine("Logging");
                                Console.WriteLine("     Syslog Send: {0}", Settings.b_SYSLOG);
                                Console.WriteLine("     Syslog IP: {0}", Settings.SYSLOGIP);
                                Console.WriteLine("     File Write: {0}", Settings.b_FILE);
                                Console.WriteLine("     File log Path: {0}", filepath);
                                Console.WriteLine("");
                                Console.WriteLine("Filter");
                                Console.WriteLine("     Trust IP: {0}", Trust_IP);
                                Console.WriteLine("     Trust DST TCP: {0}", Trust_DestinationPort_TCP);
                                Console.WriteLine("     Trust DST UDP: {0}", Trust_DestinationPort_UDP);
                                Console.WriteLine("     Trust SRC TCP: {0}", Trust_ServicePort_TCP);
                                Console.WriteLine("     Trust SRC UDP: {0}", Trust_ServicePort_UDP);

                                Console.WriteLine("     Skip System Use: {0}", Settings.b_SkipSystemUse);
                                Console.WriteLine("");
                                Console.WriteLine("System running; press any key to stop");
                                // Capture goes on in other threads until a key is pressed.
                                Console.ReadKey(true);
                                // The same shutdown as in service mode: stop capture, drain the
                                // queue, join the worker and flush.
                                _service.OnStop();
                                Console.WriteLine("System stopped");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.ToString());
                                return;
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Only a single argument selects an action; two or more just print the
                        // usage.
                        if (args.Length == 1)
                        {
                            switch (args[0])
                            {
                                case "-i":
                                    // The service is started right after installing, and
                                    // StartService waits up to 10 seconds for it to run.
                                    InstallService();
                                    StartService();
                                    Console.WriteLine("Success to install services of SYRETEC Network");
                                    break;
                                case "-u":
                                    // The service is stopped first, so it is no longer running
                                    // when its registration is removed.
                                    StopService();
                                    UninstallService();
                                    Console.WriteLine("Success to uninstall services of SYRETEC Network");
                                    break;
                                default:
                                    // The exception is caught just below and printed with the
                                    // error prefix.
                                    throw new ArgumentException("Unknown option: " + args[0]);
                            }
                        }
                        else
                        {
                            // The usage lists only the two options that the switch above handles.
                            Console.WriteLine("Option");
                            Console.WriteLine("     -i: install services of SYRETEC Network");
                            Console.WriteLine("     -u: uninstall services of SYRETEC Network");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("SYRETEC Network Error: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches start-up errors such as a port or device value that cannot be parsed;
                // interactively it waits for a key so the message can be read.
                if (Environment.UserInteractive)
                {
                    Console.WriteLine("Can't start with message: {0}", e.Message);
                    Console.WriteLine("press any key to stop");
                    Console.ReadKey(true);

                }
                else
                {
                    EventLogger.LogEvent("SYRETEC Event Error: " + e.Message, EventLogEntryType.Warning);
                }
            }
        }
    }
}
