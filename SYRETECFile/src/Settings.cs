using System;
using System.Collections.Generic;
using Syretec;

namespace Syretec
{
    /// <summary>
    /// Process-wide settings filled once by Main from syretec.ini before the service starts; the
    /// watcher handlers and the background thread only read them afterwards.
    /// </summary>
    class Settings
    {
        public static bool b_FILE = false;
        public static bool b_SYSLOG = false;
        public static bool b_Subdir = false;
        public static bool b_Create = false;
        public static bool b_Delete = false;

        public static String SYSLOGIP = "";
        public static String Filepath = "";
        public static String FileType = "";
        /// <summary>
        /// Entries are upper-cased and matched by substring against the upper-cased full path, so
        /// "C:\\TEMP" also covers "C:\\TEMP2\\A.TXT".
        /// </summary>
        public static List<String> Whitelist = new List<String>();
        public static List<String> Filefilter = new List<String>();
        public static String sLogfilename = "";
    }
}
