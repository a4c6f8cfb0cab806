/*
 * Settings that Common loads from and saves to the settings file. ClientCode, Environment and
 * ExtensionType shape outbound file names, and ClientCode also selects inbound files.
 */
using System;
using System.Dynamic;
using CORE.Support;

namespace QUABEBEX.SyncSide
{
    public class AppSettings
    {
        public String Address { get; set; }
        public String Port { get; set; }
        public String HostKeyFingerprint { get; set; }
        public String Inbox { get; set; }
        public String Outbox { get; set; }
        public String User { get; set; }
        public String Pass { get; set; }
        public String ClientCode { get; set; }
        public String Environment { get; set; }
        public String SupportEmailAddress { get; set; }
        public String TempLocation { get; set; }
        public String ReceiveFileName { get; set; }
        /// <summary>
        /// Appended after a dot, so it is written without one.
        /// </summary>
        public String ExtensionType { get; set; }
        public Int32 UploadTimerInMinutes { get; set; }
    }
}
