/*
 * Builds a device identifier and a readable label from the machine name, user name and OS version.
 */
using System.Security.Cryptography;
using System.Text;

namespace DraroDor.Services;

public static class DeviceFingerprintService
{
    public static string GetDeviceId()
    {
        // Hashed with SHA-256 into 64 uppercase hex characters, so a change to any of these three
        // values gives a new id.
        var source = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
        var bytes = Encoding.UTF8.GetBytes(source);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    public static string GetDeviceLabel()
    {
        return $"{Environment.MachineName} ({Environment.UserName})";
    }
}
