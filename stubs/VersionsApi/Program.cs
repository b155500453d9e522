// STAND-IN entry point for the versions API replacement (see VersionsApiServer.cs).
// Usage: dotnet run --project stubs/VersionsApi [-- --port 5080 --data <folder>]
using VersionsApi;

var options = new ConfigurationBuilder().AddCommandLine(args).Build();
var dataDirectory = options["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample");
var port = int.Parse(options["port"] ?? "5080");

VersionsApiServer.Create(Path.GetFullPath(dataDirectory), port).Run();
