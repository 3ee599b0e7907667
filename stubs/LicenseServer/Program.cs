// STAND-IN for the licence server and the release feed, on 127.0.0.1 (port 5088 unless --urls says
// otherwise). The licence endpoints ALWAYS refuse: no key, trial date or token is ever handed out.
// The release feed serves releases.json from beside this program.
using LicenseServer;

var app = StandIn.Build(args, Path.Combine(AppContext.BaseDirectory, "releases.json"));
app.Run();

namespace LicenseServer
{
    public static class StandIn
    {
        public static WebApplication Build(string[] args, string releasesPath)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5088");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();

            foreach (var path in new[] { "activate", "verify", "offline-upgrade", "deactivate", "trial/register" })
                app.MapPost("/" + path, () => Results.Json(
                    new { error = "This is the licence server stand-in: it refuses every request." },
                    statusCode: StatusCodes.Status403Forbidden));

            app.MapGet("/releases.json", () => Results.File(releasesPath, "application/json"));
            return app;
        }
    }
}
