namespace Syretec
{
    class Settings
    {
        static public bool b_Systemmonitoring = false;
        static public bool b_Applicationmonitoring = false;
        static public bool b_LoginSuccess = false;
        static public bool b_LoginFail = false;
        static public bool b_Syslog = false;
        static public bool b_Filelog = false;
        static public string Syslogip = "";
        /// <summary>
        /// Resolved once, when the class is first touched.
        /// </summary>
        static public string deviceName = System.Net.Dns.GetHostName();
        /// <summary>
        /// Substring that a logon message must contain to be reported. When it is empty,
        /// reportAllLogons is set and every logon is reported.
        /// </summary>
        static public string Text = "";
        static public bool reportAllLogons = false;
        /// <summary>
        /// Entry counts already seen in each log. Main seeds them with the current count so that
        /// older entries are never reported.
        /// </summary>
        static public int SecurityLastCount = 0;
        static public int SystemLastCount = 0;
        static public int ApplicationLastCount = 0;
        /// <summary>
        /// Record numbers of the first entry in each log when it was last read.
        /// </summary>
        static public int SecurityFirstIndex = 0;
        static public int SystemFirstIndex = 0;
        static public int ApplicationFirstIndex = 0;
    }
}
