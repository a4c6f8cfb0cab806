/*
 * Holds process-wide static state: one lazily built ClientAccess, lazily loaded settings, the
 * logger and core objects assigned by the host, and the local SFTP inbox and outbox folders. The
 * folder paths are rebuilt from AppPath and ClientId on every read and created if absent, so
 * ClientId must be set before either is used.
 */
using System;
using System.IO;
using CORE;
using CORE.Interfaces;
using CORE.Support;
using CORE.Synchronizing;
using PnP.SyncSide;

namespace QUABEBEX.SyncSide
{
    public class Common
    {
        private static AppSettings _settings;
        private const String SettingsFileName = "QUABEBEX.Settings.Json";

        private static ClientAccess _clientAccess;
        public static ClientAccess ClientAccess
        {
            get
            {
                if (_clientAccess == null)
                    _clientAccess = new ClientAccess();
                return _clientAccess;
            }
        }

        public static CoreConnectionV8 Core { get; set; }

        public static SynchronizerSettings SyncSettings { get; set; }

        public static ILogger Logger { get; set; }
        public static String InboxLocation
        {
            get
            {
                // With AppPath C:\App and ClientId CC this is C:\App\sFtp\CC\Inbox; a null
                // ClientId makes Path.Combine throw ArgumentNullException.
                String inbox = Path.Combine(AppPath, "sFtp", ClientId, "Inbox");
                if (!Directory.Exists(inbox))
                    Directory.CreateDirectory(inbox);
                return inbox;
            }
        }

        public static String OutboxLocation
        {
            get
            {
                String outbox = Path.Combine(AppPath, "sFtp", ClientId, "Outbox");
                if (!Directory.Exists(outbox))
                    Directory.CreateDirectory(outbox);
                return outbox;
            }
        }
        public static String ClientId { get; set; }
        public static AppSettings Settings
        {
            get
            {
                if (_settings == null)
                    _settings = LoadSettings();
                return _settings;
            }
        }

        public static String AppPath
        {
            get
            {
                String retVal = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                if (retVal.StartsWith(@"file:\"))
                    retVal = retVal.Substring(6);
                return retVal;
            }
        }

        /// <summary>
        /// Reads from the process base directory, not AppPath. A missing file is replaced by a
        /// default AppSettings written there, which leaves empty values and a zero upload timer.
        /// </summary>
        private static AppSettings LoadSettings()
        {
            String filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
            AppSettings settings = new AppSettings();
            if (File.Exists(filePath))
            {
                settings = FileStorage.LoadFromFile<AppSettings>(filePath);

            }
            else
            {
                FileStorage.DumpToFile(filePath, settings);
            }
            return settings;
        }

        public static void SaveSettings()
        {
            String filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
            FileStorage.DumpToFile(filePath, Settings);
        }
    }
}
