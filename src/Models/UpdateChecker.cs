/*
 * Fetches a JSON list of releases and reports an update when the first entry's version is newer
 * than the running assembly's version. Unless the check is forced, it is gated by the settings'
 * enable flag and last-check time. Any failure, such as a network error, timeout or bad JSON,
 * yields null, the same result as no update.
 */
using System.Net.Http.Json;
using System.Reflection;

namespace MX36App.Models;

public record ReleaseEntry(
    string Version,
    string Date,
    string? Notes,
    string? Windows,
    [property: System.Text.Json.Serialization.JsonPropertyName("macosIntel")] string? MacosIntel,
    [property: System.Text.Json.Serialization.JsonPropertyName("macosArm")] string? MacosArm);

public record UpdateInfo(string Version, string Date, string Notes);

public static class UpdateChecker
{
    // Canonical release source — server-controlled, not bundled with the app.
    private static string ReleasesUrl =>
        Environment.GetEnvironmentVariable("MX36_RELEASES_URL") ?? "https://releases.example/releases.json";

    /// <param name="forceCheck">When true, bypasses the enabled/interval gates (e.g. a manual "Check now").</param>
    public static async Task<UpdateInfo?> CheckAsync(AppSettings settings, bool forceCheck = false)
    {
        if (!forceCheck && !settings.CheckForUpdates) return null;
        if (!forceCheck)
        {
            var elapsed = DateTime.UtcNow - settings.LastUpdateCheck;
            // Automatic checks run at most once per 24 hours after the last successful fetch.
            if (elapsed.TotalHours < 24) return null;
        }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var releases = await http.GetFromJsonAsync<ReleaseEntry[]>(ReleasesUrl);
            if (releases is null || releases.Length == 0) return null;

            // The timestamp is saved only after a non-empty list arrives, so a failed fetch is
            // retried on the next call.
            settings.LastUpdateCheck = DateTime.UtcNow;
            settings.Save();

            var latest = releases[0];
            var current = Assembly.GetExecutingAssembly().GetName().Version;
            if (!Version.TryParse(latest.Version, out var remote)) return null;
            return remote > current ? new UpdateInfo(latest.Version, latest.Date, latest.Notes ?? "") : null;
        }
        catch { return null; }
    }
}
