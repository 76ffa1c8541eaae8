/*
 * Holds a license receipt deserialized from JSON and checks it against the wanted product, its
 * expiry, the issuer key and the signature before unwrapping a 32-byte key with the device's RSA
 * key. The same newline-joined canonical fields feed both signature checking and the native
 * receipt that ActivationStorage encrypts to disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

internal sealed class SignedPermit
{
    [JsonPropertyName("key_id")] public string KeyId { get; set; } = "";
    [JsonPropertyName("receipt_version")] public int ReceiptVersion { get; set; } = 1;
    [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
    [JsonPropertyName("license_id")] public string LicenseId { get; set; } = "";
    [JsonPropertyName("expires_at")] public string ExpiresAt { get; set; } = "";
    [JsonPropertyName("wrapped_key")] public string WrappedKey { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";

    /// <summary>
    /// Verification runs over these exact bytes, so changing the field order or the separators
    /// makes existing signatures fail.
    /// </summary>
    public string Canonical => ProductId + "\n" + LicenseId + "\n" + ExpiresAt + "\n" + WrappedKey;

    public byte[] Validate(string wanted, RSA trustedIssuer, RSA deviceKey, DateTime nowUtc)
    {
        if (ProductId != wanted || !Regex.IsMatch(ProductId, "^[a-zA-Z0-9_-]{3,80}$"))
            throw new InvalidDataException("Produto nao autorizado");
        if (!Regex.IsMatch(LicenseId, "^[0-9a-fA-F]{48}$"))
            throw new InvalidDataException("Identificador comercial incorreto");
        // Expiry must be an exact 'yyyy-MM-ddTHH:mm:ss' string with no zone suffix and strictly
        // later than nowUtc; a receipt that expires in the same second as now is rejected.
        if (!DateTime.TryParseExact(
                ExpiresAt,
                "yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var expires) || expires <= nowUtc)
            throw new InvalidDataException("Ativacao expirada");
        byte[] signature;
        byte[] wrapped;
        try
        {
            signature = Convert.FromBase64String(Signature);
            wrapped = Convert.FromBase64String(WrappedKey);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("Recibo comercial malformado");
        }

        if (ReceiptVersion is < 1 or > 2)
            throw new CryptographicException("Versao de recibo nao suportada");
        // An empty KeyId skips this check. A non-empty one requires version 2 and must equal
        // 'vmg-v2-' plus the first 16 lowercase hex digits (8 bytes) of the SHA-256 of the
        // issuer's public key info.
        if (KeyId.Length > 0)
        {
            var expectedKeyId = "vmg-v2-" + Convert.ToHexString(SHA256.HashData(trustedIssuer.ExportSubjectPublicKeyInfo())).Substring(0, 16).ToLowerInvariant();
            if (ReceiptVersion != 2 || !string.Equals(KeyId, expectedKeyId, StringComparison.Ordinal))
                throw new CryptographicException("Chave publica de assinatura nao corresponde ao emissor");
        }
        if (!trustedIssuer.VerifyData(Encoding.UTF8.GetBytes(Canonical), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Assinatura da licenca invalida");

        // OAEP with SHA-256 unwraps the key; any result other than 32 bytes is wiped and rejected,
        // and the returned buffer belongs to the caller.
        var suppliedKey = deviceKey.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
        if (suppliedKey.Length != 32)
        {
            CryptographicOperations.ZeroMemory(suppliedKey);
            throw new CryptographicException("Chave vinculada invalida");
        }
        return suppliedKey;
    }

    public byte[] ToNativeReceipt()
    {
        return Encoding.UTF8.GetBytes("VMG1\n" + Canonical + "\n" + Signature + "\n");
    }
}
