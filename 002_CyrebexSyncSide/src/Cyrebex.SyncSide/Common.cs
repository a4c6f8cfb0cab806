using System;
using System.IO;
using System.Reflection;
using CORE;
using CORE.Interfaces;
using CORE.Support;
using CORE.Synchronizing;

namespace Cyrebex.SyncSide
{
    /// <summary>
    /// Static state shared by the sync side. DataSynchronizer.Setup must fill ClientId, Logger and
    /// Core before ClientAccess is used. The inbox and outbox paths include ClientId, and
    /// Path.Combine throws on null.
    /// </summary>
    public class Common
    {
        private static AppSettings _settings = null;
        const string SettingsFileName = "Cyrebex.Settings.Json";
        private static ClientAccess _clientAccess = null;

        public static ClientAccess ClientAccess
        {
            get
            {
                // The first read constructs ClientAccess, which runs a full upload pass before
                // returning.
                if (_clientAccess == null) _clientAccess = new ClientAccess();
                return _clientAccess;
            }
        }

        #region synchronizer properties and methods

        /// <summary>
        /// Gets or sets the core connection
        /// </summary>
        public static CoreConnectionV8 Core { get; set; }

        /// <summary>
        /// Gets or sets the synchronizer settings
        /// </summary>
        public static SynchronizerSettings SyncSettings { get; set; }

        /// <summary>
        /// Gets or sets the Logger to use
        /// </summary>
        public static ILogger Logger { get; set; }


        #endregion

        /// <summary>
        /// Gets the inbox location.
        /// </summary>
        public static string InboxLocation
        {
            get
            {
                // The folder is created on every read if it is missing, so callers never see it
                // absent.
                string fullPathOfFiles = Path.Combine(AppPath, "sFtp", ClientId, "Inbox");
                if (!Directory.Exists(fullPathOfFiles))
                    Directory.CreateDirectory(fullPathOfFiles);
                return fullPathOfFiles;
            }
        }

        /// <summary>
        /// Gets the outbox location.
        /// </summary>
        public static string OutboxLocation
        {
            get
            {
                string fullPathOfFiles = Path.Combine(AppPath, "sFtp", ClientId, "Outbox");
                if (!Directory.Exists(fullPathOfFiles))
                    Directory.CreateDirectory(fullPathOfFiles);
                return fullPathOfFiles;
            }
        }

        /// <summary>
        /// Gets the client id of this application
        /// </summary>
        public static string ClientId { get; set; }

        /// <summary>
        /// Gets the settings for LIS integration
        /// </summary>
        public static AppSettings Settings
        {
            get
            {
                // Loaded once per process. Later edits to the settings file are not seen.
                if (_settings == null) _settings = LoadSettings();
                return _settings;
            }
        }


        /// <summary>
        /// Gets the applications path.
        /// </summary>
        public static string AppPath
        {
            get
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                if (path.StartsWith(@"file:\"))
                    path = path.Substring(6);
                return path;
            }
        }


        /// <summary>
        /// Populates the settings.
        /// </summary>
        /// <returns></returns>
        private static AppSettings LoadSettings()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
            
            var settings = new AppSettings();
            if (File.Exists(file))
            {
                settings = FileStorage.LoadFromFile<AppSettings>(file);
            }
            else
            {
                // A missing file is written out with empty settings so it can be filled in. This
                // run then proceeds with those empty values, including a timer of 0 minutes.
                FileStorage.DumpToFile(file, settings);
            }
            return settings;
        }

        /// <summary>
        /// Saves the settings.
        /// </summary>
        public static void SaveSettings()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
            FileStorage.DumpToFile(file, Settings);
        }
    }
}
