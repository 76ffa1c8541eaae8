/*
 * Decides whether the commercial V2 worker executable may be used, and returns it locked.
 * OpenAndVerifyWorker requires configured pins, an existing directory with no reparse ancestry,
 * and no QA worker beside the executable. OpenPinnedReadLock then hashes the executable against
 * the pinned digest and keeps a share-read handle open. Owner attestation and the optional
 * publisher-signature check run while that handle is still held. IsValidSha256 rejects the
 * all-zero digest and the blocked digests, so none of them can act as a pin.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace BriteRen.Vmod3
{
    // Only the signed V2 worker may ship.  Known non-commercial hashes are
    // rejected even if one is mistakenly pinned.
    internal static class Vm3CommercialV2WorkerGate
    {
        internal const string ProductionExecutableName = "VMOD3.WorkerV2.exe";

        // Empty here is fail-closed.
        private const string FinalSignedV2WorkerSha256 = "";
        private const string FinalPublisherCertificateSha256 = "";
        /// <summary>
        /// Every candidate pin is compared against these digests without regard to case in
        /// IsValidSha256.
        /// </summary>
        private static readonly string[] ForbiddenNoncommercialHashes =
        [
            "3DB1778E94A98C789BD53F004BC47E265D688F40F61680DABC17701771932234",
            "8E744FB6AE1E8D003F8AD64CA882E09851B7A5298C41A59FD72584B0C0F8DCFF",
            "D8CFDFACBF65F45ECB9D19D8FD62B6B55E4F54445FB879621A2B5762D5D4393F"
        ];

        /// <summary>
        /// True only when the worker pin passes IsValidSha256, the owner anchor is configured, and
        /// the publisher pin is either unset or recognised as a commercial publisher pin.
        /// OpenAndVerifyWorker refuses to proceed otherwise.
        /// </summary>
        internal static bool CommercialWorkerConfigured =>
            IsValidSha256(FinalSignedV2WorkerSha256) &&
            Vm3OwnerWorkerAttestation.OwnerAnchorConfigured &&
            (string.IsNullOrEmpty(FinalPublisherCertificateSha256) ||
                Vm3SignedPublisherTrust.IsCommercialPublisherPin(FinalPublisherCertificateSha256));

        internal static bool IsValidSha256(string? value)
        {
            // The anchored pattern demands exactly 64 hex digits. The all-zero string matches the
            // pattern, so it is rejected separately.
            if (string.IsNullOrEmpty(value) ||
                !Regex.IsMatch(value, "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant) ||
                string.Equals(value, new string('0', 64), StringComparison.Ordinal)) return false;
            foreach (string blocked in ForbiddenNoncommercialHashes)
                if (string.Equals(value, blocked, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        // Never follow a file or directory symlink/reparse point anywhere in the path.
        internal static bool HasRedirectedAncestor(string? path)
        {
            // A blank path counts as redirected, so every caller treats it as untrusted.
            if (string.IsNullOrWhiteSpace(path)) return true;
            // Any IO, access, argument or unsupported-path error also returns true, so failures
            // are reported as redirected rather than as clear.
            try
            {
                string full = Path.GetFullPath(path);
                // Starts at the file itself when it exists, otherwise at the path as a directory,
                // then climbs through Parent or Directory until the root's parent is null.
                FileSystemInfo? node = File.Exists(full) ?
                    new FileInfo(full) : new DirectoryInfo(full);
                while (node != null)
                {
                    if ((node.Attributes & FileAttributes.ReparsePoint) != 0) return true;
                    node = node is DirectoryInfo d ? d.Parent : ((FileInfo)node).Directory;
                }
                return false;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is NotSupportedException) { return true; }
        }

        internal static bool HashMatches(string filePath, string? expectedSha)
        {
            // The pin and the path's ancestry are checked before the file is opened for hashing.
            if (!IsValidSha256(expectedSha) || !File.Exists(filePath)) return false;
            if (HasRedirectedAncestor(filePath)) return false;
            using var stream = new FileStream(filePath,
                FileMode.Open, FileAccess.Read, FileShare.Read);
            return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedSha,
                StringComparison.OrdinalIgnoreCase);
        }

        // While the caller holds the returned read handle, the verified bytes
        // cannot be replaced.
        internal static FileStream OpenAndVerifyWorker(string? directory)
        {
            if (!CommercialWorkerConfigured)
                throw new UnauthorizedAccessException("VMOD3_COMMERCIAL_V2_WORKER_NOT_HOMOLOGATED");
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                throw new DirectoryNotFoundException("VMOD3_COMMERCIAL_V2_DIRECTORY_MISSING");
            if (HasRedirectedAncestor(directory))
                throw new UnauthorizedAccessException("VMOD3_COMMERCIAL_V2_DIRECTORY_REDIRECTED");
            string path = Path.Combine(directory, ProductionExecutableName);
            // A QA proof executable sitting in the same directory blocks shipping, even though
            // that file is never opened.
            if (File.Exists(Path.Combine(directory, "VMOD3.WorkerV2Proof.QA.exe")))
                throw new UnauthorizedAccessException("VMOD3_COMMERCIAL_V2_QA_WORKER_CANNOT_SHIP");
            // FileShare.Read lets others read but not write, so the bytes hashed here stay fixed
            // while the attestation and signature checks inspect them. lockHandle.Name supplies
            // the executable's full path for those checks.
            var lockHandle = OpenPinnedReadLock(path, FinalSignedV2WorkerSha256);
            try
            {
                // Owner attestation plus, when pinned, the publisher signature check,
                // both under the share-read lock.
                Vm3OwnerWorkerAttestation.RequireOwnerSignedWorker(directory, FinalSignedV2WorkerSha256);
                if (!string.IsNullOrEmpty(FinalPublisherCertificateSha256))
                    Vm3SignedPublisherTrust.RequireTrustedCodeSigningImage(lockHandle.Name,
                        FinalPublisherCertificateSha256);
                return lockHandle;
            }
            catch { lockHandle.Dispose(); throw; }
        }

        internal static FileStream OpenPinnedReadLock(string path, string? expectedSha)
        {
            // OpenAndVerifyWorker has already checked the directory's ancestry before calling
            // this. Here only the executable's own attributes are tested.
            if (!IsValidSha256(expectedSha) || !File.Exists(path) ||
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("VMOD3_COMMERCIAL_V2_WORKER_MISSING_OR_REDIRECTED");
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedSha,
                        StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("VMOD3_COMMERCIAL_V2_SIGNED_HASH_MISMATCH");
                // Rewound after hashing so a reader of the returned handle starts at byte zero.
                stream.Position = 0;
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }

        internal static string RequireCommercialWorker(string? directory)
        {
            // The handle is disposed on return, so only the full path of the verified executable
            // leaves this method.
            using var verified = OpenAndVerifyWorker(directory);
            return verified.Name;
        }
    }
}
