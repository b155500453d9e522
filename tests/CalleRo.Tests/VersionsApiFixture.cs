/*
 * Hosts VersionsApiServer over the sample folder for every test in the "VersionsApi" collection.
 * xUnit starts it once in InitializeAsync before those tests and disposes it after them. Tests get
 * managers and versions aimed at it, plus a temporary folder helper.
 */
using CalleRo;
using Microsoft.AspNetCore.Builder;
using VersionsApi;

namespace CalleRo.Tests;

/// <summary>Starts the versions API stand-in with its sample on a free loopback port.</summary>
public sealed class VersionsApiFixture : IAsyncLifetime
{
    private WebApplication? _server;

    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>
    /// Each call returns a new manager, and a null installRoot leaves the configured root unset.
    /// </summary>
    public ASRUpdateManager CreateManager(string? installRoot = null) =>
        new(BaseUrl) { ConfiguredFentetecRootPath = installRoot };

    public async Task<SyreRaASRVersion> GetVersionAsync(string updateId) =>
        (await CreateManager().GetAvailableVersionsAsync()).Single(v => v.updateId == updateId);

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port, and the actual address is read from Urls
        // after start.
        _server = VersionsApiServer.Create(Path.Combine(AppContext.BaseDirectory, "sample"), 0);
        await _server.StartAsync();
        BaseUrl = _server.Urls.Single() + "/";
    }

    public async Task DisposeAsync() => await _server!.DisposeAsync();
}

[CollectionDefinition("VersionsApi")]
public sealed class VersionsApiCollection : ICollectionFixture<VersionsApiFixture>;

/// <summary>A temporary folder, removed with its contents at the end of a test.</summary>
public sealed class TempDirectory : IDisposable
{
    /// <summary>
    /// The GUID in the name keeps concurrently running tests in separate folders.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calleroTests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Write(string relativePath, string text)
    {
        var path = System.IO.Path.Combine(Path, relativePath);
        // Intermediate folders are created so nested paths such as "app/.self-update/…" can be
        // written in one call.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
