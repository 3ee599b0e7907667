using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MX36App.License;

namespace MX36App.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseManager _license;
    private readonly string _appVersion;

    public LicenseViewModel(LicenseManager license, string appVersion)
    {
        _license    = license;
        _appVersion = appVersion;
        // Every status change from the manager re-runs RefreshAll, and the immediate call fills
        // StatusText and the bound flags before the first such change arrives.
        _license.StatusChanged += RefreshAll;
        RefreshAll();
    }

    public string        Hwid          => _license.Hwid;
    public string        LicenseKey    => _license.LicenseKey;

    /// <summary>
    /// A null date, or one before year 2000 such as a default DateTime of year 1, shows as null
    /// instead of a meaningless date.
    /// </summary>
    public string? LastVerifiedText => _license.LastVerified is { } d && d.Year >= 2000
        ? d.ToString("d MMM yyyy")
        : null;

    public string? OfflineUntilText => _license.OfflineValidUntil?.ToString("d MMM yyyy");

    /// <summary>
    /// GracePeriod counts as licensed, so during grace the licensed section stays visible and the
    /// activate section stays hidden.
    /// </summary>
    public bool IsLicensed    => _license.Status is LicenseStatus.Licensed or LicenseStatus.GracePeriod;
    public bool IsGracePeriod => _license.Status == LicenseStatus.GracePeriod;
    public bool IsTrialActive => _license.Status == LicenseStatus.Trial;
    public bool ShowActivateSection => !IsLicensed;
    public bool ShowLicensedSection => IsLicensed;

    [ObservableProperty] private string _keyInput   = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _errorText  = "";
    [ObservableProperty] private string _warningText = "";
    [ObservableProperty] private bool   _isBusy;

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // A blank or whitespace key is rejected here without calling the manager, and IsBusy is
        // never set.
        if (string.IsNullOrWhiteSpace(KeyInput)) { ErrorText = "Enter your license key."; return; }

        IsBusy    = true;
        ErrorText = "";
        // A null result means success; any other string is the message shown to the user.
        string? error = await _license.ActivateAsync(KeyInput, _appVersion);
        IsBusy = false;

        if (error != null) { ErrorText = error; return; }
        // The input is cleared only on success, so a failed key stays editable.
        KeyInput  = "";
        ErrorText = "";
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        IsBusy       = true;
        ErrorText    = "";
        WarningText  = "";
        string? warn = await _license.DeactivateAsync();
        IsBusy       = false;
        // A null warning becomes an empty string, clearing any warning left from an earlier call.
        WarningText  = warn ?? "";
    }

    public string? ImportOfflineLicense(string path) =>
        _license.ImportOfflineLicense(path);

    /// <summary>
    /// StatusText uses its generated setter, so it notifies by itself; for example, Trial with 3
    /// days left reads "Trial — 3 day(s) remaining".
    /// </summary>
    private void RefreshAll()
    {
        StatusText = _license.Status switch
        {
            LicenseStatus.Licensed  => "Licensed",
            LicenseStatus.GracePeriod => "Licensed — verify when online (grace period)",
            LicenseStatus.Trial     => $"Trial — {_license.TrialDaysRemaining} day(s) remaining",
            LicenseStatus.TrialExpired => "Trial expired — activation required",
            LicenseStatus.Revoked   => "License revoked",
            LicenseStatus.Expired   => "License expired — server unreachable too long",
            LicenseStatus.Unlicensed => "Not activated",
            _                       => "Checking…",
        };
        // These properties read the manager directly and have no setter, so bindings see new
        // values only through these explicit notifications.
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(IsGracePeriod));
        OnPropertyChanged(nameof(IsTrialActive));
        OnPropertyChanged(nameof(ShowActivateSection));
        OnPropertyChanged(nameof(ShowLicensedSection));
        OnPropertyChanged(nameof(LicenseKey));
        OnPropertyChanged(nameof(LastVerifiedText));
        OnPropertyChanged(nameof(OfflineUntilText));
    }
}
