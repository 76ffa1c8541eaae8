/*
 * Checks and opens the native helper files a VMOD3 mount needs, comparing each against the SHA-256
 * hex listed in Trusted. In commercial v2 mode the files are read from the native_v2 subfolder,
 * and the bridge executable is compared against its own constant. The AssertReady methods hash
 * every listed file, then check the worker payload in the root folder and, if asked, the WinFsp
 * install folder. The OpenLocked methods return streams from
 * Vm3CommercialV2WorkerGate.OpenPinnedReadLock. The caller owns these streams and must dispose
 * them, either singly or through LockedMountRuntime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using BriteRen.Vmod3;

namespace VMGuardLauncher;

internal static class Vm3NativeHelperIntegrity
{
    /// <summary>
    /// Keys ignore case, so a lookup or iteration path works however the caller cases a name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Trusted =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["VMOD3.Worker.exe"] = "A81F9AB3FD1EF27F11E9DC30893A95A7656105F41356958B9B490EA4706D0DE9",
            ["VMOD3.FilesystemBridge.exe"] = "10A8BE72C1ECA2D251C8D787080B06695F18DA63BC932B468EE37C855DD20E00",
            ["VMOD3.FilesystemBridge.exe.config"] = "051099983B896673909E01A1F631B6652ABB88DA95C9F06F3EFEF4BE033091FA",
            ["BouncyCastle.Cryptography.dll"] = "4F96977E9C67334742C683410B3A361258219F0D3084A5E0BC10FBA96CF23A0D",
            ["winfsp-msil.dll"] = "65924A23A3F307D0FE7E76F480965C2AB505D5329699ACC1E5F04C1C68BC1AA3"
        };

    internal const string CommercialV2NativeFolder = "native_v2";

    // Commercial v2 native files live in their own folder; only the
    // FilesystemBridge hash is looked up separately for that folder.
    private const string CommercialV2BridgeSha256 = "10A8BE72C1ECA2D251C8D787080B06695F18DA63BC932B468EE37C855DD20E00";
    private const string BridgeName = "VMOD3.FilesystemBridge.exe";

    internal static string NativeDirectory(string root, bool commercialV2) =>
        commercialV2 ? Path.Combine(root, CommercialV2NativeFolder) : root;

    /// <summary>
    /// Passing a name that is not a key of Trusted throws KeyNotFoundException. Every caller passes
    /// a key taken from Trusted, or BridgeName.
    /// </summary>
    private static string ExpectedHash(string file, bool commercialV2) =>
        (commercialV2 && string.Equals(file, BridgeName, StringComparison.OrdinalIgnoreCase))
            ? CommercialV2BridgeSha256
            : Trusted[file];

    internal static void AssertReady(string directory, bool requireWinFsp) =>
        AssertReadyCore(directory, requireWinFsp, commercialV2: false);

    internal static void AssertReadyCommercialV2(string directory, bool requireWinFsp) =>
        AssertReadyCore(directory, requireWinFsp, commercialV2: true);

    private static void AssertReadyCore(string directory, bool requireWinFsp, bool commercialV2)
    {
        // The root is checked before the native folder, so a missing root reports
        // VMOD3_FILES_NOT_FOUND rather than the native-folder code.
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("VMOD3_FILES_NOT_FOUND");
        if (Vm3CommercialV2WorkerGate.HasRedirectedAncestor(directory))
            throw new IOException("VMOD3_DIRECTORY_REDIRECTED");
        string nativeDir = NativeDirectory(directory, commercialV2);
        if (!Directory.Exists(nativeDir) || Vm3CommercialV2WorkerGate.HasRedirectedAncestor(nativeDir))
            throw new DirectoryNotFoundException("VMOD3_NATIVE_VERSION_DIRECTORY_NOT_TRUSTED");
        // Files are checked one at a time, and the first failure throws with the file name
        // appended to the code. For example, a bad bridge file gives
        // VMOD3_COMPONENT_HASH_INVALID_VMOD3.FilesystemBridge.exe.
        foreach (var entry in Trusted)
        {
            var file = Path.Combine(nativeDir, entry.Key);
            if (!File.Exists(file)) throw new InvalidDataException("VMOD3_COMPONENT_MISSING_" + entry.Key);
            if (Vm3CommercialV2WorkerGate.HasRedirectedAncestor(file))
                throw new IOException("VMOD3_COMPONENT_REDIRECTED_" + entry.Key);
            // The using declaration closes each file at the end of its loop pass, so no handle
            // stays open after the check.
            using var stream = File.OpenRead(file);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), ExpectedHash(entry.Key, commercialV2), StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("VMOD3_COMPONENT_HASH_INVALID_" + entry.Key);
        }
        // This receives the root directory, not nativeDir, even in commercial v2 mode.
        Vm3WorkerPayloadIntegrity.AssertReady(directory);

        if (requireWinFsp)
        {
            // The 32-bit registry view is read first and the native view only if that gives
            // nothing. A value naming a folder that does not exist is refused the same way as a
            // missing value.
            var install = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\WinFsp", "InstallDir", null) as string;
            if (string.IsNullOrWhiteSpace(install))
                install = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WinFsp", "InstallDir", null) as string;
            if (string.IsNullOrWhiteSpace(install) || !Directory.Exists(install))
                throw new InvalidOperationException("VMOD3_WINFSP_INSTALL_REQUIRED");
        }
    }

    /// <summary>
    /// Always opens the bridge from the given directory with the Trusted hash, never from native_v2
    /// or with the commercial v2 constant. The caller must dispose the returned stream.
    /// </summary>
    internal static FileStream OpenLockedFilesystemBridge(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory) ||
            Vm3CommercialV2WorkerGate.HasRedirectedAncestor(directory))
            throw new UnauthorizedAccessException("VMOD3_FS_BRIDGE_DIRECTORY_UNTRUSTED");
        return Vm3CommercialV2WorkerGate.OpenPinnedReadLock(
            Path.Combine(directory, BridgeName), Trusted[BridgeName]);
    }

    internal static LockedMountRuntime OpenLockedMountRuntime(string directory) =>
        OpenLockedMountRuntimeCore(directory, commercialV2: false);

    internal static LockedMountRuntime OpenLockedMountRuntimeCommercialV2(string directory) =>
        OpenLockedMountRuntimeCore(directory, commercialV2: true);

    private static LockedMountRuntime OpenLockedMountRuntimeCore(
        string directory, bool commercialV2)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory) ||
            Vm3CommercialV2WorkerGate.HasRedirectedAncestor(directory))
            throw new UnauthorizedAccessException("VMOD3_MOUNT_RUNTIME_DIRECTORY_UNTRUSTED");
        string nativeDir = NativeDirectory(directory, commercialV2);
        if (!Directory.Exists(nativeDir) || Vm3CommercialV2WorkerGate.HasRedirectedAncestor(nativeDir))
            throw new DirectoryNotFoundException("VMOD3_MOUNT_NATIVE_VERSION_DIRECTORY_NOT_TRUSTED");
        // Capacity matches the number of Trusted entries, which is the count a successful open
        // reaches.
        var handles = new List<FileStream>(Trusted.Count);
        try
        {
            foreach (var entry in Trusted)
            {
                var file = Path.Combine(nativeDir, entry.Key);
                if (Vm3CommercialV2WorkerGate.HasRedirectedAncestor(file))
                    throw new UnauthorizedAccessException("VMOD3_MOUNT_RUNTIME_COMPONENT_REDIRECTED_" + entry.Key);
                handles.Add(Vm3CommercialV2WorkerGate.OpenPinnedReadLock(file, ExpectedHash(entry.Key, commercialV2)));
            }
            return new LockedMountRuntime(handles);
        }
        catch
        {
            // If any open fails, the handles already opened are disposed newest first before the
            // exception is rethrown, so a partial set never leaks open.
            for (var index = handles.Count - 1; index >= 0; index--) handles[index].Dispose();
            throw;
        }
    }

    /// <summary>
    /// Owns the list passed in and keeps every stream open until Dispose.
    /// </summary>
    internal sealed class LockedMountRuntime : IDisposable
    {
        private readonly List<FileStream> _handles;

        /// <summary>
        /// After a successful open this equals the number of Trusted entries; after Dispose it is
        /// zero.
        /// </summary>
        internal int Count => _handles.Count;

        internal LockedMountRuntime(List<FileStream> handles)
        {
            _handles = handles;
        }

        public void Dispose()
        {
            // Streams close in reverse order of opening. Clear makes a second Dispose call do
            // nothing.
            for (var index = _handles.Count - 1; index >= 0; index--) _handles[index].Dispose();
            _handles.Clear();
        }
    }
}
