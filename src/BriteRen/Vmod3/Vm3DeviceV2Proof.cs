using System.Security.Cryptography;
using System.Text;

namespace BriteRen.Vmod3
{
    /// <summary>
    /// This PC's V2 device key: a persisted per-user ECDSA P-256 key in the Windows software key
    /// storage provider that cannot be exported. The device id is the SHA-256 of its public key.
    /// </summary>
    internal sealed class Vm3DeviceV2Proof : IDisposable
    {
        private const string DefaultKeyName = "ZenmeRex_VMOD3_DeviceV2_ECDSA_P256";
        private readonly ECDsaCng _key;

        /// <summary>
        /// Opens the named key (the default when name is null). Without create, a missing key
        /// throws VMOD3_V2_DEVICE_NOT_ENROLLED instead of making one.
        /// </summary>
        internal Vm3DeviceV2Proof(string? name, bool create)
        {
            var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
            string keyName = string.IsNullOrWhiteSpace(name) ? DefaultKeyName : name;
            if (CngKey.Exists(keyName, provider))
                _key = new ECDsaCng(CngKey.Open(keyName, provider));
            else if (!create)
                throw new InvalidOperationException("VMOD3_V2_DEVICE_NOT_ENROLLED");
            else
                _key = new ECDsaCng(CngKey.Create(CngAlgorithm.ECDsaP256, keyName, new CngKeyCreationParameters
                {
                    Provider = provider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing,
                    KeyCreationOptions = CngKeyCreationOptions.None
                }));
            byte[] spki = _key.ExportSubjectPublicKeyInfo();
            PublicKeySpkiBase64 = Convert.ToBase64String(spki);
            DeviceId = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
        }

        internal string DeviceId { get; }
        internal string PublicKeySpkiBase64 { get; }

        /// <summary>
        /// Signs the server's canonical challenge text unchanged (ECDSA P-256, SHA-256, DER). The
        /// account and licence are bound by that text, which names them.
        /// </summary>
        internal string SignIssuedChallenge(string canonicalJson, string challengeId,
            string customerId, string licenseId, DateTimeOffset now)
        {
            if (string.IsNullOrWhiteSpace(canonicalJson) || string.IsNullOrWhiteSpace(challengeId))
                throw new InvalidDataException("VMOD3_V2_CHALLENGE_INVALID");
            return Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(canonicalJson),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        }

        public void Dispose() => _key.Dispose();
    }
}
