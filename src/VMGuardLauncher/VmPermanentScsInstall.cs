/*
 * Copies a package archive into a game's mod folder, but only after checking that the release is
 * authorized, the product and game are on fixed lists, and the source matches the package's
 * recorded size and SHA-256. Target resolves and checks the destination path, and VerifySource
 * checks the source contents and its header. Install drives the flow: it copies the source to a
 * uniquely named temp file in the mod folder, re-hashes the copy, and backs up any existing file
 * that differs. It then swaps the temp into place and hashes the result again. Any file or folder
 * found to be a reparse point aborts the install.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BriteRen;

namespace VMGuardLauncher;
internal static class VmPermanentScsInstall
{
    /// <summary>
    /// Artifact ids must be 6 to 100 ASCII letters, digits, underscores or hyphens. The \A and \z
    /// anchors cover the whole string, so a trailing newline or a path separator can never reach
    /// the file name.
    /// </summary>
    static readonly Regex ArtifactIdPattern = new("\\A[a-zA-Z0-9_-]{6,100}\\z", RegexOptions.CultureInvariant);
    static readonly string[] AllowedProducts = { "vm_sider", "vm_cacamba", "vm_loading", "vm_loading_cegonha", "vm_collision", "vm_constellation_dinamico" };
    /// <summary>
    /// Streams the file so large archives are hashed without being loaded whole; the hex is
    /// uppercase, so every caller compares case-insensitively.
    /// </summary>
    static string Sha(string path) { using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); return Convert.ToHexString(SHA256.HashData(file)); }
    /// <summary>
    /// A missing path returns false, but a link or reparse point throws, so callers abort instead
    /// of treating a redirected file as absent.
    /// </summary>
    static bool Regular(string path) { if (!File.Exists(path)) return false; var info = new FileInfo(path); if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget != null) throw new IOException("VMG_PERMANENT_MOD_REDIRECTED_FILE"); return true; }
    /// <summary>
    /// The id is lowercased, so ids differing only in case share one file name, e.g. "AbC123" gives
    /// VMGuard_abc123.scs.
    /// </summary>
    static string Name(Vm3OwnedPackage item) { if (!ArtifactIdPattern.IsMatch(item.ArtifactId ?? "")) throw new InvalidDataException("VMG_PERMANENT_ARTIFACT_INVALID"); return "VMGuard_" + item.ArtifactId.ToLowerInvariant() + ".scs"; }
    /// <summary>
    /// modDirOverride replaces the detected folder. A mod folder that does not exist yet passes
    /// these checks; Install creates it later.
    /// </summary>
    internal static string Target(Vm3OwnedPackage item, string? modDirOverride = null)
    {
        if (!Vm3ProtectionReview.ValidRelease(item) || !AllowedProducts.Contains(item.ProductId, StringComparer.Ordinal) || (item.Game != "ETS2" && item.Game != "ATS")) throw new UnauthorizedAccessException("VMG_PERMANENT_RELEASE_NOT_AUTHORIZED");
        string dir = Path.GetFullPath(modDirOverride ?? VmSteamNativeHeadless.ExactModDir(item.Game));
        if (!Path.GetFileName(dir).Equals("mod", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("VMG_PERMANENT_MOD_PATH_INVALID");
        string gameHome = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("VMG_PERMANENT_GAME_HOME_MISSING");
        if (!Directory.Exists(gameHome) || (File.GetAttributes(gameHome) & FileAttributes.ReparsePoint) != 0 || !VmInstallPathPreferences.IsValidModFolder(item.Game, dir)) throw new DirectoryNotFoundException("VMG_PERMANENT_ORIGINAL_GAME_HOME_NOT_FOUND");
        if (Directory.Exists(dir)) { if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new IOException("VMG_PERMANENT_MOD_FOLDER_REDIRECTED"); }
        else if (File.Exists(dir)) throw new IOException("VMG_PERMANENT_MOD_FOLDER_OCCUPIED");
        return Path.Combine(dir, Name(item));
    }
    /// <summary>
    /// Any of the listed exception kinds means not verified rather than an error. Size is compared
    /// before hashing, so a wrong-sized file skips the full hash.
    /// </summary>
    internal static bool Verified(Vm3OwnedPackage item, string? modDirOverride = null) { try { string path = Target(item, modDirOverride); return Regular(path) && new FileInfo(path).Length == item.SourceSize && Sha(path).Equals(item.SourceHash, StringComparison.OrdinalIgnoreCase); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or NotSupportedException or CryptographicException) { return false; } }
    static void VerifySource(Vm3OwnedPackage item, string source)
    {
        // The cheap checks run before the hash: a regular file, the recorded size, and a size
        // between 8 bytes and 8 GiB.
        if (!Regular(source) || new FileInfo(source).Length != item.SourceSize || item.SourceSize < 8L || item.SourceSize > 8L * 1024 * 1024 * 1024 || !Sha(source).Equals(item.SourceHash, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("VMG_PERMANENT_ORIGINAL_SHA_INVALID");
        // Read may return fewer than 8 bytes, so both signature tests below require read == 8.
        using var file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read); Span<byte> head = stackalloc byte[8]; int read = file.Read(head);
        // Accepts the fixed four-byte signature followed by a version byte of 1 or 2; the zip test
        // matches the ZIP local file header signature.
        bool scs = read == 8 && head[0] == 0x53 && head[1] == 0x43 && head[2] == 0x53 && head[3] == 0x23 && (head[4] == 1 || head[4] == 2);
        bool zip = read == 8 && head[0] == 0x50 && head[1] == 0x4B && head[2] == 3 && head[3] == 4;
        if (!scs && !zip) throw new InvalidDataException("VMG_PERMANENT_NOT_SCS_ARCHIVE");
    }
    static void BackupUnmodified(string old, string itemGame, string artifact)
    {
        // Backups go under the user's local application data, one folder per game, and nothing
        // here prunes them.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenmeRex", "VMGuardLauncher", "permanent-scs-backups", itemGame);
        Directory.CreateDirectory(root); if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("VMG_PERMANENT_BACKUP_ROOT_REDIRECTED");
        // The random suffix keeps earlier backups. Because overwrite is false, a name collision
        // throws instead of replacing a backup.
        string backup = Path.Combine(root, artifact + "_" + Guid.NewGuid().ToString("N") + ".scs.bak"); File.Copy(old, backup, false);
        // A backup whose length or hash differs from the original is deleted, and the install
        // aborts before the target is touched.
        if (new FileInfo(backup).Length != new FileInfo(old).Length || !Sha(backup).Equals(Sha(old), StringComparison.OrdinalIgnoreCase)) { File.Delete(backup); throw new IOException("VMG_PERMANENT_BACKUP_VERIFICATION_FAILED"); }
    }
    /// <summary>
    /// With no existing file, Move with overwrite false fails if a target appears meanwhile.
    /// Otherwise File.Replace swaps the temp in without keeping a backup file. If Replace reports a
    /// missing file while the temp still exists and the target is gone, it falls back to a plain
    /// move.
    /// </summary>
    internal static void PromoteVerifiedTemp(string temporary, string target, bool hadOriginal)
    {
        if (!hadOriginal) { VmGuardNativeFileRecovery.RetryLocked(() => File.Move(temporary, target, false)); return; }
        try { VmGuardNativeFileRecovery.RetryLocked(() => File.Replace(temporary, target, null, true)); }
        catch (FileNotFoundException) when (File.Exists(temporary) && !File.Exists(target)) { VmGuardNativeFileRecovery.RetryLocked(() => File.Move(temporary, target, false)); }
    }
    internal static string Install(Vm3OwnedPackage item, string source, string? modDirOverride = null)
    {
        if (BriteRen.VmGameRouting.IsGameRunning(item.Game)) throw new InvalidOperationException("VMG_PERMANENT_CLOSE_GAME_BEFORE_INSTALL");
        string target = Target(item, modDirOverride), dir = Path.GetDirectoryName(target)!, currentSource = Path.GetFullPath(source);
        // The trailing separator stops a sibling folder such as "mod2" from matching the prefix of
        // "mod".
        if (currentSource.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("VMG_PERMANENT_SOURCE_IN_MOD_FOLDER");
        VerifySource(item, currentSource); Directory.CreateDirectory(dir);
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new IOException("VMG_PERMANENT_MOD_FOLDER_REDIRECTED");
        // A target that already matches the size and hash is returned as is, with no backup or
        // copy. Passing dir as the override re-runs the Target checks.
        if (Regular(target) && Verified(item, dir)) return target;
        if (Directory.Exists(target)) throw new IOException("VMG_PERMANENT_TARGET_IS_DIRECTORY");
        // The temp sits in the target's own folder, so the final move or replace stays within one
        // directory. The GUID keeps concurrent installs apart.
        string pending = target + ".vmguard-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Flush(true) pushes the data to disk before the copy is hashed and promoted.
            using (var input = new FileStream(currentSource, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024)) { input.CopyTo(output, 1024 * 1024); output.Flush(true); }
            // The copy is hashed again rather than relying on the earlier source check, because
            // the source is read twice.
            if (new FileInfo(pending).Length != item.SourceSize || !Sha(pending).Equals(item.SourceHash, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("VMG_PERMANENT_COPY_SHA_INVALID");
            bool hadOriginal = Regular(target);
            if (hadOriginal) BackupUnmodified(target, item.Game, item.ArtifactId);
            PromoteVerifiedTemp(pending, target, hadOriginal);
            // If this check fails, Install throws even though the target has already been
            // replaced.
            if (!Verified(item, dir)) throw new CryptographicException("VMG_PERMANENT_INSTALL_SHA_INVALID");
            return target;
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }
}
