using System.Security.Cryptography;
using System.Text;
using PelmeRen.Core.Utils;

namespace PelmeRen.Core.Licensing;

/// <summary>
/// How this device names itself to the licence API. Only a hash of the stored id leaves the
/// device, so the server can tell devices apart without learning the id itself.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>Lowercase hex SHA-256 of the settings' DeviceId.</summary>
    public static string Hash =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(EnsureDeviceId()))).ToLowerInvariant();

    /// <summary>The machine's name, as the user sees it in the device list.</summary>
    public static string DisplayName => Environment.MachineName;

    /// <summary>
    /// Creates and saves an id only when none is stored, without waking settings listeners, so
    /// the device keeps one identity for its whole life.
    /// </summary>
    private static string EnsureDeviceId()
    {
        var settings = AppSettings.Current;
        if (string.IsNullOrWhiteSpace(settings.DeviceId))
        {
            settings.DeviceId = Guid.NewGuid().ToString();
            settings.Save(false);
        }
        return settings.DeviceId;
    }
}
