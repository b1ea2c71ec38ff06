/*
 * Keeps the user's settings in a JSON file under the per-user local app data folder, and manages
 * the server and crash log files beside it. AppSettings.Current loads one shared instance on first
 * access through Load, which falls back to built-in defaults when the file is missing, empty or
 * unreadable. Save writes the whole object back and raises SettingsChanged unless told not to.
 * AppStorage's static constructor works out every path once and tries to create the folders, and
 * AppSettings reads its file location from it. Log appends, tail reads, clears and crash entries
 * all hold one lock, so a write can't overlap a rotation or a read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using PelmeRen.Core.Models;

namespace PelmeRen.Core.Utils
{
    public class AppSettings
    {
        /// <summary>
        /// Reading AppStorage.AppDataDirectory here runs AppStorage's static constructor first, so
        /// the folder paths exist before any settings I/O.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(AppStorage.AppDataDirectory, "settings.json");
        /// <summary>
        /// Serializes Load and Save across threads in this process. It doesn't guard the separate
        /// log lock, and it doesn't guard the lazy Current getter.
        /// </summary>
        private static readonly object _fileLock = new object();

        private static AppSettings? _current;
        public static AppSettings Current
        {
            get
            {
                // Loaded once and then reused. Later calls to Load return new instances and leave
                // this one unchanged.
                if (_current == null)
                {
                    _current = Load();
                }
                return _current;
            }
        }

        /// <summary>
        /// Raised by Save when notify is true, with the saved instance. It runs on the caller's
        /// thread while the file lock is still held.
        /// </summary>
        public static event Action<AppSettings>? SettingsChanged;

        // --- Properties ---
        public bool ShowTelemetry { get; set; } = false;
        /// <summary>
        /// For a machine named DESK this gives "DESK (PelmeRen)". ResetToDefaults rebuilds it the
        /// same way.
        /// </summary>
        public string DeviceName { get; set; } = Environment.MachineName + " (PelmeRen)";
        public int PelmeRenPort { get; set; } = 7000;
        public int RaopPort { get; set; } = 5000;
        public int TargetFramerate { get; set; } = 60;
        public bool MinimizeToTrayOnClose { get; set; } = true;
        public bool MinimizeToTrayOnStart { get; set; } = false;
        public bool StartWithWindows { get; set; } = false;
        public string SoundOutputDeviceId { get; set; } = string.Empty;
        public string ThemeMode { get; set; } = "System"; // "System", "Light", "Dark"
        public string WindowBackdrop { get; set; } = "Off"; // "Off", "Mica", "Acrylic"
        public string CustomRecordingsPath { get; set; } = string.Empty;
        public string CustomScreenshotsPath { get; set; } = string.Empty;
        public bool SuppressWirelessDisplayPrompt { get; set; } = false;
        public bool AutoShrinkOnConnection { get; set; } = true;
        public bool EnableAirPlay { get; set; } = true;
        public bool EnableGoogleCast { get; set; } = false;
        public bool EnableMiracast { get; set; } = true;
        public int GoogleCastPort { get; set; } = 8009;
        public int MiracastPort { get; set; } = 7236;
        public bool AutoUpdate { get; set; } = true;
        public string UpdateChannel { get; set; } = "stable";
        public string CrashReportConsent { get; set; } = "unset";
        public string CrashInstallId { get; set; } = string.Empty;

        /// <summary>The setup form's newsletter checkbox was ticked.</summary>
        public bool NewsletterFromInstaller { get; set; } = false;

        /// <summary>Set once the installer's pending newsletter choice has been applied (first run).</summary>
        public bool NewsletterInstallApplied { get; set; } = false;

        /// <summary>Set once the installer's pending reports/updates choices (first run) have been applied.</summary>
        public bool InstallChoiceApplied { get; set; } = false;
        public string DeviceId { get; set; } = string.Empty;
        public SecurityMode ConnectionSecurityMode { get; set; } = SecurityMode.Open;
        public string FixedPin { get; set; } = string.Empty;
        public List<TrustedDevice> TrustedDevices { get; set; } = new List<TrustedDevice>();

        // Persisted window placement.
        public bool HasLastWindowPlacement { get; set; } = false;
        public int LastWindowX { get; set; } = 0;
        public int LastWindowY { get; set; } = 0;
        public bool LastWindowMaximized { get; set; } = false;

        // Persisted collapsed/expanded state of the control-section cards (Cast workspace).
        public bool CastSourceCollapsed { get; set; } = false;
        public bool CastTargetCollapsed { get; set; } = false;
        public bool CastOptionsCollapsed { get; set; } = false;

        // --- Methods ---
        public string GetEffectiveRecordingsDirectory()
        {
            // A custom path counts only if it is non-blank and exists now. Otherwise the default
            // is returned, and unlike the screenshots variant it is not created here.
            if (!string.IsNullOrWhiteSpace(CustomRecordingsPath) && Directory.Exists(CustomRecordingsPath))
                return CustomRecordingsPath;
            return AppStorage.DefaultRecordingsDirectory;
        }

        public string GetEffectiveScreenshotsDirectory()
        {
            if (!string.IsNullOrWhiteSpace(CustomScreenshotsPath) && Directory.Exists(CustomScreenshotsPath))
                return CustomScreenshotsPath;
            string def = AppStorage.DefaultScreenshotsDirectory;
            // Creation failures are swallowed, so the returned default may still not exist.
            if (!Directory.Exists(def))
            {
                try { Directory.CreateDirectory(def); } catch { /* ignore */ }
            }
            return def;
        }

        /// <summary>
        /// Restores the defaults below and saves with notification. Each value here must match the
        /// property initializer above. DeviceId, CrashInstallId, the installer flags, window
        /// placement and the Cast card states are left as they are.
        /// </summary>
        public void ResetToDefaults()
        {
            ShowTelemetry = false;
            DeviceName = Environment.MachineName + " (PelmeRen)";
            PelmeRenPort = 7000;
            RaopPort = 5000;
            TargetFramerate = 60;
            MinimizeToTrayOnClose = true;
            MinimizeToTrayOnStart = false;
            StartWithWindows = false;
            SoundOutputDeviceId = string.Empty;
            ThemeMode = "System";
            WindowBackdrop = "Off";
            CustomRecordingsPath = string.Empty;
            CustomScreenshotsPath = string.Empty;
            AutoShrinkOnConnection = true;
            EnableAirPlay = true;
            EnableGoogleCast = false;
            EnableMiracast = true;
            GoogleCastPort = 8009;
            MiracastPort = 7236;
            SuppressWirelessDisplayPrompt = false;
            AutoUpdate = true;
            UpdateChannel = "stable";
            CrashReportConsent = "unset";
            ConnectionSecurityMode = SecurityMode.Open;
            FixedPin = string.Empty;
            TrustedDevices = new List<TrustedDevice>();
            Save();
        }

        /// <summary>
        /// Returns a fresh instance each call and never assigns Current. Callers that want the
        /// shared instance should use Current.
        /// </summary>
        public static AppSettings Load()
        {
            lock (_fileLock)
            {
                try
                {
                    if (File.Exists(SettingsFilePath))
                    {
                        string json = File.ReadAllText(SettingsFilePath);
                        // Matching is case-insensitive, so keys still bind if their case differs.
                        // Properties missing from the JSON keep their initializer defaults, which
                        // lets older files load after new settings are added.
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        // Returns null when the file holds the JSON literal null. In that case
                        // control falls through to the defaults below.
                        var settings = JsonSerializer.Deserialize<AppSettings>(json, options);
                        if (settings != null)
                        {
                            return settings;
                        }
                    }
                }
                catch
                {
                    // Silently fail and return default settings on error
                }
                // Reached when the file is absent, deserializes to null, or any step throws, for
                // example on malformed JSON or a locked file.
                return new AppSettings();
            }
        }

        /// <summary>
        /// Serializes every public read/write property of this instance. Pass notify false to
        /// persist without waking SettingsChanged listeners.
        /// </summary>
        public void Save(bool notify = true)
        {
            lock (_fileLock)
            {
                try
                {
                    string? dir = Path.GetDirectoryName(SettingsFilePath);
                    if (dir != null && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // Default naming writes PascalCase keys and enums such as SecurityMode as
                    // numbers. Load's case-insensitive read round-trips them.
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    string json = JsonSerializer.Serialize(this, options);
                    // Overwrites the whole file. Any exception from this point on, including one
                    // thrown by a SettingsChanged handler, is swallowed by the catch below.
                    File.WriteAllText(SettingsFilePath, json);

                    if (notify)
                    {
                        // Handlers run inside the lock. A handler that calls Save on the same
                        // thread re-enters the lock, because Monitor locks are reentrant.
                        SettingsChanged?.Invoke(this);
                    }
                }
                catch
                {
                    // Silently fail on save error
                }
            }
        }
    }

    public static class AppStorage
    {
        public const string AppName = "PelmeRen";
        /// <summary>
        /// Used as the folder name under local app data, Videos and Pictures.
        /// </summary>
        public const string SafePackageFolder = "PelmeRen";

        public static string AppDataDirectory { get; }
        public static string LogsDirectory { get; }
        public static string LogFilePath { get; }
        public static string CrashLogFilePath { get; }
        public static string DefaultRecordingsDirectory { get; }
        public static string DefaultScreenshotsDirectory { get; }

        private static readonly object _logLock = new object();

        static AppStorage()
        {
            // This resolves to LocalApplicationData\PelmeRen, which holds settings.json and the
            // Logs folder.
            AppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SafePackageFolder);
            LogsDirectory = Path.Combine(AppDataDirectory, "Logs");
            LogFilePath = Path.Combine(LogsDirectory, "server.log");
            CrashLogFilePath = Path.Combine(LogsDirectory, "crash.log");

            string rawVideos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // If the shell folder can't be resolved, falls back to UserProfile\Videos. The
            // Pictures path below falls back the same way.
            if (string.IsNullOrEmpty(rawVideos))
            {
                rawVideos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
            }
            DefaultRecordingsDirectory = Path.Combine(rawVideos, SafePackageFolder);

            string rawPictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrEmpty(rawPictures))
            {
                rawPictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
            }
            DefaultScreenshotsDirectory = Path.Combine(rawPictures, SafePackageFolder);

            // Failures are ignored here. AppendServerLog and LogCrash recreate the Logs folder on
            // demand, and the screenshots getter retries its own folder.
            try
            {
                Directory.CreateDirectory(LogsDirectory);
                Directory.CreateDirectory(DefaultRecordingsDirectory);
                Directory.CreateDirectory(DefaultScreenshotsDirectory);
            }
            catch
            {
                // Fallback if profile is not accessible during restricted early boot
            }
        }

        /// <summary>
        /// Raised after each successful append with the line minus its trailing CRLF, on the
        /// writer's thread and inside the log lock.
        /// </summary>
        public static event Action<string>? LogMessageAdded;

        public static void AppendServerLog(string message)
        {
            try
            {
                lock (_logLock)
                {
                    if (!Directory.Exists(LogsDirectory))
                    {
                        Directory.CreateDirectory(LogsDirectory);
                    }

                    FileInfo fi = new FileInfo(LogFilePath);
                    // Rotates once the log exceeds 5,242,880 bytes, keeping a single previous
                    // generation. If the delete or move fails, appending continues to the
                    // oversized file.
                    if (fi.Exists && fi.Length > 5 * 1024 * 1024) // Cap at 5 MB
                    {
                        string prevFile = Path.Combine(LogsDirectory, "server_prev.log");
                        try
                        {
                            File.Delete(prevFile);
                            File.Move(LogFilePath, prevFile);
                        }
                        catch { /* ignore cleanup errors */ }
                    }

                    // Uses local time, not UTC. A message with embedded newlines becomes several
                    // lines when read back.
                    string timestampedLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n";
                    File.AppendAllText(LogFilePath, timestampedLine);
                    
                    // Raise event for UI
                    LogMessageAdded?.Invoke(timestampedLine.TrimEnd());
                }
            }
            catch
            {
                // Disk full or locked
            }
        }

        public static IReadOnlyList<string> GetRecentLogLines(int maxLines)
        {
            try
            {
                lock (_logLock)
                {
                    // The stream shares ReadWrite and Delete, so it doesn't block a rotation's
                    // move or delete. The log lock is held anyway while reading.
                    if (!File.Exists(LogFilePath)) return Array.Empty<string>();

                    // Read only the tail of a potentially multi-MB log so a long-running session
                    // doesn't load the whole file to render a few hundred lines.
                    using var fs = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // For a 1 MB file the read starts at 1,048,576 − 262,144 = 786,432 bytes. A
                    // file of 256 KB or less is read from the start.
                    bool seeked = fs.Length > 262144; // 256 KB > a few hundred lines
                    if (seeked) fs.Seek(-262144, SeekOrigin.End);
                    using var sr = new StreamReader(fs);
                    // Acts as a sliding window of the newest maxLines lines. With maxLines 0 every
                    // line is dropped at once and the result is empty. A capacity below zero makes
                    // the constructor throw, and the catch returns an empty list.
                    var tail = new Queue<string>(maxLines + 1);
                    bool first = true;
                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // The first line is dropped only when a seek happened, since the seek can
                        // land mid-line. Without a seek it is a real line and is kept.
                        if (first && seeked) { first = false; continue; } // likely a partial first line after the seek
                        first = false;
                        if (line.Length == 0) continue;
                        tail.Enqueue(line);
                        if (tail.Count > maxLines) tail.Dequeue();
                    }
                    return tail.ToArray();
                }
            }
            catch { /* ignore */ }
            return Array.Empty<string>();
        }

        public static void ClearServerLog()
        {
            try
            {
                lock (_logLock)
                {
                    if (File.Exists(LogFilePath))
                    {
                        // Replaces the contents with a single marker line, and only when the file
                        // exists. It does not touch server_prev.log.
                        File.WriteAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Log cleared by user.\r\n");
                    }
                }
            }
            catch { /* ignore */ }
        }
        /// <summary>
        /// Writes to crash.log, which has no size cap or rotation. A null ex still writes the
        /// timestamp and source with empty type, message and stack trace.
        /// </summary>
        public static void LogCrash(string source, Exception? ex)
        {
            try
            {
                lock (_logLock)
                {
                    if (!Directory.Exists(LogsDirectory))
                    {
                        Directory.CreateDirectory(LogsDirectory);
                    }
                    string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}] {ex?.GetType().Name}: {ex?.Message}\r\n{ex?.StackTrace}\r\n\r\n";
                    File.AppendAllText(CrashLogFilePath, entry);
                }
            }
            catch { /* ignore */ }
        }
    }
}
