/*
 * Settings that Common.Settings reads once from a settings file in the application's base folder.
 * The connection values go to SFTPDataAccess, and ClientCode and Environment shape the names of
 * exchanged files.
 */
using System;

namespace Cyrebex.SyncSide
{
    public class AppSettings
    {
        //---Receiving ---
        public string Address { get; set; }
        public string Port { get; set; }
        public string HostKeyFingerprint { get; set; }
        public string Inbox { get; set; }
        public string Outbox { get; set; }

        public string User { get; set; }
        public string Pass { get; set; }
        public string ClientCode { get; set; }

        public string Environment { get; set; }
        public string SupportEmailAddress { get; set; }
        public string TempLocation { get; set; }

        public string ReceiveFileName { get; set; }
        public string ExtensionType { get; set; }
        /// <summary>
        /// Sets both the first delay and the repeat period of the upload timer in ClientAccess.
        /// </summary>
        public int UploadTimerInMinutes { get; set; }
    }
}
