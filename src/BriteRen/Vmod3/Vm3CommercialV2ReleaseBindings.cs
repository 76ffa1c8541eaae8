/*
 * Checks commercial mod package records and the encrypted package files on disk. ValidForGame
 * screens a ModFile's metadata against the chosen game, the accepted products, the QA exclusion
 * and the field formats. ValidLocalCiphertext and OpenVerifiedCiphertext both refuse paths that
 * pass through reparse points, then compare the file's length and SHA-256 with the record. The
 * first only answers yes or no, while the second returns the hashed stream still open for reading.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Interop;
using VMGuardLauncher;

namespace BriteRen.Vmod3
{
    internal static class Vm3CommercialV2ReleaseBindings
    {
        /// <summary>
        /// Accepts 1 to 160 characters, each a visible ASCII character from '!' to '~' other than
        /// angle brackets and backslash, so spaces, control characters and non-ASCII text all fail.
        /// </summary>
        private static bool Printable(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 160) return false;
            foreach (char ch in value)
                if (ch is < '!' or > '~' or '<' or '>' or '\\') return false;
            return true;
        }

        /// <summary>
        /// True only for exactly 64 ASCII hex digits in either case, which is the text form of a
        /// SHA-256 digest as compared below.
        /// </summary>
        private static bool Sha(string? hash)
        {
            if (string.IsNullOrWhiteSpace(hash) || hash.Length != 64) return false;
            foreach (char ch in hash)
                if (!char.IsAsciiHexDigit(ch)) return false;
            return true;
        }

        internal static bool ValidLocalCiphertext(ModFile? file, string path)
        {
            if (file == null || !Sha(file.PackageSha256) || file.PackageSize <= 0 ||
                string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            try
            {
                if (Vm3CommercialV2WorkerGate.HasRedirectedAncestor(path)) return false;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The length check is cheap and rejects a wrong-size file before its whole content
                // is hashed.
                if (stream.Length != file.PackageSize) return false;
                // ToHexString yields uppercase, so the comparison ignores case in order to also
                // match a lowercase recorded hash.
                return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), file.PackageSha256,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is CryptographicException || ex is ArgumentException) { return false; }
        }

        // Success leaves ownership of the verified handle to the caller so the
        // hashed local file cannot be swapped before it is used.  Every failure
        // disposes the handle before rethrowing.
        internal static FileStream OpenVerifiedCiphertext(ModFile? file, string path)
        {
            if (file == null || !Sha(file.PackageSha256) || file.PackageSize <= 0 ||
                string.IsNullOrWhiteSpace(path) || !File.Exists(path) ||
                Vm3CommercialV2WorkerGate.HasRedirectedAncestor(path))
                throw new UnauthorizedAccessException("VMOD3_V2_CIPHERTEXT_PATH_UNTRUSTED");
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (stream.Length != file.PackageSize ||
                    !string.Equals(Convert.ToHexString(SHA256.HashData(stream)),
                        file.PackageSha256, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("VMOD3_V2_CIPHERTEXT_BYTES_MISMATCH");
                // Hashing read the stream to its end, so it is rewound for the caller to read the
                // ciphertext from the start on this same handle.
                stream.Position = 0;
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }

        internal static bool ValidForGame(ModFile? file, string game)
        {
            // The game must be exactly "ETS2" or "ATS" and equal the record's GameVariant, and the
            // record must be protected, owned and have an active release.
            if (file == null || (game != "ETS2" && game != "ATS") ||
                file.GameVariant != game || !file.Protected || !file.Owned ||
                !file.HasActiveRelease) return false;
            // Only the compatible commercial products are accepted, and QA
            // artifacts are excluded locally.
            if (file.ProductId is not ("vm_loading" or "vm_loading_cegonha" or "vm_collision"))
                return false;
            if (Vm3PaidReleaseCompatibilityGate.IsNonCommercialQaArtifact(
                    file.ArtifactId, file.ReleaseId, file.PackageSha256))
                return false;
            if (!Printable(file.ArtifactId) || !Printable(file.ProductId) ||
                !Printable(file.Version) || !Printable(file.ReleaseId) ||
                !Sha(file.PackageSha256) || !Sha(file.Sha256) ||
                file.PackageSize <= 0 || file.Size <= 0) return false;
            // Tags are found case-insensitively. For example, "VM_Loading_ATS_v2" contains "_ats_"
            // and gets the ATS tag, so it passes for "ATS" and fails for "ETS2". An ID with
            // neither tag passes for both games, and an ID carrying both tags never passes because
            // both tags would have to equal the game.
            string normalized = file.ArtifactId.ToLowerInvariant();
            string? atsTag = normalized.Contains("_ats_", StringComparison.Ordinal)
                || normalized.EndsWith("_ats", StringComparison.Ordinal) ? "ATS" : null;
            string? ets2Tag = normalized.Contains("_ets2_", StringComparison.Ordinal)
                || normalized.EndsWith("_ets2", StringComparison.Ordinal) ? "ETS2" : null;
            return (atsTag == null && ets2Tag == null) ||
                ((atsTag == null || atsTag == game) && (ets2Tag == null || ets2Tag == game));
        }
    }
}
