/*
 * Wraps the license server's JSON endpoints for activation, verification, offline upgrade,
 * deactivation and trial registration, each as a POST through one shared HttpClient. Each method
 * turns the response into a token, status or flag, or into null or false on failure, so callers
 * test results rather than catch exceptions. Activation alone returns a message for the user, read
 * from the error body by TryGetErrorAsync.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace MX36App.License;

/// <summary>
/// HTTP client for the MX36 license server.
/// All methods return gracefully on transport errors so the caller can use the
/// last cached/offline state instead of crashing the app.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    private readonly HttpClient _http;

    public LicenseClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public async Task<(string? Token, string? Error)> ActivateAsync(string key, string hwid, string appVersion)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("activate", new { key, hwid, appVersion });
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<ActivateResult>();
                // A success with an empty body yields a null token and a null error.
                return (result?.Token, null);
            }

            // Conflict maps to a fixed message before the body is parsed.
            if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                return (null, "This key is already activated on another device. Deactivate it first via the customer portal.");
            }

            var msg = await TryGetErrorAsync(resp);
            return (null, msg ?? "Activation rejected by server.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only transport exceptions are caught here; other exceptions propagate to the caller.
            return (null, "Could not reach the license server. Check your internet connection.");
        }
    }

    public async Task<string?> VerifyAsync(string key, string hwid, string token)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("verify", new { key, hwid, token });
            // Null covers rejection, unreachable server and unreadable body alike.
            if (!resp.IsSuccessStatusCode) return null;
            var r = await resp.Content.ReadFromJsonAsync<VerifyResult>();
            return r?.Status;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Called after the device has been offline longer than grace.
    /// Offline is false when the server could not be reached.
    /// </summary>
    public async Task<(string? Token, bool Offline)> UpgradeOfflineAsync(string key, string hwid, string appVersion)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("offline-upgrade", new { key, hwid, appVersion });
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<ActivateResult>();
                return (result?.Token, true);
            }
            // A non-success status still proves the server was reached, so Offline stays true.
            return (null, true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Transport error — device is offline
            return (null, false);
        }
    }

    public async Task<bool> DeactivateAsync(string key, string hwid, string token)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("deactivate", new { key, hwid, token });
            // Only a 2xx status counts as deactivated.
            return resp.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<DateTime?> RegisterTrialAsync(string hwid, string appVersion, DateTime firstRun)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("trial/register", new { hwid, appVersion, firstRunAt = firstRun });
            if (!resp.IsSuccessStatusCode) return null;
            var r = await resp.Content.ReadFromJsonAsync<TrialRegisterResult>();
            // Returns the server's first-run time, which the caller may use in place of its local
            // value.
            return r?.FirstRunAt;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Properties bind case-insensitively because ReadFromJsonAsync uses web defaults.
    /// </summary>
    private record TrialRegisterResult(DateTime? FirstRunAt);
    private record ActivateResult(string Token, DateTime? ActivatedAt);
    private record VerifyResult(string Status, DateTime? NextVerify);
    private record ErrorResult(string Error);

    private static async Task<string?> TryGetErrorAsync(HttpResponseMessage resp)
    {
        try
        {
            var er = await resp.Content.ReadFromJsonAsync<ErrorResult>();
            return er?.Error;
        }
        catch
        {
            // Null makes the caller fall back to its generic rejection message.
            return null;
        }
    }

    /// <summary>
    /// The client owns its HttpClient and releases it here.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
