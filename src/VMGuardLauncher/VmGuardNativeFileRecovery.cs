/*
 * Reads the Win32 code carried in an IOException's HResult and turns it into either a retry
 * decision or a short failure label. It also retries actions that hit sharing or lock violations.
 * IsTransient is the test used both by the retry loops here and by the updater download.
 */
namespace VMGuardLauncher;

/// <summary>
/// Classificador de erros de E/S nativos.
///
/// ERRO_DE_COMPARTILHAMENTO_VIOLATION (32) e ERRO_DE_LOCK_VIOLATION (33) são efêmeros e podem
/// ser repetidos com backoff limitado; erros de ACL/disco cheio/read-only continuam conclusivos.
/// </summary>
internal static class VmGuardNativeFileRecovery
{
    /// <summary>
    /// Keeps the low 16 bits, where an HRESULT built from a Win32 error holds that code.
    /// </summary>
    private static int Win32(IOException ex) => ex.HResult & 0xffff;

    internal static bool IsTransient(IOException ex)
    {
        var code = Win32(ex);
        return code is 32 or 33;
    }

    internal static string Code(IOException ex, string stage)
    {
        var code = Win32(ex);
        // The plugin stage only changes the busy, access-denied and fallback labels.
        var plugin = stage == "install_native_plugin";
        if (code is 112 or 39) return "DISK_FULL";
        if (code is 32 or 33) return plugin ? "PLUGIN_BUSY" : "FILE_BUSY";
        if (code is 5) return plugin ? "PLUGIN_ACCESS_DENIED" : "FILE_ACCESS_DENIED";
        if (code is 19) return "DRIVE_WRITE_PROTECTED";
        return stage switch
        {
            "download_official_scs" or "download_company_bau" => "DOWNLOAD_CACHE_IO",
            "install_permanent_scs" or "install_company_bau" => "MOD_FOLDER_IO",
            _ => plugin ? "PLUGIN_IO_FAILURE" : "IO_FAILURE"
        };
    }

    internal static void RetryLocked(Action action)
    {
        // Five tries in all, sleeping 150, 300, 600 and 1200 ms between them on the calling
        // thread. The fifth failure, or any other exception, propagates.
        for (var attempt = 0;; attempt++)
        {
            try { action(); return; }
            catch (IOException ex) when (IsTransient(ex) && attempt < 4)
            {
                Thread.Sleep(150 << attempt);
            }
        }
    }

    internal static T RetryLocked<T>(Func<T> action)
    {
        for (var attempt = 0;; attempt++)
        {
            try { return action(); }
            catch (IOException ex) when (IsTransient(ex) && attempt < 4)
            {
                Thread.Sleep(150 << attempt);
            }
        }
    }
}
