/*
 * Hard-links native plugin files from the canonical game's folder tree into the alternate
 * executable's folder tree for the length of a session. Begin validates both executables and the
 * requested products, then creates each link. It records each link as an OwnedLink holding the
 * source's volume serial, file index and expected SHA-256, and checks each new link at once with
 * VerifyIntact. Callers can keep calling VerifyIntact to confirm the links still point at
 * unchanged sources. Dispose deletes only links that still carry their recorded identity, then
 * removes empty folders this instance created; Begin calls it itself on any failure.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BriteRen;

internal sealed class VmAtsGraphicsPluginRelay : IDisposable
{
    /// <summary>
    /// Holds the source identity captured before linking. A hard link shares that identity, so it
    /// is what Target must still report later.
    /// </summary>
    private sealed record OwnedLink(string Source, string Target, uint Volume, uint IndexHigh, uint IndexLow, string Sha);
    /// <summary>
    /// Stopwatch timestamp of the last full re-hash; zero means no re-hash has run yet.
    /// </summary>
    private long lastLargeHashStamp;
    private bool disposed;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string newFileName, string existingFileName, IntPtr securityAttributes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleInfo info);
    [StructLayout(LayoutKind.Sequential)]
    private struct Filetime { public uint Low, High; }
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleInfo
    {
        public uint Attributes;
        public Filetime Created, Accessed, Modified;
        /// <summary>
        /// The field order mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout. Only the volume
        /// serial and the two index halves are read here.
        /// </summary>
        public uint VolumeSerial, SizeHigh, SizeLow, LinkCount, IndexHigh, IndexLow;
    }

    /// <summary>
    /// Opens with Read, Write and Delete sharing so that a file already open elsewhere can still be
    /// identified. A failed query throws Win32Exception with the last error code.
    /// </summary>
    private static ByHandleInfo Identity(string file)
    {
        using var stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
        return GetFileInformationByHandle(stream.SafeFileHandle, out var info) ? info : throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "VMOD3_GRAPHICS_FILE_ID_UNAVAILABLE");
    }

    private static string Hash(string file)
    {
        using var stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// A volume serial plus a 64-bit file index identifies one file on a volume. Two hard-linked
    /// paths therefore compare equal, while a byte-identical copy does not.
    /// </summary>
    private static bool Same(ByHandleInfo a, ByHandleInfo b) =>
        a.VolumeSerial == b.VolumeSerial && a.IndexHigh == b.IndexHigh && a.IndexLow == b.IndexLow;

    /// <summary>
    /// True only when the target still exists and still has the identity recorded at link time; a
    /// replaced file fails even if its bytes are identical.
    /// </summary>
    private static bool Matches(OwnedLink item) =>
        System.IO.File.Exists(item.Target) &&
        Identity(item.Target) is var id &&
        id.VolumeSerial == item.Volume && id.IndexHigh == item.IndexHigh && id.IndexLow == item.IndexLow;

    internal static VmAtsGraphicsPluginRelay Begin(string canonical, string alternate, IEnumerable<string> products)
    {
        if (!VmGameRouting.IsExactGameExecutable(canonical, "ATS") ||
            !VmAtsGraphicsLaunchPolicy.IsApprovedLaunchExecutable(alternate, "ATS") ||
            string.Equals(System.IO.Path.GetFullPath(canonical), System.IO.Path.GetFullPath(alternate), StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("VMOD3_GRAPHICS_PLUGIN_UNTRUSTED_EXECUTABLE");
        }
        // Duplicates collapse case-insensitively, but the allowed-name pattern below is
        // case-sensitive. "VM_LOADING" is therefore rejected even though Contains would match it.
        var selected = new HashSet<string>(products, StringComparer.OrdinalIgnoreCase);
        if (selected.Count == 0 || selected.Any(x => x is not ("vm_loading" or "vm_loading_cegonha" or "vm_collision")))
        {
            throw new UnauthorizedAccessException("VMOD3_GRAPHICS_PLUGIN_PRODUCT_NOT_AUTHORIZED");
        }

        var sourceDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(canonical)!, "plugins");
        var targetDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(alternate)!, "plugins");
        // Both plugins folders must already exist and be real directories; Begin never creates
        // them.
        if (!System.IO.Directory.Exists(sourceDir) || !System.IO.Directory.Exists(targetDir) ||
            (System.IO.File.GetAttributes(sourceDir) & System.IO.FileAttributes.ReparsePoint) != 0 ||
            (System.IO.File.GetAttributes(targetDir) & System.IO.FileAttributes.ReparsePoint) != 0)
        {
            throw new System.IO.DirectoryNotFoundException("VMOD3_GRAPHICS_PLUGIN_DIRECTORY_INVALID");
        }

        var relay = new VmAtsGraphicsPluginRelay();
        try
        {
            // Only the two loading products map to plugin DLLs, so a request for vm_collision
            // alone leaves this list empty.
            List<string> pluginNames = [];
            if (selected.Contains("vm_loading")) pluginNames.Add("vit_bau_runtime12.dll");
            if (selected.Contains("vm_loading_cegonha")) pluginNames.Add("vit_cegonha_runtime09.dll");
            foreach (var name in pluginNames)
            {
                var source = System.IO.Path.Combine(sourceDir, name);
                var target = System.IO.Path.Combine(targetDir, name);
                if (!System.IO.File.Exists(source) || (System.IO.File.GetAttributes(source) & System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    throw new System.IO.FileNotFoundException("VMOD3_GRAPHICS_CANONICAL_PLUGIN_MISSING_" + name);
                }
                // Never adopt an existing file/link. If an older instance crashed,
                // its stale link remains refused and ownership is not transferred.
                if (System.IO.File.Exists(target) || System.IO.Directory.Exists(target) || new System.IO.FileInfo(target).LinkTarget is not null)
                {
                    throw new System.IO.IOException("VMOD3_GRAPHICS_PLUGIN_PATH_OCCUPIED_" + name);
                }
                // Identity and hash are taken from the source before linking. The new link shares
                // that identity, so VerifyIntact can compare the target against it.
                var sourceIdentity = Identity(source);
                var sha = Hash(source);
                if (!CreateHardLinkW(target, source, IntPtr.Zero))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "VMOD3_GRAPHICS_TEMP_HARDLINK_FAILED_" + name);
                }
                // Recorded right after CreateHardLinkW succeeds, so if VerifyIntact throws next,
                // the Dispose call in the catch still removes this link.
                relay.owned.Add(new OwnedLink(source, target, sourceIdentity.VolumeSerial, sourceIdentity.IndexHigh, sourceIdentity.IndexLow, sha));
                relay.VerifyIntact();
            }
            if (selected.Contains("vm_collision"))
            {
                if (!VMGuardLauncher.VmCollisionOwnerNativeGraphicsQa.Ready(canonical))
                {
                    throw new UnauthorizedAccessException("VMOD3_ATS_COLLISION_NATIVE_SOURCE_NOT_READY");
                }
                var sourceRoot = System.IO.Path.GetDirectoryName(canonical)!;
                var targetRoot = System.IO.Path.GetDirectoryName(alternate)!;
                foreach (var spec in VMGuardLauncher.VmCollisionOwnerNativeGraphicsQa.NativeAssetsForGame("ATS"))
                {
                    // Separators are normalised first so that rooted paths and "." or ".."
                    // segments are caught, which stops the target path text from climbing out of
                    // targetRoot.
                    var rel = spec.Relative.Replace('/', System.IO.Path.DirectorySeparatorChar);
                    if (System.IO.Path.IsPathRooted(rel) || rel.Split(System.IO.Path.DirectorySeparatorChar).Any(x => x is ".." or "."))
                    {
                        throw new UnauthorizedAccessException("VMOD3_COLLISION_GRAPHICS_RELATIVE_PATH_INVALID");
                    }
                    var source = System.IO.Path.Combine(sourceRoot, rel);
                    var target = System.IO.Path.Combine(targetRoot, rel);
                    // The source must hash to the spec's SHA before linking; the SHA recorded for
                    // later checks is the spec value, not a fresh hash.
                    if (!System.IO.File.Exists(source) || (System.IO.File.GetAttributes(source) & System.IO.FileAttributes.ReparsePoint) != 0 ||
                        !string.Equals(Hash(source), spec.Sha, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new System.Security.Cryptography.CryptographicException("VMOD3_COLLISION_GRAPHICS_SOURCE_SHA_MISMATCH");
                    }
                    var parent = System.IO.Path.GetDirectoryName(target)!;
                    if (!System.IO.Directory.Exists(parent))
                    {
                        // Every missing level is recorded, outermost first, and only those, so
                        // Dispose removes each folder created here and never one that existed.
                        var at = relay.createdDirectories.Count;
                        // Example: if only targetRoot exists and parent is targetRoot\a\b, the
                        // walk inserts ...\a\b and then ...\a at the same index, giving [...\a,
                        // ...\a\b].
                        for (var dir = parent; !System.IO.Directory.Exists(dir); dir = System.IO.Path.GetDirectoryName(dir)!) relay.createdDirectories.Insert(at, dir);
                        System.IO.Directory.CreateDirectory(parent);
                    }
                    if ((System.IO.File.GetAttributes(parent) & System.IO.FileAttributes.ReparsePoint) != 0)
                    {
                        throw new UnauthorizedAccessException("VMOD3_COLLISION_GRAPHICS_DIR_REDIRECTED");
                    }
                    // An existing target that is already the same file as the source is accepted
                    // but not added to owned. VerifyIntact then ignores it, and Dispose leaves it
                    // in place.
                    if (System.IO.File.Exists(target) || System.IO.Directory.Exists(target))
                    {
                        if ((System.IO.File.GetAttributes(target) & System.IO.FileAttributes.ReparsePoint) != 0 ||
                            !Same(Identity(source), Identity(target)))
                        {
                            throw new System.IO.IOException("VMOD3_COLLISION_LITE_FILE_CONFLICT_" + spec.Relative);
                        }
                        continue;
                    }
                    var id = Identity(source);
                    if (!CreateHardLinkW(target, source, IntPtr.Zero))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "VMOD3_COLLISION_LITE_LINK_FAILED_" + spec.Relative);
                    }
                    relay.owned.Add(new OwnedLink(source, target, id.VolumeSerial, id.IndexHigh, id.IndexLow, spec.Sha));
                    relay.VerifyIntact();
                }
            }
            return relay;
        }
        catch
        {
            // Removes the links and folders made so far before rethrowing; any link whose identity
            // has since changed stays where it is.
            relay.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Throws once disposed. Identity checks run on every call. The SHA re-hash of each source runs
    /// only when there are at most two links, on the first call, or when 90 seconds have passed
    /// since the last full hash. Example: with three links and calls at 0s, 30s and 95s, only the
    /// 0s and 95s calls re-hash.
    /// </summary>
    internal void VerifyIntact()
    {
        if (disposed) throw new UnauthorizedAccessException("VMOD3_GRAPHICS_PLUGIN_LINK_CLOSED");
        var large = owned.Count <= 2 || lastLargeHashStamp == 0 || System.Diagnostics.Stopwatch.GetElapsedTime(lastLargeHashStamp) >= TimeSpan.FromSeconds(90);
        foreach (var item in owned)
        {
            // Matches ties the target to its recorded identity, and Same ties the current source
            // path to the target, so replacing either path fails.
            if (!Matches(item) || !Same(Identity(item.Source), Identity(item.Target)) ||
                (large && !string.Equals(Hash(item.Source), item.Sha, StringComparison.OrdinalIgnoreCase)))
            {
                throw new UnauthorizedAccessException("VMOD3_GRAPHICS_NATIVE_PLUGIN_CHANGED_DURING_SESSION");
            }
        }
        // Stamped only after every item passes, so a failed hash pass does not postpone the next
        // one.
        if (large) lastLargeHashStamp = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    private readonly List<OwnedLink> owned = [];
    private readonly List<string> createdDirectories = [];
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Links are undone newest first. A target whose identity no longer matches is left alone,
        // and per-item errors are swallowed so cleanup continues.
        foreach (var item in owned.AsEnumerable().Reverse())
        {
            try { if (Matches(item)) System.IO.File.Delete(item.Target); }
            catch (System.IO.IOException) { } // never alter the changed/replaced owner
            catch (UnauthorizedAccessException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
        owned.Clear();
        foreach (var directory in createdDirectories.AsEnumerable().Reverse())
        {
            try
            {
                // Reversing the outermost-first list deletes the deepest folders first, so each
                // parent is already empty when it is reached; any folder that still has content is
                // kept.
                if (System.IO.Directory.Exists(directory) && !System.IO.Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    System.IO.Directory.Delete(directory);
                }
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        createdDirectories.Clear();
    }
}
