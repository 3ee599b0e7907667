using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MX36App.License;

/// <summary>
/// Decides whether the app may run: a 3-day trial, a key activated against the licence server
/// (re-verified at each start, with a 7-day grace period offline) or an imported offline licence.
/// State is kept per user as JSON beside the app settings.
/// </summary>
public class LicenseManager
{
    private const string DefaultServerUrl = "https://license-portal.example/api/v1";
    private const int TrialDays = 3;
    private static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    // Public half of the licence portal's ECDSA P-256 signing key (SubjectPublicKeyInfo, DER).
    private const string OfflinePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkxH51svjEUY3cNIPNYn9aqu6BCXUJJlYfy3fO6QDyC6JLAgACYdXecNRBO33ZoVxqUF6hWFTKdTUrrcy2P4pvQ==";

    private static string StatePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "MX36Suite", "license.json");

    private sealed class State
    {
        public string? Key { get; set; }
        public string? Token { get; set; }
        public DateTime? LastVerified { get; set; }
        public DateTime? OfflineValidUntil { get; set; }
        public DateTime? TrialStart { get; set; }
    }

    private sealed record OfflineLicense(string? Key, string? Hwid, string? ValidUntil, string? Signature);

    private State _state = new();

    public event Action? StatusChanged;

    public LicenseStatus Status { get; private set; } = LicenseStatus.Unchecked;
    public string Hwid { get; } = HwidGenerator.Generate();
    public string LicenseKey => _state.Key ?? "";
    public DateTime? LastVerified => _state.LastVerified;
    public DateTime? OfflineValidUntil => _state.OfflineValidUntil;
    public int TrialDaysRemaining { get; private set; }
    public bool IsAppAllowed => Status is LicenseStatus.Trial or LicenseStatus.Licensed or LicenseStatus.GracePeriod;

    private void SetStatus(LicenseStatus status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    private static LicenseClient CreateClient() =>
        new(Environment.GetEnvironmentVariable("MX36_LICENSE_URL") ?? DefaultServerUrl);

    public async Task InitializeAsync(string appVersion)
    {
        _state = LoadState();
        using var client = CreateClient();

        if (_state.Key is { } key && _state.Token is { } token)
        {
            var verified = await client.VerifyAsync(key, Hwid, token);
            if (verified == "revoked")
                SetStatus(LicenseStatus.Revoked);
            else if (verified is not null)
            {
                _state.LastVerified = DateTime.UtcNow;
                SaveState();
                SetStatus(LicenseStatus.Licensed);
            }
            else if (_state.LastVerified is { } last && DateTime.UtcNow - last < GracePeriod)
                SetStatus(LicenseStatus.GracePeriod);
            else
            {
                var (newToken, _) = await client.UpgradeOfflineAsync(key, Hwid, appVersion);
                if (newToken is null) { SetStatus(LicenseStatus.Expired); return; }
                _state.Token = newToken;
                _state.LastVerified = DateTime.UtcNow;
                SaveState();
                SetStatus(LicenseStatus.Licensed);
            }
            return;
        }

        if (_state.Key is not null && _state.OfflineValidUntil is { } until)
        {
            SetStatus(DateTime.UtcNow < until ? LicenseStatus.Licensed : LicenseStatus.Expired);
            return;
        }

        // Trial: the stored start, or now on the first run; an earlier date from the server wins.
        var start = _state.TrialStart ?? DateTime.UtcNow;
        if (await client.RegisterTrialAsync(Hwid, appVersion, start) is { } serverStart && serverStart < start)
            start = serverStart;
        if (_state.TrialStart != start)
        {
            _state.TrialStart = start;
            SaveState();
        }

        var left = start.AddDays(TrialDays) - DateTime.UtcNow;
        TrialDaysRemaining = left > TimeSpan.Zero ? (int)Math.Ceiling(left.TotalDays) : 0;
        SetStatus(TrialDaysRemaining > 0 ? LicenseStatus.Trial : LicenseStatus.TrialExpired);
    }

    /// <returns>null on success, otherwise the message to show.</returns>
    public async Task<string?> ActivateAsync(string key, string appVersion)
    {
        using var client = CreateClient();
        var (token, error) = await client.ActivateAsync(key.Trim(), Hwid, appVersion);
        if (token is null) return error ?? "Activation failed.";

        _state.Key = key.Trim();
        _state.Token = token;
        _state.LastVerified = DateTime.UtcNow;
        _state.OfflineValidUntil = null;
        SaveState();
        SetStatus(LicenseStatus.Licensed);
        return null;
    }

    /// <returns>null when deactivated, otherwise a warning; the licence then stays.</returns>
    public async Task<string?> DeactivateAsync()
    {
        using var client = CreateClient();
        if (!await client.DeactivateAsync(LicenseKey, Hwid, _state.Token ?? ""))
            return "The license server could not be reached. The license stays active on this machine.";

        _state.Key = null;
        _state.Token = null;
        _state.LastVerified = null;
        _state.OfflineValidUntil = null;
        SaveState();
        SetStatus(LicenseStatus.Unlicensed);
        return null;
    }

    /// <returns>null when imported, otherwise the reason it was refused.</returns>
    public string? ImportOfflineLicense(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch { return "The license file could not be read."; }
        OfflineLicense? lic = null;
        try { lic = JsonSerializer.Deserialize<OfflineLicense>(text, JsonOptions); }
        catch (JsonException) { }
        if (lic?.Key is null || lic.Hwid is null || lic.Signature is null
            || !DateTime.TryParse(lic.ValidUntil, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var validUntil))
            return "The license file is not valid.";
        if (!string.Equals(lic.Hwid, Hwid, StringComparison.OrdinalIgnoreCase))
            return "This license file was made for another machine.";
        if (validUntil <= DateTime.UtcNow)
            return "This license file has expired.";
        if (!VerifySignature($"{lic.Key}|{lic.Hwid}|{lic.ValidUntil}", lic.Signature))
            return "The license file's signature is not valid.";

        _state.Key = lic.Key;
        _state.Token = null;
        _state.OfflineValidUntil = validUntil;
        SaveState();
        SetStatus(LicenseStatus.Licensed);
        return null;
    }

    private static bool VerifySignature(string data, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(OfflinePublicKey), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static State LoadState()
    {
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State(); }
        catch { return new State(); }
    }

    private void SaveState()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(_state));
    }
}
