/*
 * Eight license states with implicit values 0 through 7, Unchecked first.
 */
using System.Text.Json.Serialization;

namespace MX36App.License;

public enum LicenseStatus
{
    Unchecked,
    Trial,
    TrialExpired,
    Licensed,
    GracePeriod,
    Expired,
    Revoked,
    Unlicensed
}
