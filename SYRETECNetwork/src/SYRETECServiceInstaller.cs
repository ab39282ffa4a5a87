/*
 * Holds process-wide configuration in static fields and registers the program as a Windows
 * service. Settings has no instance state: every field is static, so all code reads and writes one
 * shared copy. SYRETECServiceInstaller is found by the installer tools through its RunInstaller
 * attribute, and it sets the service to run as LocalSystem and start automatically.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Syretec
{
    /// <summary>
    /// Until something assigns them, the lists are empty, the flags are false, intDevice is zero,
    /// SYSLOGIP is an empty string and CaptureFilter is null.
    /// </summary>
    internal class Settings
    {
        public static bool b_SYSLOG = false;
        public static bool b_FILE = false;
        public static bool b_SkipSystemUse = false;
        public static int intDevice;
        public static string SYSLOGIP = "";

        public static System.Collections.Generic.List<string> Whitelist_IP = new
            System.Collections.Generic.List<string>();
        public static System.Collections.Generic.List<string> Whitelist_Net = new
            System.Collections.Generic.List<string>();
        /// <summary>
        /// Each port range is split across a Start list and an End list rather than kept as one
        /// pair, so code that pairs them by position must add and remove entries in both lists
        /// together.
        /// </summary>
        public static System.Collections.Generic.List<UInt16> Whitelist_SRCTCP_Start = new
            System.Collections.Generic.List<UInt16>();
        public static System.Collections.Generic.List<UInt16> Whitelist_SRCTCP_End = new
            System.Collections.Generic.List<UInt16>();
        public static System.Collections.Generic.List<UInt16> Whitelist_DSTTCP_Start = new
            System.Collections.Generic.List<UInt16>();
        public static System.Collections.Generic.List<UInt16> Whitelist_DSTTCP_End = new
            System.Collections.Generic.List<UInt16>();
        public static System.Collections.Generic.List<UInt16> Whitelist_SRCUDP_Start = new
            System.Collections.Generic.List<UInt16>();
        public static System.Collections.Generic.List<UInt16> Whitelist_SRCUDP_End = new
            System.Collections.Generic.List<UInt16>();
        public static System.Collections.Generic.List<UInt16> Whitelist_DSTUDP_Start = new
            System.Collections.Generic.List<UInt16>();
        public static System.Collections.Generic.List<UInt16> Whitelist_DSTUDP_End = new
            System.Collections.Generic.List<UInt16>();

        public static string CaptureFilter;
    }
    [RunInstaller(true)]
    public class SYRETECServiceInstaller : Installer
    {
        public SYRETECServiceInstaller()
        {
            // Instantiate installers for process and services.
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The service runs under the system account.
            processInstaller.Account = ServiceAccount.LocalSystem;
            // Credentials are cleared because only the User account type uses them; with
            // LocalSystem, installation asks for no password.
            processInstaller.Username = null;
            processInstaller.Password = null;
            // The service is started automatically.
            serviceInstaller.DisplayName = "SYRETEC Network Service";
            // The service control manager launches the service at boot, without waiting for a user
            // to log on.
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // ServiceName must equal those on ServiceBase derived classes.
            serviceInstaller.ServiceName = "SYRETECNetwork"; // set service name to smooth recognition

            // Add installers to collection. Order is not important.
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
