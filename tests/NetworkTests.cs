using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using ProtocolType = PacketDotNet.ProtocolType;
using PacketDotNet;
using SharpPcap;
using Xunit;

namespace Syretec.Tests
{
    public class NetworkTests
    {
        static readonly CaptureDeviceList devices = CaptureDeviceList.Instance;
        /// <summary>
        /// The ini's Device value is this index written as text.
        /// </summary>
        static readonly int lo = devices.ToList().FindIndex(d => d.Name == "lo");

        /// <summary>
        /// trustIp takes single addresses or CIDR ranges; the port lists take single ports or a
        /// dash range, and the service-port lists stay empty.
        /// </summary>
        static string Ini(string device, string trustIp, string trustTcp, string trustUdp, string skip)
        {
            return "[General]\nSyslog=true\nSyslog_IP=127.0.0.1\nFile=true\n"
                + "[Network]\nDevice=" + device + "\nTrust_IP=" + trustIp + "\nTrust_ServicePort_TCP=\nTrust_ServicePort_UDP=\n"
                + "Trust_DestinationPort_TCP=" + trustTcp + "\nTrust_DestinationPort_UDP=" + trustUdp + "\nSkip_System_Use=" + skip + "\n";
        }

        /// <summary>
        /// Sends one Ethernet frame on lo, or on the device given. Its destination MAC is not lo's
        /// own 000000000000, so the service's "not ether dst" filter lets it through.
        /// </summary>
        static void Send(ProtocolType protocol, int sourcePort, string destination, int destinationPort, ILiveDevice device = null)
        {
            // The fixed source address is why every expected report begins with 127.0.0.5.
            var ip = new IPv4Packet(IPAddress.Parse("127.0.0.5"), IPAddress.Parse(destination)) { Protocol = protocol };
            ip.PayloadPacket = protocol == ProtocolType.Tcp
                ? (Packet)new TcpPacket((ushort)sourcePort, (ushort)destinationPort)
                : new UdpPacket((ushort)sourcePort, (ushort)destinationPort);
            var frame = new EthernetPacket(PhysicalAddress.Parse("02-00-00-00-00-01"), PhysicalAddress.Parse("02-00-00-00-00-02"), EthernetType.IPv4) { PayloadPacket = ip };
            // Run after the payload is attached, so the IPv4 length and checksum cover the TCP or
            // UDP header.
            ip.UpdateCalculatedValues();
            device = device ?? devices[lo];
            // The device is opened and closed for each frame, so callers need no setup.
            device.Open();
            device.SendPacket(frame);
            device.Close();
        }

        /// <summary>
        /// Capture starts some time after the process: frames go to two owned addresses by turns
        /// until the first of them is reported.
        /// </summary>
        static void WaitForCapture(Service service, ILiveDevice device = null)
        {
            Assert.True(Host.WaitFor(() =>
            {
                Send(ProtocolType.Udp, 40100, "127.0.0.1", 514, device);
                Send(ProtocolType.Udp, 40100, "127.0.0.2", 6000, device);
                // Alternating destinations means no two frames in a row match, so each run counts
                // one and its report ends in [1].
                return Host.WaitFor(() => service.Syslog().Any(m => m.EndsWith(">> 127.0.0.1:514 [1]")), 1);
            }, 40));
        }

        /// <summary>
        /// Binding a UDP socket gives the address and port an owning process.
        /// </summary>
        static UdpClient Own(string address, int port)
        {
            return new UdpClient(new IPEndPoint(IPAddress.Parse(address), port));
        }

        [Fact]
        public void ReportsEachRunOfFramesWithItsCountAndProcess()
        {
            // The name that other processes see: the file name of this process's executable.
            var readlink = Process.Start(new ProcessStartInfo("readlink", "/proc/" + Process.GetCurrentProcess().Id + "/exe") { UseShellExecute = false, RedirectStandardOutput = true });
            // This process owns the syslog port, so its executable's file name is the name the UDP
            // report should carry.
            string me = Path.GetFileName(readlink.StandardOutput.ReadToEnd().Trim());
            using (Own("127.0.0.2", 6000))
            using (var service = new Service("SYRETECNetwork", "Network", Ini(lo.ToString(), "", "", "", "false")))
            {
                WaitForCapture(service);
                // These two identical frames to the unbound port 80 form one run, reported with
                // [2] and an Unknown owner.
                Send(ProtocolType.Tcp, 40000, "127.0.0.7", 80);
                Send(ProtocolType.Tcp, 40000, "127.0.0.7", 80);
                // This frame differs, so it ends the TCP run, and it is credited to this process.
                Send(ProtocolType.Udp, 40001, "127.0.0.1", 514);
                // Nothing follows this frame, so its run stays pending until the service stops.
                Send(ProtocolType.Tcp, 40002, "127.0.0.9", 9);

                string tcp = "<214> Unknown --> 127.0.0.5:40000 >> 127.0.0.7:80 [2]";
                string udp = "<215> " + me + " --> 127.0.0.5:40001 >> 127.0.0.1:514 [1]";
                // The UDP report is awaited without an assert, since the asserts below check both
                // reports.
                Host.WaitFor(() => service.Syslog().Contains(udp));
                Assert.Contains(udp, service.Syslog());
                Assert.Contains(tcp, service.Syslog());
                // The Log lines carry the SYRETECFile word even for this service.
                Assert.Contains("SYRETECFile ||" + tcp, service.Log());
                Assert.Contains("SYRETECFile ||" + udp, service.Log());
            }
            // The run still pending when the service stops is sent by OnStop.
            Assert.Contains("<214> Unknown --> 127.0.0.5:40002 >> 127.0.0.9:9 [1]", Host.Syslog());
        }

        [Fact]
        public void ReportsEachRunOnceWhenTheLogFileCannotBeWritten()
        {
            using (var service = new Service("SYRETECNetwork", "Network", Ini(lo.ToString(), "", "", "", "false")))
            {
                // A folder that holds the Log file's name: writing the Log file is refused.
                Directory.CreateDirectory(Path.Combine(service.Folder, "Log", "Network_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
                WaitForCapture(service);
                // Three different frames in a row: each ends the previous run, and the last ends
                // the run to port 9.
                Send(ProtocolType.Tcp, 40000, "127.0.0.7", 80);
                Send(ProtocolType.Tcp, 40002, "127.0.0.9", 9);
                Send(ProtocolType.Udp, 40001, "127.0.0.1", 514);

                Assert.True(Host.WaitFor(() => service.Syslog().Contains("<214> Unknown --> 127.0.0.5:40002 >> 127.0.0.9:9 [1]")));
                Assert.Single(service.Syslog(), m => m.Contains("127.0.0.7"));
            }
        }

        [Fact]
        public void StartsCapturingWhenTheDeviceComesUpOnALaterTry()
        {
            // A veth pair: frames sent on one end arrive on the other, and setting up the pair
            // needs rights to manage network links.
            Process.Start("ip", "link add syretec0 type veth peer name syretec1").WaitForExit();
            try
            {
                // The list as the service sees it while syretec0 is down.
                var list = CaptureDeviceList.New().ToList();
                // The index comes from a list read after the pair exists, which matches the list
                // the service builds.
                using (var service = new Service("SYRETECNetwork", "Network", Ini(list.FindIndex(d => d.Name == "syretec0").ToString(), "", "", "", "false")))
                {
                    // The first tries, which begin once Main has made the Log folder, find it down.
                    Assert.True(Host.WaitFor(() => Directory.Exists(Path.Combine(service.Folder, "Log"))));
                    // The pause makes sure at least one capture try meets the device while it is
                    // down.
                    Thread.Sleep(1500);
                    Process.Start("ip", "link set syretec1 up").WaitForExit();
                    Process.Start("ip", "link set syretec0 up").WaitForExit();
                    // Frames are sent on the peer, so they arrive on syretec0, where the service
                    // captures.
                    WaitForCapture(service, list.Find(d => d.Name == "syretec1"));
                    // Every report carries [1], so no run was merged or counted twice once capture
                    // began.
                    Assert.All(service.Syslog(), m => Assert.EndsWith(" [1]", m));
                }
            }
            finally
            {
                // Deleting one end removes both ends of the pair.
                Process.Start("ip", "link del syretec0").WaitForExit();
            }
        }

        [Fact]
        public void LeavesOutTrustedHostsAndPortsAndUnownedDestinations()
        {
            // Binding these destinations means only the trust and port rules can leave them out;
            // the last one is the only one that is owned and untrusted.
            var owned = new List<UdpClient> { Own("127.0.0.2", 6000), Own("127.0.1.9", 6000), Own("127.0.0.8", 6000), Own("127.0.0.11", 5050), Own("127.0.0.12", 6000) };
            // Gives the TCP port an owner, so only the trusted port 8080 can exclude it.
            var listener = new TcpListener(IPAddress.Parse("127.0.0.10"), 8080);
            listener.Start();
            try
            {
                // Trusts a /24 and one address, TCP destination port 8080 and UDP ports 5000 to
                // 5100, and turns on Skip_System_Use.
                using (var service = new Service("SYRETECNetwork", "Network", Ini(lo.ToString(), "127.0.1.0/24,127.0.0.8", "8080", "5000-5100", "true")))
                {
                    WaitForCapture(service);
                    Send(ProtocolType.Udp, 40000, "127.0.1.9", 6000);
                    Send(ProtocolType.Udp, 40000, "127.0.0.8", 6000);
                    Send(ProtocolType.Tcp, 40000, "127.0.0.10", 8080);
                    // Port 5050 lies in the trusted 5000-5100 range.
                    Send(ProtocolType.Udp, 40000, "127.0.0.11", 5050);
                    // Nothing is bound here, so this unowned destination is expected to be left
                    // out.
                    Send(ProtocolType.Tcp, 40000, "127.0.0.7", 80);
                    Send(ProtocolType.Udp, 40000, "127.0.0.12", 6000);
                    // This frame differs from the one before, so it ends that run and gets it
                    // reported while the service still runs.
                    Send(ProtocolType.Udp, 40000, "127.0.0.1", 514);

                    Assert.True(Host.WaitFor(() => service.Syslog().Any(m => m.EndsWith("127.0.0.5:40000 >> 127.0.0.12:6000 [1]"))));
                    Assert.DoesNotContain(service.Syslog(), m => new[] { "127.0.1.9", "127.0.0.8", "127.0.0.10", "127.0.0.11", "127.0.0.7" }.Any(m.Contains));
                }
            }
            finally
            {
                owned.ForEach(c => c.Close());
                listener.Stop();
            }
        }

        [Fact]
        public void GivesUpWhenTheDeviceIsNotThere()
        {
            int from = Host.Count("Application");
            // devices.Count is one past the last valid index, so no device matches it.
            using (var service = new Service("SYRETECNetwork", "Network", Ini(devices.Count.ToString(), "", "", "", "false")))
            {
                // The service retries the device and then must exit on its own within 60 seconds.
                Assert.True(service.Ended(60));
                Assert.Contains("Fail to start service.", Host.Application("SYRETECFile", from));
            }
        }
    }
}
