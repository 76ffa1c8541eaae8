/*
 * Writes a license receipt to a per-user file, encrypted with the Windows data-protection API,
 * with one file per product under local application data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal static class ActivationStorage
{
    public static string NativePath(string product)
    {
        // The product ID becomes part of a file name, so only 3 to 80 letters, digits, underscores
        // or hyphens pass, which keeps path separators and dots out of it.
        if (!Regex.IsMatch(product, "^[a-zA-Z0-9_-]{3,80}$"))
            throw new InvalidDataException("Produto invalido");
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenmeRex",
            "VMModGuard",
            "activation_" + product + ".bin");
    }

    public static void Save(SignedPermit permit)
    {
        var plaintext = permit.ToNativeReceipt();
        try
        {
            var protectedData = Dpapi.Protect(plaintext);
            var path = NativePath(permit.ProductId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The data goes to a uniquely named sibling file first and is then moved over the
            // target, so readers never see a half-written file; the finally removes the temp file
            // if the write or move fails.
            var temp = path + ".pending_" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(temp, protectedData);
                File.Move(temp, path, true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
