/*
 * Tests the two licence receipt types. A receipt yields its key only if it carries the issuer's
 * RSA-PSS signature over its fields, names the expected product, has not expired, and holds a key
 * that the device unwraps with RSA-OAEP-SHA256. The helpers build valid receipts from keys the
 * test owns, so each case changes one field and checks which exception validation raises.
 */
using System.Security.Cryptography;
using System.Text;
using VMGuardLauncher;

namespace ZalmeFen.Tests;

/// <summary>Licence receipts checked with an issuer and a device key that the test makes itself.</summary>
public class ReceiptTests
{
    /// <summary>
    /// Both keys are shared by every test in the class: Issuer signs receipts and Device decrypts
    /// the wrapped key.
    /// </summary>
    private static readonly RSA Issuer = RSA.Create(2048), Device = RSA.Create(2048);
    private static readonly string LicenseId = new('c', 48);
    /// <summary>
    /// The key id is "vmg-v2-" followed by the first 16 lower-case hex characters of the SHA-256 of
    /// the issuer's SubjectPublicKeyInfo.
    /// </summary>
    private static string KeyId(RSA issuer) => "vmg-v2-" + Convert.ToHexString(SHA256.HashData(issuer.ExportSubjectPublicKeyInfo())).ToLowerInvariant()[..16];
    private static string Sign(string text) => Convert.ToBase64String(Issuer.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    /// <summary>
    /// Only the length of the wrapped key matters to these tests: 32 bytes unwraps, and 16 is
    /// refused.
    /// </summary>
    private static string Wrap(int length) => Convert.ToBase64String(Device.Encrypt(new byte[length], RSAEncryptionPadding.OaepSHA256));

    private static SignedPermit Permit(string expires = "2999-01-01T00:00:00", int keyLength = 32)
    {
        var permit = new SignedPermit { KeyId = KeyId(Issuer), ReceiptVersion = 2, ProductId = "vm_loading", LicenseId = LicenseId, ExpiresAt = expires, WrappedKey = Wrap(keyLength) };
        // The signature is computed last because Canonical is built from the other fields, so
        // changing any field afterwards, as the tests do, invalidates it.
        permit.Signature = Sign(permit.Canonical);
        return permit;
    }

    [Fact]
    public void SignedPermitUnwrapsOnlyAValidReceipt()
    {
        // A valid permit returns the 32-byte unwrapped key.
        Assert.Equal(32, Permit().Validate("vm_loading", Issuer, Device, DateTime.UtcNow).Length);
        // A product mismatch or an expiry in the past raises InvalidDataException, while a short
        // key, an altered field, a foreign issuer or receipt version 1 raise
        // CryptographicException.
        Assert.Throws<InvalidDataException>(() => Permit().Validate("vm_collision", Issuer, Device, DateTime.UtcNow));
        Assert.Throws<InvalidDataException>(() => Permit("2000-01-01T00:00:00").Validate("vm_loading", Issuer, Device, DateTime.UtcNow));
        Assert.Throws<CryptographicException>(() => Permit(keyLength: 16).Validate("vm_loading", Issuer, Device, DateTime.UtcNow));
        var altered = Permit();
        altered.LicenseId = new string('d', 48);
        Assert.Throws<CryptographicException>(() => altered.Validate("vm_loading", Issuer, Device, DateTime.UtcNow));
        using var other = RSA.Create(2048);
        Assert.Throws<CryptographicException>(() => Permit().Validate("vm_loading", other, Device, DateTime.UtcNow));
        var legacy = Permit();
        legacy.ReceiptVersion = 1;
        Assert.Throws<CryptographicException>(() => legacy.Validate("vm_loading", Issuer, Device, DateTime.UtcNow));
        // The native receipt form begins with a VMG1 line followed by the product id, separated by
        // newlines.
        Assert.StartsWith("VMG1\nvm_loading\n", Encoding.UTF8.GetString(Permit().ToNativeReceipt()));
    }

    [Fact]
    public void LoadingReceiptIsBoundToItsRelease()
    {
        // Version 3 receipts sign product, release, licence, expiry and wrapped key joined by
        // newlines, and KeyId and Nonce are left out of the signed text.
        VmLoadingReceipt Receipt(string release = "r1")
        {
            var r = new VmLoadingReceipt { ReceiptVersion = 3, KeyId = KeyId(Issuer), ProductId = "vm_loading", ReleaseId = release, LicenseId = LicenseId, ExpiresAt = "2999-01-01T00:00:00", WrappedKey = Wrap(32), Nonce = "n" };
            r.Signature = Sign(string.Join("\n", r.ProductId, r.ReleaseId, r.LicenseId, r.ExpiresAt, r.WrappedKey));
            return r;
        }
        Assert.Equal(32, Receipt().ValidateAndUnwrap("vm_loading", "r1", Issuer, Device, DateTime.UtcNow).Length);
        // A receipt issued for r2 and checked against r1 fails as a cryptographic error, not as
        // plain bad data.
        Assert.Throws<CryptographicException>(() => Receipt("r2").ValidateAndUnwrap("vm_loading", "r1", Issuer, Device, DateTime.UtcNow));
        var noKeyId = Receipt();
        noKeyId.KeyId = "";
        Assert.Throws<CryptographicException>(() => noKeyId.ValidateAndUnwrap("vm_loading", "r1", Issuer, Device, DateTime.UtcNow));
        var badBase64 = Receipt();
        badBase64.WrappedKey = "***";
        // Malformed base64 in the wrapped key is reported as InvalidDataException rather than as a
        // cryptographic failure.
        Assert.Throws<InvalidDataException>(() => badBase64.ValidateAndUnwrap("vm_loading", "r1", Issuer, Device, DateTime.UtcNow));
    }
}
