/*
 * Reads or creates the installation ID file at a given path, with access serialised per path by a
 * named session mutex. Under that lock it refuses linked or reparse-point directories and files,
 * and returns an existing ID only if it parses as a GUID. Otherwise it writes a new 32-hex-digit
 * GUID with CreateNew, so that a file created concurrently is read back instead of overwritten.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace BriteRen.Vmod3
{
    /// <summary>
    /// Stores the random installation GUID.
    /// </summary>
    internal static class Vm3DeviceInstallationIdStore
    {
        /// <summary>
        /// LinkTarget catches symbolic links and junctions. The final attribute test also rejects
        /// any other reparse point on a path that exists, and File.GetAttributes serves for
        /// directories too.
        /// </summary>
        private static void AssertNotReparse(string path, bool directory)
        {
            // Never read or write through a file/directory link.
            if (!directory && new FileInfo(path).LinkTarget is not null)
                throw new IOException("VMOD3_DEVICE_ID_FILE_LINK_DENIED");
            if (directory && new DirectoryInfo(path).LinkTarget is not null)
                throw new IOException("VMOD3_DEVICE_ID_DIR_LINK_DENIED");
            if ((directory ? Directory.Exists(path) : File.Exists(path)) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("VMOD3_DEVICE_ID_REPARSE_DENIED");
        }
        /// <summary>
        /// Only letters, digits and hyphens up to 128 characters pass before Guid.TryParse. This
        /// accepts both the plain "N" form written below and the hyphenated form, but not braces.
        /// </summary>
        private static bool ValidLegacyId(string value) =>
            !string.IsNullOrWhiteSpace(value) && value.Length <= 128 &&
            value.All(ch => char.IsLetterOrDigit(ch) || ch == '-') &&
            Guid.TryParse(value, out _);

        internal static string ReadOrCreate(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("VMOD3_DEVICE_ID_PATH_REQUIRED", nameof(path));
            // Normalised before hashing, so different relative spellings of one file share one
            // mutex name.
            path = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(path)
                ?? throw new IOException("VMOD3_DEVICE_ID_PARENT_MISSING");
            // Per-path session mutex so two launchers cannot race into two different IDs.
            string mutexName = @"Local\ZenmeRex_VMOD3_Device_" +
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())))[..32];
            // The name uses the first 32 hex digits of the SHA-256 of the uppercased full path, so
            // paths that differ only in case share one mutex.
            using var mutex = new Mutex(false, mutexName);
            bool locked = false;
            try
            {
                // An abandoned mutex is still owned by this thread afterwards, so it counts as
                // locked. The 15-second wait fails with an IOException instead of blocking
                // forever.
                try { locked = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new IOException("VMOD3_DEVICE_ID_LOCK_TIMEOUT");

                if (Directory.Exists(directory)) AssertNotReparse(directory, directory: true);
                else
                {
                    Directory.CreateDirectory(directory);
                    // Checked after creation as well, so a directory that already exists as a link
                    // by then is still refused.
                    AssertNotReparse(directory, directory: true);
                }
                AssertNotReparse(path, directory: false);

                if (File.Exists(path))
                {
                    string existing = File.ReadAllText(path, Encoding.UTF8).Trim();
                    // A malformed existing file is an error rather than replaced, so a stored ID
                    // is never silently changed.
                    if (!ValidLegacyId(existing)) throw new InvalidDataException("VMOD3_DEVICE_ID_FILE_INVALID");
                    return existing;
                }

                string replacement = Guid.NewGuid().ToString("N");
                try
                {
                    // CreateNew fails if another process won between our existence
                    // check and this open; the surviving ID is then used instead.
                    using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 4096, FileOptions.WriteThrough);
                    byte[] bytes = Encoding.UTF8.GetBytes(replacement);
                    file.Write(bytes);
                    // Flush(true) pushes the bytes through to disk together with WriteThrough
                    // before the ID is returned.
                    file.Flush(true);
                }
                catch (IOException)
                {
                    // The winner's file gets the same link check before it is read. If it vanished
                    // or holds an invalid ID, the original IOException is rethrown.
                    AssertNotReparse(path, directory: false);
                    if (!File.Exists(path)) throw;
                    string survivor = File.ReadAllText(path, Encoding.UTF8).Trim();
                    if (!ValidLegacyId(survivor)) throw;
                    return survivor;
                }

                return replacement;
            }
            finally { if (locked) mutex.ReleaseMutex(); }
        }
    }
}
