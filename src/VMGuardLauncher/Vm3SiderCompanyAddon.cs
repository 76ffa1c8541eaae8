/*
 * Keeps a company add-on file with an exact size and SHA-256 in the same directory as an owned
 * vm_sider ETS2 package's install target. Verified checks that the file exists, is not a reparse
 * point, and matches one of two expected size and hash pairs chosen by IsFr. Install rejects a
 * running game and redirected directories or targets, and returns early when the file already
 * verifies. Otherwise it writes a uniquely named .part file from the embedded resource or, for the
 * FR artifact, a caller-supplied file. It re-hashes the .part file, backs up any existing file,
 * swaps the new file in and verifies again.
 */
namespace VMGuardLauncher;

using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Installs or repairs the exact verified company add-on file next to the owned
/// Sider package. No base SCS is copied, stripped, modified or removed by this class.
/// </summary>
internal static class Vm3SiderCompanyAddon
{
    private const string Filename = "CompanySider.scs";
    private const string Resource = "VM.Update.Sider.Company";
    internal const string Sha256 = "1DFAEB6789C3F5F02C76B251EEFFAA059F571679BF71524426BAF82D07EAD8BB";
    internal const long Bytes = 2771309;
    internal const string FrSha = "E0A0A7119A49FD395476D6D09CAAA9CA38946C6F9D13333E6B3A2262FD0A8499";
    internal const long FrBytes = 4696578;

    /// <summary>
    /// True only for this one exact artifact id, compared ordinally, when the package also passes
    /// Required.
    /// </summary>
    internal static bool IsFr(Vm3OwnedPackage p) =>
        p.ArtifactId == "vm_sider_ets2_fr_111_20261127" && Required(p);

    private static string ExpectedHash(Vm3OwnedPackage p) => IsFr(p) ? FrSha : Sha256;
    private static long ExpectedBytes(Vm3OwnedPackage p) => IsFr(p) ? FrBytes : Bytes;

    /// <summary>
    /// A null package gives false, because the null-conditional yields null, which is not equal to
    /// "vm_sider".
    /// </summary>
    internal static bool Required(Vm3OwnedPackage p) =>
        p?.ProductId == "vm_sider" && p.Game == "ETS2";

    private static string Hash(string path)
    {
        using var fs = File.OpenRead(path);
        // ToHexString yields uppercase hex, and the comparisons against the expected constants
        // ignore case.
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    /// <summary>
    /// Throws for packages that do not require the add-on, so the path is only built for owned
    /// Sider packages.
    /// </summary>
    private static string Destination(Vm3OwnedPackage p, string? modDir)
    {
        if (!Required(p)) throw new UnauthorizedAccessException("VMG_SIDER_COMPANY_NOT_OWNED");
        var target = VmPermanentScsInstall.Target(p, modDir);
        return Path.Combine(Path.GetDirectoryName(target)!, Filename);
    }

    internal static bool Verified(Vm3OwnedPackage p, string? modDir = null)
    {
        // Packages that do not need the add-on count as verified, so callers can check every
        // package the same way.
        if (!Required(p)) return true;
        // I/O, access, argument and not-supported errors read as unverified instead of
        // propagating.
        try
        {
            var destination = Destination(p, modDir);
            return File.Exists(destination) &&
                (File.GetAttributes(destination) & FileAttributes.ReparsePoint) == 0 &&
                new FileInfo(destination).Length == ExpectedBytes(p) &&
                Hash(destination).Equals(ExpectedHash(p), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { return false; }
    }

    internal static void Install(Vm3OwnedPackage p, string? modDir = null, string? frenchSource = null)
    {
        // A package that does not require the add-on is rejected here with the same exception as a
        // running game.
        if (!Required(p) || BriteRen.VmGameRouting.IsGameRunning(p.Game))
            throw new InvalidOperationException("VMG_SIDER_COMPANY_GAME_ACTIVE");
        var destination = Destination(p, modDir);
        var directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);
        // Checked after CreateDirectory, so an existing directory that is a reparse point is
        // refused before anything is written.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("VMG_SIDER_COMPANY_REDIRECTED_DIR");
        // && binds tighter than ||, so a directory at the destination is always refused. An
        // existing file is refused only when it is a reparse point or has a link target.
        if (Directory.Exists(destination) || File.Exists(destination) &&
            ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0 ||
             new FileInfo(destination).LinkTarget is not null))
            throw new UnauthorizedAccessException("VMG_SIDER_COMPANY_UNTRUSTED_TARGET");
        // A file that already matches is left alone: nothing is written and no backup is made.
        if (Verified(p, modDir)) return;

        // The GUID makes the name unique, and CreateNew below fails instead of overwriting an
        // existing file.
        var pending = destination + ".vmguard-" + Guid.NewGuid().ToString("N") + ".part";
        // The finally removes the .part file after any failure; after a successful move or replace
        // it no longer exists.
        try
        {
            using (Stream emb = IsFr(p)
                ? (!string.IsNullOrWhiteSpace(frenchSource)
                    ? File.OpenRead(frenchSource!)
                    : throw new IOException("VMG_FR_COMPANY_SOURCE_MISSING"))
                : System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)!)
            {
                // The source length is checked before copying, and a null resource stream is
                // caught here too.
                if (emb is null || emb.Length != ExpectedBytes(p))
                    throw new CryptographicException("VMG_SIDER_COMPANY_RESOURCE_INVALID");
                using var output = new FileStream(pending, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                emb.CopyTo(output);
                // Flush(true) pushes the data to disk before the file is hashed.
                output.Flush(true);
            }
            if (new FileInfo(pending).Length != ExpectedBytes(p) ||
                !Hash(pending).Equals(ExpectedHash(p), StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("VMG_SIDER_COMPANY_RESOURCE_SHA_INVALID");

            // An existing file is copied to a GUID-named backup under local application data. The
            // copy's hash must match the original before replacement goes ahead, and the backup is
            // kept.
            var hadOriginal = File.Exists(destination);
            if (hadOriginal)
            {
                var backups = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "ZenmeRex", "VMGuardLauncher",
                    "company-cegonha-backups");
                Directory.CreateDirectory(backups);
                if ((File.GetAttributes(backups) & FileAttributes.ReparsePoint) != 0)
                    throw new UnauthorizedAccessException("VMG_SIDER_COMPANY_BACKUP_DIR_REDIRECTED");
                var backup = Path.Combine(backups, "CompanySider." + Guid.NewGuid().ToString("N") + ".scs.bak");
                var originalHash = Hash(destination);
                File.Copy(destination, backup);
                if (Hash(backup) != originalHash)
                    throw new IOException("VMG_SIDER_COMPANY_BACKUP_HASH_INVALID");
            }
            // The game is checked again just before the swap, since copying and hashing take time.
            if (BriteRen.VmGameRouting.IsGameRunning(p.Game))
                throw new InvalidOperationException("VMG_SIDER_COMPANY_GAME_STARTED");
            // File.Replace swaps over an existing file, and Move without overwrite places a new
            // one; both go through RetryLocked.
            if (hadOriginal)
                VmGuardNativeFileRecovery.RetryLocked(() => File.Replace(pending, destination, null, true));
            else
                VmGuardNativeFileRecovery.RetryLocked(() => File.Move(pending, destination, false));
            // The installed file itself is verified after the swap.
            if (!Verified(p, modDir))
                throw new CryptographicException("VMG_SIDER_COMPANY_INSTALLED_SHA_INVALID");
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }
}
