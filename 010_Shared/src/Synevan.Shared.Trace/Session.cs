using System;

namespace Synevan.Shared.Trace
{
    /// <summary>A trace session, registered with the monitor service before records are sent.</summary>
    public class Session
    {
        public Client Client { get; set; }
        public Guid SessionId { get; set; }
        public DateTime StartupDate { get; set; }
        public string Location { get; set; }
    }

    /// <summary>The client machine and installation that a session runs on.</summary>
    public class Client
    {
        public string App { get; set; }
        public string Version { get; set; }
        public Guid InstallationID { get; set; }
        public DateTime InstallationDate { get; set; }
        public string Windows { get; set; }
        /// <summary>
        /// Both flags are kept because a 32-bit process can run on a 64-bit Windows.
        /// </summary>
        public bool x64OS { get; set; }
        public bool x64Process { get; set; }
        public string AppFolder { get; set; }
        public string User { get; set; }
        public string Domain { get; set; }
        public string MachineName { get; set; }
        public string MachineDomain { get; set; }
        public string CPU { get; set; }
        public string RAM { get; set; }
    }

    /// <summary>A trace record queued for upload; the uploaders send records as they are.</summary>
    public class Record
    {
    }
}
