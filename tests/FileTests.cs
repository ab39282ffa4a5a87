/*
 * Runs the SYRETECFile service on fresh temporary folders and checks three things: whether it
 * keeps running, what it reports when a watched file is deleted, and the warnings it writes under
 * its own source to the Application log. Warnings are read through Host.Application from an entry
 * count taken before each start. In this way, entries from earlier runs are skipped.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Syretec.Tests
{
    public class FileTests
    {
        /// <summary>
        /// DirectoryPath takes a comma-separated list, and each folder is watched with its
        /// subdirectories, with create and delete reporting on.
        /// </summary>
        static string Ini(string syslogIp, string directory)
        {
            return "[General]\nSyslog=true\nSyslog_IP=" + syslogIp + "\nFile=true\n"
                + "[File]\nDirectoryPath=" + directory + "\nTrust_List=\nFileType=\nInclude_Subdirectory=true\nCreate=true\nDelete=true\n";
        }

        [Fact]
        public void StartsWatchingAnExistingFolderAndWarnsOfAMissingOne()
        {
            string watched = Host.NewFolder("watched");
            int from = Host.Count("Application");
            using (var service = new Service("SYRETECFile", "File", Ini("127.0.0.1", watched)))
            {
                // Five seconds without ending shows that an existing folder lets the service
                // start.
                Thread.Sleep(5000);
                Assert.False(service.Ended(0));
            }
            // Checked after Dispose, so the whole run produced no warning.
            Assert.Empty(Host.Application("SYRETECFile", from));

            // A missing folder after an existing one: the existing one is still reported. Mono
            // can't read a file's owner, and a deleted file has none left to read.
            string file = Path.Combine(watched, "a.txt");
            // Written before the service starts, so deleting it is the only change in the watched
            // folder.
            File.WriteAllText(file, "a");
            from = Host.Count("Application");
            using (var service = new Service("SYRETECFile", "File", Ini("127.0.0.1", watched + "," + Path.Combine(watched, "missing"))))
            {
                // The missing folder yields a start warning, yet the service keeps watching the
                // existing one.
                Assert.True(Host.WaitFor(() => Host.Application("SYRETECFile", from).Exists(m => m.StartsWith("file monitor cant start with message: "))));
                File.Delete(file);
                // A deletion is reported with an Unknown owner, and the Log line puts <Deleted>
                // where syslog has the priority.
                Assert.True(Host.WaitFor(() => service.Syslog().Contains("<207> Unknown --> " + file)));
                Assert.Contains("SYRETECFile ||<Deleted> Unknown --> " + file, service.Log());
            }
        }

        [Fact]
        public void WarnsOfAnOwnerItCannotReadAndOfALogFileItCannotWrite()
        {
            string watched = Host.NewFolder("watched");
            int from = Host.Count("Application");
            using (var service = new Service("SYRETECFile", "File", Ini("127.0.0.1", watched)))
            {
                // A folder that holds the Log file's name: writing the Log file is refused.
                Directory.CreateDirectory(Path.Combine(service.Folder, "Log", "File_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
                // n makes each try create a new file: created0, created1 and so on.
                int n = 0;
                // Each created file prompts the monitor warning the test name points to, so
                // creating repeats with a 1-second wait per try.
                Assert.True(Host.WaitFor(() =>
                {
                    File.WriteAllText(Path.Combine(watched, "created" + n++), "a");
                    return Host.WaitFor(() => Host.Application("SYRETECFile", from).Exists(m => m.StartsWith("file monitor failed with message: ")), 1);
                }));

                // created0 always exists because the first try made it; its deletion reaches
                // syslog, but the Log write fails against the folder.
                File.Delete(Path.Combine(watched, "created0"));
                Assert.True(Host.WaitFor(() => Host.Application("SYRETECFile", from).Exists(m => m.StartsWith("file write failed with message: "))));
                string second = Path.Combine(watched, "second");
                File.WriteAllText(second, "b");
                // The pause lets the create be handled before the delete, and the later report
                // shows the failed Log write did not stop the service.
                Thread.Sleep(1000);
                File.Delete(second);
                Assert.True(Host.WaitFor(() => service.Syslog().Contains("<207> Unknown --> " + second)));
            }
        }

        [Fact]
        public void EndsWithAWarningWhenSyslogIpIsEmpty()
        {
            int from = Host.Count("Application");
            // An empty Syslog_IP is refused, and the service must exit within 20 seconds.
            using (var service = new Service("SYRETECFile", "File", Ini("", Host.NewFolder("watched"))))
            {
                Assert.True(service.Ended(20));
                Assert.Contains("syslog ip empty. you must check syretec.ini file.", Host.Application("SYRETECFile", from));
            }
        }
    }
}
