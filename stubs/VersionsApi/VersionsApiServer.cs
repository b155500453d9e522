// STAND-IN: a small local replacement for the versions API that the updater reads, because the
// real service can't be had here. It serves api/catalogs, api/versions, api/requirements and the
// package files from a data folder (its own sample by default), on 127.0.0.1 only.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

namespace VersionsApi;

public static class VersionsApiServer
{
    /// <summary>Builds the server for a data folder, bound to 127.0.0.1 on the given port (0 picks a free one).</summary>
    public static WebApplication Create(string dataDirectory, int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var packagesDirectory = Path.Combine(dataDirectory, "packages");

        app.MapGet("/api/catalogs", (bool? includeHidden, bool? includeSelfUpdate) =>
        {
            var catalogs = ReadJson(dataDirectory, "catalogs.json").AsObject();
            var apps = catalogs["apps"]!.AsArray();
            foreach (var item in apps.ToList())
            {
                var hidden = item!["visibleInUpdaterUi"]?.GetValue<bool>() == false;
                var selfUpdate = item["isSelfUpdate"]?.GetValue<bool>() == true;
                if ((hidden && includeHidden != true) || (selfUpdate && includeSelfUpdate != true))
                    apps.Remove(item);
            }

            return Results.Text(catalogs.ToJsonString(), "application/json");
        });

        app.MapGet("/api/versions", (HttpRequest request, string? appId) =>
        {
            var versions = ReadJson(dataDirectory, "versions.json").AsArray();
            foreach (var item in versions.ToList())
            {
                var entry = item!.AsObject();
                if (!string.IsNullOrWhiteSpace(appId)
                    && !string.Equals(entry["appId"]?.GetValue<string>(), appId, StringComparison.OrdinalIgnoreCase))
                {
                    versions.Remove(item);
                    continue;
                }

                var package = entry["package"]!.GetValue<string>();
                entry.Remove("package");
                entry["downloadUrl"] = $"{request.Scheme}://{request.Host}/packages/{Uri.EscapeDataString(package)}";
                using (var file = File.OpenRead(Path.Combine(packagesDirectory, package)))
                    entry["packageSha256"] = Convert.ToHexString(SHA256.HashData(file));
            }

            return Results.Text(versions.ToJsonString(), "application/json");
        });

        app.MapGet("/api/requirements", () =>
            Results.Text(ReadJson(dataDirectory, "requirements.json").ToJsonString(), "application/json"));

        // Static files answer HEAD and Range requests, as the updater's downloads need.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(packagesDirectory),
            RequestPath = "/packages"
        });

        return app;
    }

    private static JsonNode ReadJson(string dataDirectory, string fileName) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(dataDirectory, fileName)))!;
}
