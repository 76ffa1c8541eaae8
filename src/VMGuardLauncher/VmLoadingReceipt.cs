/*
 * Checks a license receipt for one product release and, if it is authentic and unexpired, recovers
 * a 32-byte content key with the device's RSA private key. The checks go from cheap field
 * comparisons to the issuer signature, and decryption comes last. Decoded buffers are zeroed when
 * done.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace VMGuardLauncher;

internal sealed class VmLoadingReceipt
{
    [JsonPropertyName("receipt_version")] public int ReceiptVersion { get; set; }
    [JsonPropertyName("key_id")] public string KeyId { get; set; } = "";
    [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
    [JsonPropertyName("release_id")] public string ReleaseId { get; set; } = "";
    [JsonPropertyName("license_id")] public string LicenseId { get; set; } = "";
    [JsonPropertyName("expires_at")] public string ExpiresAt { get; set; } = "";
    [JsonPropertyName("wrapped_key")] public string WrappedKey { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
    [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";

    /// <summary>
    /// Throws CryptographicException or InvalidDataException at the first failed check. On success,
    /// the returned key array is not cleared here.
    /// </summary>
    public byte[] ValidateAndUnwrap(string product, string release, RSA issuer,
        RSA device, DateTime nowUtc)
    {
        if (ReceiptVersion != 3 || ProductId != product || ReleaseId != release)
            throw new CryptographicException(
                "Recibo VM Loading fora do release autorizado.");
        if (!System.Text.RegularExpressions.Regex.IsMatch(LicenseId, "^[0-9a-fA-F]{48}$"))
            throw new InvalidDataException("Identificador comercial VM Loading inválido.");
        // ExpiresAt must match yyyy-MM-ddTHH:mm:ss exactly, with no zone, and is read as UTC. A
        // value equal to nowUtc already counts as expired.
        if (!DateTime.TryParseExact(
                ExpiresAt, "yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var expires) || expires <= nowUtc)
            throw new InvalidDataException("Autorização VM Loading expirada.");
        byte[] signature, wrapped;
        try
        {
            signature = Convert.FromBase64String(Signature);
            wrapped = Convert.FromBase64String(WrappedKey);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("Recibo VM Loading malformado.", ex);
        }
        try
        {
            var publicKey = issuer.ExportSubjectPublicKeyInfo();
            // The key id is "vmg-v2-" plus the first 16 lowercase hex characters of the SHA-256 of
            // the issuer's SubjectPublicKeyInfo. A receipt naming a different issuer key therefore
            // fails before its signature is checked.
            var expectedKeyId = "vmg-v2-" + Convert.ToHexString(
                SHA256.HashData(publicKey)).ToLowerInvariant()[..16];
            if (!string.Equals(KeyId, expectedKeyId, StringComparison.Ordinal))
                throw new CryptographicException(
                    "Emissor VM Loading não corresponde à âncora local.");
            // The signed text is these five fields joined by LF with no trailing newline, and
            // WrappedKey is kept in its Base64 form. KeyId is not part of the signed text.
            var unsigned = string.Join("\n", new[]
            {
                ProductId, ReleaseId, LicenseId, ExpiresAt, WrappedKey
            });
            if (!issuer.VerifyData(Encoding.UTF8.GetBytes(unsigned), signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new CryptographicException("Assinatura do recibo VM Loading inválida.");
            // Decryption uses OAEP with SHA-256 and runs only after the signature has been
            // verified.
            var key = device.Decrypt(wrapped,
                RSAEncryptionPadding.OaepSHA256);
            if (key.Length != 32)
            {
                CryptographicOperations.ZeroMemory(key);
                throw new CryptographicException("Chave de conteúdo VM Loading inválida.");
            }
            return key;
        }
        finally
        {
            // Clears the decoded byte copies on every path; the Base64 strings on the object are
            // left as they are.
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(wrapped);
        }
    }
}
