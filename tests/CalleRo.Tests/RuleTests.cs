/*
 * Unit tests that need no server. They cover how ReleaseUpdateCandidates filters releases by the
 * installed release's publication date, and how UpdaterSettingsService normalizes, resolves and
 * persists the install path. They also cover which messages CLogFile writes at each log level. The
 * settings and log tests write real files under the test binaries folder.
 */
using CalleRo.Models;
using CalleRo.Services;

namespace CalleRo.Tests;

public class ReleaseUpdateCandidatesTests
{
    /// <summary>
    /// A month of 0 leaves publishedAtUtc at its default, which makes the release undated. Any
    /// other value gives the first day of that month.
    /// </summary>
    private static SyreRaASRVersion Release(string label, int month) =>
        new() { versionLabel = label, publishedAtUtc = month == 0 ? default : new DateTime(2026, month, 1) };

    [Fact]
    public void Only_releases_after_the_installed_one_and_undated_ones_remain()
    {
        var versions = new[] { Release("1.0", 1), Release("1.1", 3), Release("1.2", 5), Release("1.3", 0) };

        // " V1,1 " still matches release "1.1" despite the spaces, the capital V and the comma.
        // Its month-3 date becomes the cut: 1.2 (month 5) is kept, 1.0 and 1.1 are dropped, and
        // the undated 1.3 is kept.
        var after = ReleaseUpdateCandidates.AfterInstalledRelease(versions, " V1,1 ");

        Assert.Equal(new[] { "1.2", "1.3" }, after.Select(v => v.versionLabel));
    }

    [Fact]
    public void Without_a_known_dated_installed_release_every_release_remains()
    {
        var versions = new[] { Release("1.0", 1), Release("1.1", 0) };

        Assert.Equal(2, ReleaseUpdateCandidates.AfterInstalledRelease(versions, null).Count());
        Assert.Equal(2, ReleaseUpdateCandidates.AfterInstalledRelease(versions, "0.9").Count());
        // A null label, a label with no matching release and a label whose release is undated all
        // leave no cut date, so both releases pass.
        Assert.Equal(2, ReleaseUpdateCandidates.AfterInstalledRelease(versions, "1.1").Count());
    }
}

public class UpdaterSettingsServiceTests
{
    private readonly UpdaterSettingsService _service = new();

    [Fact]
    public void An_app_install_folder_normalizes_to_its_parent_root()
    {
        using var root = new TempDirectory();
        root.Write("FenteTecX Local/FenteTecX Local.exe", "exe");

        // A whitespace-only path yields null.
        Assert.Null(_service.NormalizeToParentRootPath("  "));
        // A trailing separator is trimmed off.
        Assert.Equal(root.Path, _service.NormalizeToParentRootPath(root.Path + Path.DirectorySeparatorChar));
        // A folder holding the app's executable is treated as an app folder and mapped to its
        // parent root.
        Assert.Equal(root.Path, _service.NormalizeToParentRootPath(Path.Combine(root.Path, "FenteTecX Local")));
    }

    [Fact]
    public void The_detected_root_wins_then_the_saved_valid_path()
    {
        using var root = new TempDirectory();
        var saved = new UpdaterSettings { InitialSetupCompleted = true, FentetecInstallPath = root.Path, LastDetectionSource = "manual" };
        var missing = Path.Combine(root.Path, "missing");

        // When the detected path exists it wins, and it is reported with source "auto" even when
        // the settings are empty.
        Assert.Equal((root.Path, "auto"), _service.TryResolveAutomaticInstallPath(new UpdaterSettings(), root.Path));
        // The detected path does not exist, so the saved path from a completed setup is used with
        // its saved source.
        Assert.Equal((root.Path, "manual"), _service.TryResolveAutomaticInstallPath(saved, missing));
        // Without InitialSetupCompleted the saved path is not used, so nothing resolves.
        Assert.Null(_service.TryResolveAutomaticInstallPath(new UpdaterSettings { FentetecInstallPath = root.Path }, missing));
    }

    [Fact]
    public void Settings_survive_a_save_and_load()
    {
        var settings = new UpdaterSettings
        {
            LogLevel = 2, InitialSetupCompleted = true, FentetecInstallPath = "/opt/fentetec",
            LastConfiguredAtUtc = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc), LastDetectionSource = "auto"
        };

        _service.Save(settings);
        var loaded = _service.Load();
        // The file is deleted before asserting, so the next Load finds none and returns the
        // default LogLevel of 0.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "updater-settings.json"));

        Assert.Equivalent(settings, loaded);
        Assert.Equal(0, _service.Load().LogLevel);
    }
}

public class CLogFileTests
{
    [Fact]
    public void Info_is_written_from_level_one_and_errors_always()
    {
        // At level 0 info lines are suppressed while errors are still written.
        CLogFile.startLog("CalleRoTests", 0);
        var hiddenInfo = Guid.NewGuid().ToString();
        var error = Guid.NewGuid().ToString();
        var shownInfo = Guid.NewGuid().ToString();

        CLogFile.addInfo(hiddenInfo);
        CLogFile.addError(error, new InvalidOperationException("boom"));
        CLogFile.LogLevel = 1;
        CLogFile.addInfo(shownInfo);

        var log = File.ReadAllText(CLogFile.fileName!);
        Assert.StartsWith(Path.Combine(AppContext.BaseDirectory, "Logs"), CLogFile.fileName);
        Assert.DoesNotContain(hiddenInfo, log);
        // An error line holds the message, a colon and the exception's type and message.
        Assert.Contains($"[ERROR] {error}: System.InvalidOperationException: boom", log);
        Assert.Contains($"[INFO] {shownInfo}", log);
    }
}
