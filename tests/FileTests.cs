using System.IO;
using System.Threading;
using Xunit;

namespace Syretec.Tests
{
    public class FileTests
    {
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
                Thread.Sleep(5000);
                Assert.False(service.Ended(0));
            }
            Assert.Empty(Host.Application("SYRETECFile", from));

            from = Host.Count("Application");
            using (var service = new Service("SYRETECFile", "File", Ini("127.0.0.1", Path.Combine(watched, "missing"))))
            {
                Assert.True(Host.WaitFor(() => Host.Application("SYRETECFile", from).Exists(m => m.StartsWith("file monitor cant start with message: "))));
            }
        }

        [Fact]
        public void EndsWithAWarningWhenSyslogIpIsEmpty()
        {
            int from = Host.Count("Application");
            using (var service = new Service("SYRETECFile", "File", Ini("", Host.NewFolder("watched"))))
            {
                Assert.True(service.Ended(20));
                Assert.Contains("syslog ip empty. you must check syretec.ini file.", Host.Application("SYRETECFile", from));
            }
        }
    }
}
