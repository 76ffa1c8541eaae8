/*
 * Keeps one remembered sign-in (account, bearer token, device id and creation time) as JSON,
 * encrypted with Dpapi, in a single file. A saved session is restored only when it decrypts,
 * parses, passes the same input checks, and its device id matches the caller's. Save writes to a
 * pending file and then moves it over the real one. TryRestore deletes the file on any read or
 * validation failure. Plaintext and ciphertext buffers are zeroed after use.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VMGuardLauncher;

internal static class VmRememberedSession
{
    internal const string Name = "session.v1.dpapi";
    internal static string FilePath(string directory) => Path.Combine(directory, Name);
    internal static void Save(string directory, string account, string token, string deviceId)
    {
        // The device id must be exactly 64 hex digits. The account's length is checked before
        // trimming, but the trimmed value is what gets stored.
        if (string.IsNullOrWhiteSpace(account) || account.Length > 320 || !MainWindow.IsValidRememberedBearer(token) || deviceId.Length != 64 || !deviceId.All(Uri.IsHexDigit)) throw new InvalidDataException("INVALID_REMEMBERED_SESSION_INPUT");
        Directory.CreateDirectory(directory);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new Entry { Version = 1, Account = account.Trim(), Token = token, DeviceId = deviceId, CreatedUtc = DateTimeOffset.UtcNow }); byte[]? protectedData = null;
        string pending = FilePath(directory) + ".pending_" + Guid.NewGuid().ToString("N");
        // Writing a uniquely named pending file and then moving it with overwrite replaces the
        // session file whole.
        try { protectedData = Dpapi.Protect(plain); using (var file = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(protectedData); file.Flush(true); } File.Move(pending, FilePath(directory), true); }
        finally { CryptographicOperations.ZeroMemory(plain); if (protectedData is not null) CryptographicOperations.ZeroMemory(protectedData); if (File.Exists(pending)) File.Delete(pending); }
    }
    internal static bool TryRestore(string directory, string currentDeviceId, out string account, out string token)
    {
        account = null!; token = null!; string path = FilePath(directory); if (!File.Exists(path)) return false; byte[]? protectedData = null; byte[]? plain = null;
        try
        {
            // The size bounds, 24 bytes to 32 KiB, are checked before reading, so an oversized
            // file is never loaded.
            var info = new FileInfo(path); if (info.Length < 24 || info.Length > 32 * 1024) throw new InvalidDataException();
            protectedData = File.ReadAllBytes(path); plain = Dpapi.Unprotect(protectedData); if (plain.Length > 16384) throw new InvalidDataException();
            var entry = JsonSerializer.Deserialize<Entry>(plain);
            // Rejects entries dated more than ten minutes in the future; no maximum age is
            // enforced here.
            if (entry is null || entry.Version != 1 || string.IsNullOrWhiteSpace(entry.Account) || entry.Account.Length > 320 || !MainWindow.IsValidRememberedBearer(entry.Token) || entry.DeviceId != currentDeviceId || entry.CreatedUtc > DateTimeOffset.UtcNow.AddMinutes(10)) throw new InvalidDataException("INVALID_REMEMBERED_SESSION");
            account = entry.Account; token = entry.Token; return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or CryptographicException or JsonException or InvalidDataException)
        { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } account = null!; token = null!; return false; }
        finally { if (protectedData is not null) CryptographicOperations.ZeroMemory(protectedData); if (plain is not null) CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// A missing file is left alone, with no error.
    /// </summary>
    internal static void Delete(string directory) { string path = FilePath(directory); if (File.Exists(path)) File.Delete(path); }
    private sealed class Entry
    {
        public int Version { get; set; }
        public string Account { get; set; } = "";
        public string Token { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public DateTimeOffset CreatedUtc { get; set; }
    }
}
