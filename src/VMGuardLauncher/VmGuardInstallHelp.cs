/*
 * Turns failures from the install flow into short diagnostic codes and readable explanations, and
 * tells callers which catalog errors are worth retrying. Code reduces an exception, plus the stage
 * it happened in, to one code. Explain runs that code through its own text table and appends a
 * readable stage label from Stage, followed by the code with a VMG- prefix.
 * IsTransientCatalogError stands apart and only classifies exceptions. All members are static and
 * keep no state, so they can be called in any order.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace VMGuardLauncher;

/// <summary>
/// Codes are the contract between Code and Explain: a code that Code can produce but Explain does
/// not list still works, because it falls back to the generic interrupted-install text.
/// </summary>
internal static class VmGuardInstallHelp
{
    /// <summary>
    /// Transient means one of these: a timeout (TaskCanceledException), an HTTP failure with no
    /// status code, or a status of 408, 502, 503, 504 or anything from 500 up. When StatusCode is
    /// null the first test is already true, so the Value read on the next line is never reached.
    /// Examples: 503 gives true, 501 gives true through the range test, 404 and 429 give false, and
    /// any other exception type gives false.
    /// </summary>
    internal static bool IsTransientCatalogError(Exception ex) => ex is TaskCanceledException ||
        (ex is HttpRequestException httpEx && (httpEx.StatusCode is null or HttpStatusCode.RequestTimeout or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout ||
        (int)httpEx.StatusCode.Value >= 500));

    /// <summary>
    /// Type and status checks come first, then an exact match on the message text, then the
    /// exception type. The stage only changes the result for access-denied and I/O failures.
    /// </summary>
    internal static string Code(Exception ex, string stage = "")
    {
        // Keeps the message switch below from matching against null.
        var message = ex.Message ?? "";
        // Any HTTP error with a status becomes HTTP plus the number (404 gives HTTP404) before its
        // message is looked at. An HttpRequestException without a status falls through to the
        // message and type arms, and ends as UNEXPECTED_FAILURE if neither matches.
        if (ex is HttpRequestException httpEx && httpEx.StatusCode is { } status) return "HTTP" + (int)status;
        // Checked before the message table, so a cancelled task whose message happens to match a
        // known text still reports TIMEOUT.
        if (ex is TaskCanceledException) return "TIMEOUT";
        // Arm order matters. Known message texts win over the exception type.
        // DirectoryNotFoundException and FileNotFoundException are tested before IOException
        // because they derive from it and would otherwise go to VmGuardNativeFileRecovery.Code.
        // Codes that Explain knows but this switch never returns, such as DISK_FULL or
        // PLUGIN_BUSY, can only come from that IOException delegate.
        return message switch
        {
            "VMOD3_ELEVATION_DECLINED" => "ELEVATION_DECLINED",
            "VMOD3_ELEVATION_NOT_AVAILABLE" => "ELEVATION_NOT_AVAILABLE",
            "VMOD3_CACHE_HASH_INVALID" => "CACHE_HASH_INVALID",
            "VMOD3_SESSION_CHANGED" or "VMOD3_SESSION_CHANGED_AFTER_DOWNLOAD" => "SESSION_CHANGED",
            "VMOD3_WINFSP_INSTALL_REQUIRED" => "WINFSP_INSTALL_REQUIRED",
            "VMOD3_WINFSP_INSTALL_FAILED" => "WINFSP_INSTALL_FAILED",
            "VMOD3_WINFSP_ADMIN_REQUIRED" => "WINFSP_ADMIN_REQUIRED",
            "VMOD3_WINFSP_DOWNLOAD_FAILED" => "WINFSP_DOWNLOAD_FAILED",
            "VMOD3_WINFSP_HASH_INVALID" => "WINFSP_HASH_INVALID",
            "VMOD3_INSTALL_STEAM_GAME_NOT_FOUND" => "GAME_NOT_FOUND",
            "VMOD3_INSTALL_STEAM_GAME_INVALID" => "GAME_INVALID",
            "VMOD3_INSTALL_CLOSE_GAME_BEFORE_WRITING_PLUGIN" => "GAME_RUNNING",
            "VMOD3_INSTALL_GAME_STARTED_DURING_DOWNLOAD" => "GAME_STARTED",
            "VMOD3_MOD_DIR_WRITE_DENIED" => "MOD_FOLDER_ACCESS_DENIED",
            "VMOD3_RELEASE_NOT_OWNED" => "RELEASE_NOT_OWNED",
            "VMOD3_NATIVE_PLUGIN_FOLDER_REDIRECTED" => "PLUGIN_FOLDER_REDIRECTED",
            "VMOD3_NATIVE_PLUGIN_VERSION_CONFLICT" => "PLUGIN_VERSION_CONFLICT",
            "VMOD3_RUNTIME_PLUGIN_MISSING_OR_CHANGED" => "PLUGIN_MISSING_CHANGED",
            "VMOD3_VKEY_INVALID" or "VMOD3_VKEY_BINDING_INVALID" => "VKEY_INVALID",
            "VMOD3_COLLISION_COMPANION_HASH_INVALID" => "COMPANION_HASH_INVALID",
            "VMOD3_COLLISION_BUNDLE_CACHE_INCOMPLETE" => "BUNDLE_INCOMPLETE",
            "VMOD3_INITIAL_LEASE_INVALID_FAIL_CLOSED" => "LEASE_BINDING_DENIED",
            "VMOD3_V2_SIGNED_INITIAL_LEASE_BINDING_DENIED" => "SIGNED_LEASE_BINDING_DENIED",
            "VMOD3_NATIVE_BACKUP_HASH_MISMATCH" => "BACKUP_HASH_MISMATCH",
            "VMOD3_FRESH_REMOTE_SESSION_DENIED" => "FRESH_SESSION_DENIED",
            _ when ex is UnauthorizedAccessException => stage == "install_native_plugin" ? "PLUGIN_ACCESS_DENIED" : "ACCESS_DENIED",
            _ when ex is System.Security.Cryptography.CryptographicException => "INTEGRITY_FAILED",
            _ when ex is InvalidDataException => "DATA_INVALID",
            _ when ex is DirectoryNotFoundException => "DIRECTORY_NOT_FOUND",
            _ when ex is FileNotFoundException => "FILE_NOT_FOUND",
            _ when ex is IOException io => VmGuardNativeFileRecovery.Code(io, stage),
            _ when ex is InvalidOperationException => "INVALID_OPERATION",
            _ => "UNEXPECTED_FAILURE"
        };
    }

    /// <summary>
    /// Maps the internal stage key to the label shown after "Stage:". An empty or unknown key,
    /// including Code's default empty stage, reads as product preparation.
    /// </summary>
    private static string Stage(string stage) => stage switch
    {
        "verify_session" => "session verification",
        "verify_helpers" => "component verification",
        "verify_catalog" => "library sync",
        "authorize_package" => "download authorization",
        "issue_vkey" => "device authorization",
        "open_download_session" => "download session",
        "download_stream" => "package download",
        "verify_hash" => "package integrity",
        "verify_entitlement_and_product" => "checking purchased game and entitlement",
        "download_official_scs" => "downloading official .scs",
        "download_company_bau" => "downloading Baú Company",
        "install_permanent_scs" => "installing .scs into mod folder",
        "install_company_cegonha" => "instalação da Company da Cegonha",
        "install_company_bau" => "installing Baú Company",
        "install_native_plugin" => "driver and plugin installation",
        "save_protected_install" => "finishing installation",
        _ => "product preparation"
    };

    /// <summary>
    /// Returns a single line made of explanation, stage label and code. For example, a
    /// TaskCanceledException in stage download_stream yields the timeout text followed by "Stage:
    /// package download. Code: VMG-TIMEOUT.".
    /// </summary>
    internal static string Explain(Exception ex, string stage)
    {
        // The stage is passed on so that an access error during install_native_plugin becomes
        // PLUGIN_ACCESS_DENIED and gets its plugin-specific text instead of the generic
        // ACCESS_DENIED one.
        var code = Code(ex, stage);
        // Several codes share one text. HTTP statuses without their own arm, such as HTTP418, and
        // any other unlisted code reach the default message, which still carries the code for
        // support.
        var explanation = code switch
        {
            "WINFSP_INSTALL_REQUIRED" => "WinFsp is required for protected mods. Approve installation of the official WinFsp component when VM Guard requests it.",
            "WINFSP_DOWNLOAD_FAILED" => "The official WinFsp download failed. Check your connection or install WinFsp from winfsp.dev/rel before trying again.",
            "WINFSP_HASH_INVALID" => "The WinFsp download did not match the official SHA-256. The installer was blocked to protect your computer.",
            "WINFSP_INSTALL_FAILED" => "Windows did not finish installing WinFsp. Restart Windows if needed, or install WinFsp from winfsp.dev/rel.",
            "WINFSP_ADMIN_REQUIRED" => "Windows did not grant permission to install WinFsp. Approve the administrator prompt to continue.",
            "HTTP401" => "The store could not confirm this session. Sync your mods; sign in again only if your session has actually expired.",
            "HTTP403" => "This product or device was not authorized. Signed-in accounts are still subject to purchase and device restrictions. Contact support if you need a device transfer.",
            "HTTP409" => "This device conflicts with an existing activation. Contact support for an authorized device transfer; reinstalling the game is not necessary.",
            "HTTP404" or "RELEASE_NOT_OWNED" => "This release is not in your authorized library. Sync your mods and select the latest product version.",
            "HTTP429" => "Too many requests. Try again later without repeatedly signing out.",
            "TIMEOUT" => "The connection timed out. Your login is still active. Check the network and try again.",
            "GAME_NOT_FOUND" => "The game was not found in your Steam library. Check the ETS2 or ATS installation.",
            "GAME_INVALID" => "The selected folder does not contain the official game executable. Check your Steam library.",
            "GAME_RUNNING" or "GAME_STARTED" => "Close ETS2 or ATS before installing. Existing files were preserved.",
            "SESSION_CHANGED" => "The account changed during the operation. Sync your current account again; no protected mod was unlocked.",
            "PLUGIN_VERSION_CONFLICT" or "PLUGIN_MISSING_CHANGED" or "PLUGIN_FOLDER_REDIRECTED" => "An installed plugin differs from the signed official release or its location is untrusted. Do not replace DLLs manually. Use the official update or contact support.",
            "COMPANION_HASH_INVALID" or "BUNDLE_INCOMPLETE" or "VKEY_INVALID" or "INTEGRITY_FAILED" or "CACHE_HASH_INVALID" or "BACKUP_HASH_MISMATCH" => "The package or authorization failed its integrity check. An altered file cannot be used; contact support with the code.",
            "LEASE_BINDING_DENIED" or "SIGNED_LEASE_BINDING_DENIED" => "The temporary package lease failed product, device, hash or expiry validation. Protected mounting was blocked, not bypassed. Sync your mods and retry.",
            "FRESH_SESSION_DENIED" => "The store denied a new temporary protected session. No protected mod was mounted; contact support with this code.",
            "MOD_FOLDER_ACCESS_DENIED" => "Windows blocked writes to the game's active mod directory. Check OneDrive/ransomware protection and folder permissions. Other mod files are unchanged.",
            "ELEVATION_DECLINED" => "The Windows administrator consent prompt was cancelled. Approve the VM Guard UAC prompt to mount the protected file.",
            "ELEVATION_NOT_AVAILABLE" => "Windows could not provide required UAC elevation. Sign in with an administrator account or ask your administrator for permission.",
            "ACCESS_DENIED" => "Windows denied access to a required file or folder. Check permissions and security software.",
            "PLUGIN_BUSY" or "FILE_BUSY" => "Windows temporarily locked a DLL or installation file. Close the game and programs using its plugins, then retry. VM Guard has already retried safely and preserved your files.",
            "PLUGIN_ACCESS_DENIED" => "Windows denied access to the plugins folder. In Your simulators, select the original Steam game executable, close the game and run VM Guard as administrator. Do not delete DLLs.",
            "PLUGIN_IO_FAILURE" => "Windows could not read or install the plugin DLL. Check that the game is closed, the Steam game path and the folder permissions. Unknown DLLs were not replaced.",
            "DOWNLOAD_CACHE_IO" => "Windows could not access the temporary download folder. Check free space on C:, AppData permissions and Windows Protection; existing mods are preserved.",
            "MOD_FOLDER_IO" => "Windows could not write into the mod folder. In Your simulators, check the selected mod folder and OneDrive/Windows permissions. Existing mods were preserved.",
            "FILE_ACCESS_DENIED" => "Windows denied access to a required file. Check your selected folder and its permissions before trying again.",
            "DISK_FULL" => "Not enough free disk space. Free space on C: and the game drive; installed files were preserved.",
            "DRIVE_WRITE_PROTECTED" => "The drive is write-protected. Check the drive protection and permissions without deleting your mods.",
            "DIRECTORY_NOT_FOUND" or "FILE_NOT_FOUND" or "IO_FAILURE" => "A required file could not be accessed. Check free disk space, permissions, and antivirus software.",
            "HTTP503" or "HTTP504" or "HTTP500" or "HTTP502" => "The store is temporarily unavailable. Your login was preserved; try again later.",
            "GAME_IDENTITY_MISMATCH" => "The selected executable does not match the game identity expected by this package. Check the original Steam ETS2/ATS installation; unknown files were not changed.",
            "PRODUCT_UNSUPPORTED" => "This product has no approved plugin for the selected game. The installation was blocked without changing unknown DLLs.",
            "COLLISION_OFFLINE_PLUGIN_REQUIRES_CONFIRMATION" => "An offline Collision DLL was detected. Migration requires explicit confirmation; no file was removed.",
            "COLLISION_DUPLICATE_PLUGIN" => "A duplicate or renamed Collision DLL was detected in plugins. VM Guard preserved the files and blocked the installation.",
            "CEGONHA_DUPLICATE_PLUGIN" => "A duplicate Cegonha telemetry DLL was detected. VM Guard preserved the files and blocked the installation.",
            "CEGONHA_LEGACY_UNKNOWN_PRESERVED" or "CEGONHA_UNKNOWN_DLL_PRESERVED" => "An older Cegonha DLL that does not match a recognized release was detected. It was preserved; contact support before replacing it.",
            "RODOTREM_UNKNOWN_DLL_PRESERVED" or "RODOTREM_UNKNOWN_INI_PRESERVED" => "A BRX_Dynamic DLL/INI from another origin or version was detected. VM Guard preserved it and blocked replacement.",
            _ => "Installation was interrupted. There is no evidence that your login expired; use this diagnostic code when contacting support."
        };
        // The VMG- prefix is added only here; Code itself returns the bare code.
        return $"{explanation} Stage: {Stage(stage)}. Code: VMG-{code}.";
    }
}
