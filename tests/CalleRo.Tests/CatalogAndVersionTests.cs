/*
 * Tests how the update manager reads the shared versions API. It filters catalogs by their hidden
 * and self-update flags, lists one app's versions in order, fills in a missing package size and
 * marks releases against an installed version.txt. It also reads the minimum requirements. Each
 * test builds a fresh manager from the fixture, and all of them share one server through the
 * "VersionsApi" collection.
 */
namespace CalleRo.Tests;

[Collection("VersionsApi")]
public class CatalogAndVersionTests(VersionsApiFixture api)
{
    [Fact]
    public async Task Catalogs_include_hidden_and_self_update_apps_only_when_asked()
    {
        var manager = api.CreateManager();

        // As the assertions below show, the first argument adds hidden apps and the third adds
        // self-update apps, so only the last call returns the updater.
        var visible = await manager.GetCatalogsAsync(false, default, false);
        var hidden = await manager.GetCatalogsAsync(true, default, false);
        var everything = await manager.GetCatalogsAsync(true, default, true);

        Assert.Equal(new[] { "fentetecx-local", "motor" }, visible.Apps.Select(a => a.Id));
        Assert.Equal(new[] { "fentetecx-local", "motor", "puntuacion" }, hidden.Apps.Select(a => a.Id));
        var updater = Assert.Single(everything.Apps, a => a.IsSelfUpdateProduct);
        Assert.Equal("updater", updater.Id);
        Assert.False(updater.IsVisibleInUpdaterUi);
        Assert.Equal(new[] { "Estable", "Beta" }, everything.Channels.Select(c => c.Name));
        Assert.Equal(new[] { "Windows x64", "Linux x64" }, everything.Platforms.Select(p => p.Name));
    }

    [Fact]
    public async Task Versions_of_one_app_come_newest_first_with_their_hash()
    {
        var versions = await api.CreateManager().GetAvailableVersionsAsync("fentetecx-local");

        Assert.All(versions, v => Assert.Equal("fentetecx-local", v.appId));
        // A display label can repeat across entries: "1.1" appears twice here. The order runs
        // newest first, with the beta ahead of the stable releases.
        Assert.Equal(new[] { "1.2-beta", "1.1", "1.1", "1.0" }, versions.Select(v => v.VersionDisplay));
        // 64 characters is the length of a SHA-256 digest written in hex.
        Assert.All(versions, v => Assert.Equal(64, v.PackageSha256.Length));
    }

    [Fact]
    public async Task A_missing_size_is_resolved_by_a_head_request()
    {
        var manager = api.CreateManager();
        var versions = await manager.GetAvailableVersionsAsync("motor");
        // The API gives no size for motor's newest entry, so the field starts null until resolved.
        Assert.Null(versions[0].fileSizeBytes);

        await manager.ResolveMissingFileSizesAsync(versions);

        var package = Path.Combine(AppContext.BaseDirectory, "sample", "packages", "motor-2.0.zip");
        // The resolved size must match the sample package that the server serves from disk.
        Assert.Equal(new FileInfo(package).Length, versions[0].fileSizeBytes);
    }

    [Fact]
    public async Task An_installed_version_txt_marks_its_release_installed_and_later_ones_new()
    {
        using var root = new TempDirectory();
        // The file has surrounding spaces, a "v" prefix and a comma. The label comes back as
        // "v1,0" but parses to 1.0f, so the comma is taken as the decimal separator.
        root.Write("FenteTecX Local/version.txt", " v1,0 \n");
        var manager = api.CreateManager(root.Path);
        // Keeping one platform leaves three entries, one per release.
        var versions = (await manager.GetAvailableVersionsAsync("fentetecx-local"))
            .Where(v => v.platformName == "Windows x64").ToList();

        manager.MarkInstalledStatuses(versions);

        Assert.Equal("v1,0", manager.GetInstalledVersionLabel("FenteTecX Local"));
        Assert.Equal(1.0f, manager.GetInstalledVersion("FenteTecX Local"));
        // Newest first: 1.2-beta and 1.1 are later than the installed 1.0, so they are marked "A
        // instalar", and 1.0 is marked "Instalada".
        Assert.Equal(new[] { "A instalar", "A instalar", "Instalada" },
            versions.Select(v => v.InstallStatusText));
    }

    [Fact]
    public async Task Minimum_requirements_are_read_from_the_api()
    {
        var requirements = await api.CreateManager().GetMinimumRequirementsAsync(default);

        var requirement = Assert.Single(requirements);
        Assert.Equal("gpu-8gb", requirement.Id);
        Assert.Equal("GPU con 8 GB", requirement.Title);
    }
}
