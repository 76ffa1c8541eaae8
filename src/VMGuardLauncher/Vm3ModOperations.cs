/*
 * Vm3OwnedPackage carries the metadata of one owned protected package and turns it into a
 * BriteRen.ModFile flagged as protected, owned and with an active release.
 * Vm3PaidReleaseCompatibilityGate checks a package before use. RequireCompatiblePaidRelease first
 * refuses the listed QA package, then refuses one exact stale release when the game executable
 * reports file version 1.62 or later. Each refusal is an InvalidDataException whose message is a
 * fixed code. Nothing here changes any file.
 */
using System;
using System.IO;

namespace VMGuardLauncher;

internal sealed class Vm3OwnedPackage
{
    internal string ProductId { get; init; } = "";
    internal string ArtifactId { get; init; } = "";
    internal string ReleaseId { get; init; } = "";
    internal string Game { get; init; } = "";
    internal string Name { get; init; } = "";
    internal string Version { get; init; } = "";
    internal string FileName { get; init; } = "";
    internal string DownloadUrl { get; init; } = "";
    internal string PackageHash { get; init; } = "";
    internal string SourceHash { get; init; } = "";
    internal long PackageSize { get; init; }
    internal long SourceSize { get; init; }

    /// <summary>
    /// Joins Name and Game with a spaced bar, so a package named "A" for "ETS2" shows as "A  |
    /// ETS2".
    /// </summary>
    public override string ToString() => Name + "  |  " + Game;

    /// <summary>
    /// PackageHash and PackageSize map to the package fields, while SourceHash and SourceSize map
    /// to Sha256 and Size. Name becomes GroupName and Game becomes GameVariant. Each call builds a
    /// new ModFile.
    /// </summary>
    internal BriteRen.ModFile ToModFile() => new()
    {
        ProductId = ProductId,
        ArtifactId = ArtifactId,
        ReleaseId = ReleaseId,
        Version = Version,
        GroupName = Name,
        FileName = FileName,
        GameVariant = Game,
        Protected = true,
        Owned = true,
        HasActiveRelease = true,
        PackageSha256 = PackageHash,
        PackageSize = PackageSize,
        Sha256 = SourceHash,
        Size = SourceSize,
        Url = DownloadUrl,
        DeliveryType = "vmod3-protected"
    };
}

// The stale Bau-v3 (ETS2) release is refused on ETS2 1.62 and later.
// This is an explicit commercial update gate, not automatic repair or
// deletion of any game/mod file.
internal static class Vm3PaidReleaseCompatibilityGate
{
    internal const string UpdateRequiredCode = "VMOD3_BAU_ETS2_162_RELEASE_UPDATE_REQUIRED";
    private const string OldArtifact = "vm_loading_ets2_20261104";
    private const string OldRelease = "vm_loading_ets2_20261104_qa_disabled";
    private const string OldCipherSha256 = "81817F548C2F8B47AC3AC87D8687B58EAB45948349058C1A8CBE06F2C0C8B542";

    // Private QA test release; it is not a commercial offer and is always refused.
    internal const string PrivateQaDeniedCode = "VMOD3_PRIVATE_QA_PACKAGE_NOT_COMMERCIAL";
    /// <summary>
    /// A match on any one of the three values is enough, with case ignored. A package carrying the
    /// listed hash is therefore refused even if its artifact and release names differ.
    /// </summary>
    internal static bool IsNonCommercialQaArtifact(string artifact, string release, string ciphertextSha256) =>
        string.Equals(artifact, "vm_loading_ets2_v127_qatest", StringComparison.OrdinalIgnoreCase)
        || string.Equals(release, "qa_v127_bau_ets2_162_manifestfix", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ciphertextSha256, "47B02D0E44AB3DF2DDCD444C1EF6368565658E913B2B83D64B5BE62F28E76F83", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All five fields must match before the release counts as stale. Game, ProductId, ArtifactId
    /// and ReleaseId compare case-sensitively. The hash ignores case, so upper- or lower-case hex
    /// both match. A null package returns false.
    /// </summary>
    internal static bool IsExactStaleBaURelease(Vm3OwnedPackage? package) =>
        package is not null
        && string.Equals(package.Game, "ETS2", StringComparison.Ordinal)
        && string.Equals(package.ProductId, "vm_loading", StringComparison.Ordinal)
        && string.Equals(package.ArtifactId, OldArtifact, StringComparison.Ordinal)
        && string.Equals(package.ReleaseId, OldRelease, StringComparison.Ordinal)
        && string.Equals(package.PackageHash, OldCipherSha256, StringComparison.OrdinalIgnoreCase);

    internal static bool IsEts2VersionAtLeast162(string gameExecutable)
    {
        // An empty path, a missing file, or any file name other than eurotrucks2.exe returns
        // false. An unrecognised executable therefore never triggers the update refusal.
        if (string.IsNullOrWhiteSpace(gameExecutable) || !File.Exists(gameExecutable) ||
            !string.Equals(Path.GetFileName(gameExecutable), "eurotrucks2.exe", StringComparison.OrdinalIgnoreCase)) return false;
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(gameExecutable);
        // Only the major and minor file version parts count. For example, 1.61 gives false, 1.62
        // and 1.70 give true, and 2.0 gives true through the major-part test.
        return version.FileMajorPart > 1 || (version.FileMajorPart == 1 && version.FileMinorPart >= 62);
    }

    internal static bool Requires162Replacement(Vm3OwnedPackage? package, string gameExecutable) =>
        IsExactStaleBaURelease(package) && IsEts2VersionAtLeast162(gameExecutable);

    internal static void RequireCompatiblePaidRelease(Vm3OwnedPackage? package, string gameExecutable)
    {
        // The QA check runs first and does not depend on the game version. A null package passes
        // both checks without an exception.
        if (package is not null && IsNonCommercialQaArtifact(package.ArtifactId, package.ReleaseId, package.PackageHash))
            throw new InvalidDataException(PrivateQaDeniedCode);
        if (Requires162Replacement(package, gameExecutable))
            throw new InvalidDataException(UpdateRequiredCode);
    }
}
