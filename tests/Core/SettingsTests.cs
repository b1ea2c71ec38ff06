/*
 * Checks that settings survive a save, load and reset, and fall back to defaults when their file
 * is missing or unreadable. It also checks how custom recording and screenshot folders fall back,
 * how the server log rotates, reads its tail, clears and records crashes, and how installer
 * choices are read from a text file. All of these run against the user folder that TestSupport
 * points at a temporary root.
 */
using PelmeRen.Core.Reports;
using PelmeRen.Core.Utils;

namespace PelmeRen.Tests.Core;

public class SettingsTests
{
    /// <summary>
    /// TestSupport's module initializer has already pointed HOME and XDG_DATA_HOME at a temporary
    /// root when this path is computed.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(AppStorage.AppDataDirectory, "settings.json");

    [Fact]
    public void SettingsSaveLoadAndReset()
    {
        File.Delete(SettingsFile);
        // With no settings file, Load returns defaults, here a target framerate of 60; unparseable
        // JSON on the next line also gives defaults, such as the stable update channel.
        Assert.Equal(60, AppSettings.Load().TargetFramerate);
        File.WriteAllText(SettingsFile, "{ not json");
        Assert.Equal("stable", AppSettings.Load().UpdateChannel);

        var settings = AppSettings.Load();
        var events = 0;
        // SettingsChanged is static, so the handler is removed in finally to keep this count from
        // outliving the test.
        Action<AppSettings> count = _ => events++;
        AppSettings.SettingsChanged += count;
        try
        {
            settings.UpdateChannel = "beta";
            settings.DeviceId = "device-1";
            // Save(false) writes the file without raising SettingsChanged, as the zero count
            // shows.
            settings.Save(false);
            Assert.Equal(0, events);
            Assert.Equal("beta", AppSettings.Load().UpdateChannel);

            // ResetToDefaults raises the event once and saves: the channel returns to stable while
            // DeviceId survives the reset.
            settings.ResetToDefaults();
            Assert.Equal(1, events);
            var back = AppSettings.Load();
            Assert.Equal("stable", back.UpdateChannel);
            Assert.Equal("device-1", back.DeviceId);
        }
        finally { AppSettings.SettingsChanged -= count; }
    }

    [Fact]
    public void EffectiveFoldersFallBackToDefaultsWhenTheCustomOneIsGone()
    {
        var custom = TestSupport.NewFolder();
        // The recordings path was never created, so the default is used; the screenshots folder
        // exists and is used as given. An empty path falls back to a folder that exists.
        var settings = new AppSettings { CustomRecordingsPath = Path.Combine(custom, "gone"), CustomScreenshotsPath = custom };
        Assert.Equal(AppStorage.DefaultRecordingsDirectory, settings.GetEffectiveRecordingsDirectory());
        Assert.Equal(custom, settings.GetEffectiveScreenshotsDirectory());
        settings.CustomScreenshotsPath = "";
        Assert.True(Directory.Exists(settings.GetEffectiveScreenshotsDirectory()));
    }

    [Fact]
    public void LogRotatesAtFiveMegabytesReadsItsTailClearsAndRecordsCrashes()
    {
        Directory.CreateDirectory(AppStorage.LogsDirectory);
        // Just over 5 MB, so the next append moves this file to server_prev.log and starts a fresh
        // log that holds only the new lines.
        File.WriteAllText(AppStorage.LogFilePath, new string('x', 5 * 1024 * 1024 + 1) + "\r\n");
        AppStorage.AppendServerLog("first");
        Assert.True(File.Exists(Path.Combine(AppStorage.LogsDirectory, "server_prev.log")));
        AppStorage.AppendServerLog("second");
        // Each line ends with "] " and the message; after rotation only first and second remain,
        // so asking for ten gives two.
        Assert.EndsWith("] second", AppStorage.GetRecentLogLines(1).Single());
        Assert.Equal(2, AppStorage.GetRecentLogLines(10).Count);

        // Past 256 KB only the tail is read, and its partial first line is dropped.
        File.WriteAllText(AppStorage.LogFilePath, new string('y', 300_000) + "\r\nlast\r\n");
        Assert.Equal(new[] { "last" }, AppStorage.GetRecentLogLines(10));

        AppStorage.ClearServerLog();
        Assert.EndsWith("Log cleared by user.", AppStorage.GetRecentLogLines(10).Single());
        AppStorage.LogCrash("test", new InvalidOperationException("boom"));
        Assert.Contains("[test] InvalidOperationException: boom", File.ReadAllText(AppStorage.CrashLogFilePath));
    }

    [Fact]
    public void InstallerChoiceIsYesWhenAnyLineSaysYes()
    {
        var folder = TestSupport.NewFolder();
        Assert.Null(CrashReporter.ReadInstallerChoice(folder));
        File.WriteAllLines(Path.Combine(folder, "install-choice.txt"),
            new[] { "crashreports=no", " CrashReports = YES ", "updates=no", "newsletter=yes=no" });
        Assert.Equal(CrashReporter.Yes, CrashReporter.ReadInstallerChoice(folder));
        Assert.False(InstallerChoices.IsYes(folder, "updates"));
        Assert.False(InstallerChoices.IsYes(folder, "newsletter"));
    }
}
