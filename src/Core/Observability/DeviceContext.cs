/*
 * Snapshots the running machine for error reports, taking app version and build number from the
 * caller and reading platform, OS version, machine name and culture from the runtime.
 */
using System.Globalization;

namespace IceWhisper.Core.Observability;

/// <summary>Static device context attached to error reports.</summary>
public sealed record DeviceContext(
    string AppVersion,
    string BuildNumber,
    string Platform,
    string OsVersion,
    string DeviceModel,
    string Locale)
{
    public static DeviceContext Current(
        string appVersion = "unknown",
        string buildNumber = "unknown")
    {
        // Platform is only "Windows" or "Unknown", and DeviceModel receives the machine name.
        return new DeviceContext(
            appVersion,
            buildNumber,
            OperatingSystem.IsWindows() ? "Windows" : "Unknown",
            Environment.OSVersion.Version.ToString(),
            Environment.MachineName,
            CultureInfo.CurrentCulture.Name);
    }
}
