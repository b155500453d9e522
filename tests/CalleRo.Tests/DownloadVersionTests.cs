/*
 * Tests DownloadVersion against the fixture server for four cases: a successful download that
 * replaces an existing install, a hash mismatch, too little free space and a cancellation. Each
 * test checks what is left on disk afterwards. RecordingProgress stores every report as it
 * arrives, so a test can inspect them after the call or cancel from inside a report.
 * RootWithLocal10 seeds an install of 1.0 with an extra file, which a full replacement must
 * remove.
 */
using static CalleRo.ASRUpdateManager;

namespace CalleRo.Tests;

[Collection("VersionsApi")]
public class DownloadVersionTests(VersionsApiFixture api)
{
    /// <summary>Reports synchronously, and can cancel the download at its first report.</summary>
    private sealed class RecordingProgress(CancellationTokenSource? cancelOnFirst = null) : IProgress<DownloadProgress>
    {
        public List<DownloadProgress> Reports { get; } = new();

        public void Report(DownloadProgress value)
        {
            Reports.Add(value);
            // Calling Cancel again on an already cancelled source does nothing, so later reports
            // are just recorded.
            cancelOnFirst?.Cancel();
        }
    }

    /// <summary>
    /// stale.txt is not part of the 1.1 package, so whether it survives shows whether the old
    /// folder was replaced or merged into.
    /// </summary>
    private static TempDirectory RootWithLocal10()
    {
        var root = new TempDirectory();
        root.Write("FenteTecX Local/version.txt", "1.0");
        root.Write("FenteTecX Local/stale.txt", "from 1.0");
        return root;
    }

    [Fact]
    public async Task A_release_is_downloaded_in_chunks_and_replaces_the_old_install()
    {
        using var root = RootWithLocal10();
        var manager = api.CreateManager(root.Path);
        var version = await api.GetVersionAsync("local-1.1");
        var progress = new RecordingProgress();

        var installed = await manager.DownloadVersion(version, root.Path, progress, default, 100);

        Assert.Equal(Path.Combine(root.Path, "FenteTecX Local"), installed);
        Assert.Equal("1.1", manager.GetInstalledVersionLabel("FenteTecX Local"));
        Assert.True(File.Exists(Path.Combine(installed, "docs", "notes-1.1.txt")));
        Assert.False(File.Exists(Path.Combine(installed, "stale.txt")));
        // Only the app folder remains in the root, so no package or working folder is left behind.
        Assert.Equal(new[] { "FenteTecX Local" }, Directory.GetFileSystemEntries(root.Path).Select(Path.GetFileName));
        var downloading = progress.Reports.Where(p => p.Status == ASRInstallationStatus.Downloading).ToList();
        // The last Downloading report must show the whole 299-byte package at 100 percent.
        Assert.Equal(299, downloading[^1].BytesReceived);
        Assert.Equal(100, downloading[^1].Percentage);
        // During installation the executable's file name is reported as the extra message.
        Assert.Contains(progress.Reports, p => p.Status == ASRInstallationStatus.Installing && p.ExtraMessage == "FenteTecX Local.exe");
        var list = new List<SyreRaASRVersion> { version };
        manager.MarkInstalledStatuses(list);
        // MarkInstalledStatuses reads the rewritten version.txt, so the downloaded release now
        // counts as installed.
        Assert.True(version.IsInstalled);
    }

    [Fact]
    public async Task A_hash_mismatch_installs_nothing_and_leaves_no_package()
    {
        using var root = RootWithLocal10();
        var version = await api.GetVersionAsync("local-1.1");
        version.PackageSha256 = new string('0', 64);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            api.CreateManager(root.Path).DownloadVersion(version, root.Path, new RecordingProgress(), default, 1024));

        // After the InvalidDataException the old version.txt and stale.txt are untouched, and the
        // root still holds a single entry.
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(root.Path, "FenteTecX Local", "version.txt")));
        Assert.True(File.Exists(Path.Combine(root.Path, "FenteTecX Local", "stale.txt")));
        Assert.Single(Directory.GetFileSystemEntries(root.Path));
    }

    [Fact]
    public async Task A_package_larger_than_the_free_space_is_refused_before_writing()
    {
        using var root = new TempDirectory();
        var version = await api.GetVersionAsync("local-1.1");
        // The declared size is far larger than any disk, and the refusal comes before anything is
        // created in the root.
        version.fileSizeBytes = long.MaxValue / 2;

        await Assert.ThrowsAsync<InsufficientDownloadSpaceException>(() =>
            api.CreateManager(root.Path).DownloadVersion(version, root.Path, new RecordingProgress(), default, 1024));

        Assert.Empty(Directory.GetFileSystemEntries(root.Path));
    }

    [Fact]
    public async Task A_cancelled_download_leaves_no_partial_file()
    {
        using var root = new TempDirectory();
        using var cts = new CancellationTokenSource();
        var version = await api.GetVersionAsync("local-1.1");

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            api.CreateManager(root.Path).DownloadVersion(version, root.Path, new RecordingProgress(cts), cts.Token, 100));

        Assert.Empty(Directory.GetFileSystemEntries(root.Path));
    }
}
