/*
 * Tests both halves of self-update. SelfUpdateService downloads the updater release, unpacks it
 * into a staging folder and writes a pending-update manifest naming the staging and target
 * folders. A separate helper program, started through dotnet, reads such a manifest and waits for
 * a given process to end. It then copies the staged tree over the target, removes the staging
 * folder and the manifest, and runs a launch command. The helper tests write their own manifests
 * and check both the success path and a failure recorded in last-error.txt.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using CalleRo.Services;

namespace CalleRo.Tests;

[Collection("VersionsApi")]
public class SelfUpdateTests(VersionsApiFixture api)
{
    private static Process StartHelper(params string[] arguments)
    {
        // Standard error is redirected so the failure test can compare it with last-error.txt.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardError = true, UseShellExecute = false };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ActualizadorASRFentetecX.SelfUpdate.dll"));
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        return Process.Start(startInfo)!;
    }

    /// <summary>
    /// The manifest is placed in app/.self-update, the same folder where the failure test later
    /// looks for last-error.txt.
    /// </summary>
    private static string WriteManifest(TempDirectory dir, string staging, string target) =>
        dir.Write("app/.self-update/pending-update.json",
            JsonSerializer.Serialize(new { StagingDirectory = staging, TargetDirectory = target }));

    [Fact]
    public async Task The_updater_package_is_staged_with_its_version_and_a_manifest()
    {
        var manifestPath = SelfUpdateService.GetPendingManifestPathForCurrentApp();
        var selfUpdateDirectory = Path.GetDirectoryName(manifestPath)!;
        // PrepareCurrentAppAsync writes next to the running test host, so the finally block
        // removes that real folder whatever the outcome.
        try
        {
            await new SelfUpdateService().PrepareCurrentAppAsync(
                await api.GetVersionAsync("updater-1.5.0"), new Progress<ASRUpdateManager.DownloadProgress>(), default);

            using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var staging = manifest.RootElement.GetProperty("StagingDirectory").GetString()!;
            Assert.Equal(SelfUpdateService.GetCurrentAppDirectory(), manifest.RootElement.GetProperty("TargetDirectory").GetString());
            Assert.Equal("1.5.0", File.ReadAllText(Path.Combine(staging, "version.txt")));
            Assert.True(File.Exists(Path.Combine(staging, "notas-1.5.0.txt")));
            // Only the unpacked files remain, and the downloaded zip is removed.
            Assert.Empty(Directory.GetFiles(selfUpdateDirectory, "*.zip"));
        }
        finally
        {
            Directory.Delete(selfUpdateDirectory, recursive: true);
        }
    }

    [Fact]
    [UnsupportedOSPlatform("windows")]
    public async Task The_helper_applies_the_staged_files_after_the_process_ends_and_relaunches()
    {
        using var dir = new TempDirectory();
        var target = Path.GetDirectoryName(dir.Write("app/a.txt", "old"))!;
        var staging = Path.GetDirectoryName(dir.Write("staging/a.txt", "new"))!;
        dir.Write("staging/sub/b.txt", "b");
        var manifest = WriteManifest(dir, staging, target);
        var launch = dir.Write("launch.sh", "#!/bin/sh\ntouch \"$0.started\"\n");
        File.SetUnixFileMode(launch, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // This two-second sleep process supplies the pid that the helper must wait on.
        using var updater = Process.Start("sleep", "2");

        using var helper = StartHelper("--manifest", manifest, "--pid", updater.Id.ToString(), "--launch", launch);

        // The helper is still running after one second and the target is unchanged, which shows it
        // waits for that pid before copying.
        Assert.False(helper.WaitForExit(1000));
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.True(helper.WaitForExit(15000));
        Assert.Equal(0, helper.ExitCode);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.True(File.Exists(Path.Combine(target, "sub", "b.txt")));
        Assert.False(Directory.Exists(staging));
        Assert.False(File.Exists(manifest));
        // The relaunched script runs on its own, so the test polls for up to five seconds until
        // its marker file appears.
        for (var i = 0; i < 50 && !File.Exists(launch + ".started"); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(launch + ".started"));
    }

    [Fact]
    public void A_missing_staging_folder_is_reported_in_last_error_and_the_manifest_removed()
    {
        using var dir = new TempDirectory();
        var manifest = WriteManifest(dir, Path.Combine(dir.Path, "missing"), Path.Combine(dir.Path, "app"));

        // The failure here comes from the missing staging folder given in the manifest.
        using var helper = StartHelper("--manifest", manifest, "--pid", int.MaxValue.ToString());
        // Reading stderr to the end before WaitForExit avoids a deadlock if the output fills the
        // pipe buffer.
        var stderr = helper.StandardError.ReadToEnd();

        Assert.True(helper.WaitForExit(15000));
        Assert.NotEqual(0, helper.ExitCode);
        Assert.False(File.Exists(manifest));
        var error = File.ReadAllText(Path.Combine(dir.Path, "app", ".self-update", "last-error.txt"));
        Assert.Contains("missing", error);
        // The same error text also goes to standard error.
        Assert.Contains(error, stderr);
    }
}
