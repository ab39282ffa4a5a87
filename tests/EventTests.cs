/*
 * Runs the SYRETECEvent service against the harness's file-based event log, then checks what
 * reaches the syslog listener and the service's Log file. Each test fills the Ini template, starts
 * the service through Service, writes entries with Host.Write and polls with Host.WaitFor until
 * the expected report shows up in both outputs. Service.Syslog keeps every datagram it has seen,
 * so repeated checks within one run accumulate rather than consume. The last test starts the
 * service with no syretec.ini and reads the warning it leaves in the Application log.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Syretec.Tests
{
    public class EventTests
    {
        /// <summary>
        /// The {0} slot follows Text=, so an empty argument reports every logon and "CORP" keeps
        /// only logons whose message holds that text.
        /// </summary>
        const string Ini = "[General]\nSyslog=true\nSyslog_IP=127.0.0.1\nFile=true\n"
            + "[Eventlog]\nSystem=true\nApplication=true\nLogin_Success=true\nLogin_Fail=true\nText={0}\n";

        /// <summary>A logon message as Windows lays it out, with its network account name line.</summary>
        static string Logon(string account, string address, string process)
        {
            // Expected reports pair the Source Network Address with the New Logon account name, so
            // the Subject's SYSTEM and the dash on the Network Account Name line must never be
            // picked up.
            return "An account was logged on.\r\n\r\nSubject:\r\n\tAccount Name:\t\tSYSTEM\r\n\r\n"
                + "New Logon:\r\n\tAccount Name:\t\t" + account + "\r\n\tNetwork Account Name:\t-\r\n\r\n"
                + "Process Information:\r\n\tProcess Name:\t\t" + process + "\r\n\r\n"
                + "Network Information:\r\n\tSource Network Address:\t" + address + "\r\n\tSource Port:\t\t0\r\n";
        }

        /// <summary>
        /// Service.Log cuts each line from the word before " ||", so the expected text gets that
        /// word prepended; logon reports keep their priority prefix in the Log, while warning and
        /// error reports do not.
        /// </summary>
        static bool Reported(Service service, string syslog, string log)
        {
            return service.Syslog().Contains(syslog) && service.Log().Contains("JalvoLio ||" + log);
        }

        [Fact]
        public void ReportsWarningsErrorsAndLogons()
        {
            using (var service = new Service("SYRETECEvent", "Eventlog", string.Format(Ini, "")))
            {
                // Entries written before the service has read the log's size are never reported.
                Assert.True(Host.WaitFor(() =>
                {
                    // A copy written before the service seeded its count is skipped, so the
                    // warning is rewritten each pass, with 2 seconds per try and up to 40 seconds
                    // in all.
                    Host.Write("Application", "TestApp", "disk almost full\r\nsecond line", EventLogEntryType.Warning, 2001);
                    // Only the first line of the two-line message is expected in the report.
                    return Host.WaitFor(() => Reported(service, "<236> EventID: 2001 --> TestApp: disk almost full",
                        "EventID: 2001 --> TestApp: disk almost full"), 2);
                }, 40));

                // This Information entry is the one the final two asserts look for, and they
                // expect it to appear in neither output.
                Host.Write("Application", "TestApp", "all is well", EventLogEntryType.Information, 2002);
                // An Error in the System log; as with the warning, only its first line is
                // expected.
                Host.Write("System", "TestSys", "driver failed\r\ndetails", EventLogEntryType.Error, 7000);
                Assert.True(Host.WaitFor(() => Reported(service, "<27> EventID: 7000 --> TestSys: driver failed",
                    "EventID: 7000 --> TestSys: driver failed")));

                // A successful logon through winlogon, expected with a priority prefix that
                // differs from the failed logons below.
                Host.Write("Security", "TestSecurity", Logon("alice", "10.1.2.3", "C:\\Windows\\System32\\winlogon.exe"), EventLogEntryType.SuccessAudit, 4624);
                Assert.True(Host.WaitFor(() => Reported(service, "<198> 10.1.2.3 --> alice", "<198> 10.1.2.3 --> alice")));

                // Several logons written before one notification is handled are each reported.
                Host.Write("Security", "TestSecurity", Logon("mallory", "10.9.8.7", "-"), EventLogEntryType.FailureAudit, 4625);
                Host.Write("Security", "TestSecurity", Logon("trudy", "10.9.8.6", "-"), EventLogEntryType.FailureAudit, 4625);
                Assert.True(Host.WaitFor(() => Reported(service, "<199> 10.9.8.7 --> mallory", "<199> 10.9.8.7 --> mallory")));
                Assert.True(Host.WaitFor(() => Reported(service, "<199> 10.9.8.6 --> trudy", "<199> 10.9.8.6 --> trudy")));

                // Checked last, after later entries were reported, so the Information entry has
                // certainly been handled by then.
                Assert.DoesNotContain(service.Syslog(), m => m.Contains("2002"));
                Assert.DoesNotContain(service.Log(), m => m.Contains("2002"));
            }
        }

        [Fact]
        public void ReportsOnlyLogonsThatHoldTheTextAndNameWinlogon()
        {
            using (var service = new Service("SYRETECEvent", "Eventlog", string.Format(Ini, "CORP")))
            {
                // The same retry as the first test, using a failed logon that holds CORP.
                Assert.True(Host.WaitFor(() =>
                {
                    Host.Write("Security", "TestSecurity", Logon("CORP\\bob", "10.0.0.1", "-"), EventLogEntryType.FailureAudit, 4625);
                    return Host.WaitFor(() => service.Syslog().Contains("<199> 10.0.0.1 --> CORP\\bob"), 2);
                }, 40));

                // This failed logon lacks CORP, so it is expected to be left out.
                Host.Write("Security", "TestSecurity", Logon("eve", "10.0.0.2", "-"), EventLogEntryType.FailureAudit, 4625);
                // The pauses give each entry time to be handled, so the final comparison would
                // catch any report from the first two.
                Thread.Sleep(2000);
                // This one holds CORP but names explorer rather than winlogon, so it is left out
                // too.
                Host.Write("Security", "TestSecurity", Logon("CORP\\amy", "10.0.0.3", "C:\\Windows\\explorer.exe"), EventLogEntryType.SuccessAudit, 4624);
                Thread.Sleep(2000);
                Host.Write("Security", "TestSecurity", Logon("CORP\\joe", "10.0.0.4", "C:\\Windows\\System32\\winlogon.exe"), EventLogEntryType.SuccessAudit, 4624);
                Assert.True(Host.WaitFor(() => service.Syslog().Contains("<198> 10.0.0.4 --> CORP\\joe")));

                // Distinct is used because the retry loop may have written the first logon more
                // than once.
                Assert.Equal(new[] { "<199> 10.0.0.1 --> CORP\\bob", "<198> 10.0.0.4 --> CORP\\joe" },
                    service.Syslog().Distinct().ToArray());
            }
        }

        [Fact]
        public void EndsWithAWarningWhenSyretecIniIsMissing()
        {
            // Counting first lets Host.Application skip entries from earlier tests.
            int from = Host.Count("Application");
            // With a null ini no syretec.ini exists in the service folder, since Service never
            // copies the one from bin.
            using (var service = new Service("SYRETECEvent", "Eventlog", null))
            {
                // The service must end on its own within 20 seconds.
                Assert.True(service.Ended(20));
                Assert.Contains("can't read syretec.ini file. you must check syretec.ini file.", Host.Application("JalvoLio", from));
            }
        }
    }
}
