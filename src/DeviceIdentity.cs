/*
 * Derives machine-specific identity in two ways: a hash of local machine facts, and a persisted,
 * non-exportable RSA key in the software key storage provider that is opened if it exists and
 * created otherwise.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

internal static class DeviceIdentity
{
    /// <summary>
    /// Joins the registry MachineGuid, the decimal serial of the Windows system volume and the
    /// machine name with '|', encodes them as UTF-16 and returns the SHA-256 as 64 lowercase hex
    /// characters; a missing GUID, root or serial throws.
    /// </summary>
    public static string LegacyBuild93Hash()
    {
        var machineGuid = Registry.LocalMachine
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?
            .GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machineGuid)) throw new InvalidOperationException("Windows MachineGuid ausente");
        var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))
            ?? throw new InvalidOperationException("Unidade Windows ausente");
        // Only the serial is needed, so the name and file-system buffers are passed as null with
        // zero lengths.
        if (!GetVolumeInformation(root, null!, 0, out var serial, out _, out _, null!, 0))
            throw new IOException("Serial do volume nao disponivel");
        var data = Encoding.Unicode.GetBytes(machineGuid + "|" +
                                             serial.ToString(CultureInfo.InvariantCulture) + "|" +
                                             Environment.MachineName);
        try { return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    public static RSACng OpenOrCreateBoundKey()
    {
        var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        const string keyName = "ZenmeRex_VMModGuard_RSA_V1";
        // The key name is fixed, so every later call returns the same key pair instead of creating
        // a new one.
        if (CngKey.Exists(keyName, provider))
        {
            return new RSACng(CngKey.Open(keyName, provider));
        }
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Decryption,
            KeyCreationOptions = CngKeyCreationOptions.None
        };
        // The 3072-bit size is set through the provider's Length property as raw int bytes.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
        return new RSACng(CngKey.Create(CngAlgorithm.Rsa, keyName, parameters));
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string root,
        System.Text.StringBuilder volume,
        uint nameLen,
        out uint serial,
        out uint maxLen,
        out uint flags,
        System.Text.StringBuilder fs,
        uint fsLen);
}
