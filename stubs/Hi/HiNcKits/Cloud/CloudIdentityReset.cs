// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Security.Cryptography;

namespace Hi.HiNcKits.Cloud;

/// <summary>Removes this Windows user's cloud identity: the device key and the cloud client's data directory.</summary>
public static class CloudIdentityReset
{
    /// <summary>
    /// Deletes the CNG key <paramref name="deviceKeyName"/> of the Windows user (where there is one) and
    /// <paramref name="dataDirectory"/>, reporting each step to <paramref name="output"/>. Returns the exit code:
    /// 0 when both are gone, 1 when one could not be removed.
    /// </summary>
    public static int Run(string dataDirectory, string deviceKeyName, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(output);
        int exit = 0;

        if (OperatingSystem.IsWindows())
        {
            try
            {
                if (CngKey.Exists(deviceKeyName))
                {
                    using CngKey key = CngKey.Open(deviceKeyName);
                    key.Delete();
                    output.WriteLine($" The device key {deviceKeyName} is deleted.");
                }
                else
                {
                    output.WriteLine($" There is no device key {deviceKeyName}.");
                }
            }
            catch (CryptographicException e)
            {
                output.WriteLine($" The device key {deviceKeyName} could not be deleted: {e.Message}");
                exit = 1;
            }
        }

        try
        {
            if (Directory.Exists(dataDirectory))
            {
                Directory.Delete(dataDirectory, recursive: true);
                output.WriteLine($" {dataDirectory} is deleted.");
            }
            else
            {
                output.WriteLine($" There is no {dataDirectory}.");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            output.WriteLine($" {dataDirectory} could not be deleted: {e.Message}");
            exit = 1;
        }

        return exit;
    }
}
