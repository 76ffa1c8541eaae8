using System.IO;
using System.Text.RegularExpressions;

namespace BriteRen;

/// <summary>
/// Identity validation shared by catalog clicks and the library download.
/// It contains no UI or process state.
/// </summary>
internal static class Vmod3CatalogDelivery
{
    /// <summary>
    /// Identities are 3 to 120 characters from a restricted set; Validate also bars ".." and a
    /// leading dot because the set allows dots.
    /// </summary>
    private static readonly Regex SafeIdentity = new("\\A[a-zA-Z0-9_.-]{3,120}\\z", RegexOptions.CultureInvariant);
    // Package file names: alphanumeric start, bounded length, .vmod3 extension.
    private static readonly Regex SafePackageName = new("\\A[A-Za-z0-9][A-Za-z0-9_.-]{1,196}\\.vmod3\\z", RegexOptions.CultureInvariant);
    // Windows reserves these names regardless of case or extension, so reject them.
    private static readonly Regex WindowsDeviceName = new("\\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Exactly 64 hex characters, the length of a SHA-256 digest written as text; either case is
    /// allowed.
    /// </summary>
    private static readonly Regex HexSha = new("\\A[0-9A-Fa-f]{64}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// All checks must pass; any null, malformed or mismatched field gives false without saying
    /// which one failed.
    /// </summary>
    internal static bool Validate(string? product, string? artifact, string? fileName, string? releaseId,
        string? downloadUrl, string? sha256, long packageSize)
    {
        if (!SafeIdentity.IsMatch(product ?? "") || !SafeIdentity.IsMatch(artifact ?? "")
            || !SafeIdentity.IsMatch(releaseId ?? "") || product!.Contains("..") || artifact!.Contains("..")
            || releaseId!.Contains("..") || product.StartsWith(".") || artifact.StartsWith(".")
            || releaseId.StartsWith(".") || WindowsDeviceName.IsMatch(artifact)) return false;
        // Require the exact server filename; never reduce it to its basename,
        // which would accept "../Artifact.vmod3".
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains('/') || fileName.Contains('\\')
            || Path.GetFileName(fileName) != fileName || !SafePackageName.IsMatch(fileName) || fileName.Contains("..")
            || WindowsDeviceName.IsMatch(fileName)) return false;
        // The URL must be exactly this relative path for the same artifact, compared ordinally, so
        // catalog entries cannot point elsewhere.
        if (!string.Equals(downloadUrl, "/api/vmod3/download/" + artifact, StringComparison.Ordinal)) return false;
        if (!HexSha.IsMatch(sha256 ?? "")) return false;
        // The size must be positive and at most 17179869184 bytes (16 GiB); zero or negative sizes
        // are rejected.
        return packageSize > 0 && packageSize <= 17179869184L;
    }

    internal static bool ValidSourceHash(string? sha256, long size)
        => size > 0 && size <= 17179869184L && HexSha.IsMatch(sha256 ?? "");
}
