/*
 * Prepares the elevated launch of a downloaded setup program and, on failure, produces a code, a
 * local diagnostic record and a user message. BuildInstallerLaunch checks the file first. The
 * stage value START_SETUP separates a failed setup launch from a failed download in SafeCode and
 * UserMessage.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace VMGuardLauncher;

internal static class VmGuardLauncherUpdateActivation
{
    /// <summary>
    /// Accepts only an existing .exe whose name begins with VM_Guard_Setup_ (the prefix is
    /// case-sensitive, the extension is not). Anything else throws InvalidDataException, which
    /// SafeCode reports as VMG_UPDATE_INVALID_PACKAGE.
    /// </summary>
    internal static ProcessStartInfo BuildInstallerLaunch(string? setup)
    {
        if (string.IsNullOrWhiteSpace(setup) || !File.Exists(setup) ||
            !string.Equals(Path.GetExtension(setup), ".exe", StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(setup).StartsWith("VM_Guard_Setup_", StringComparison.Ordinal))
            throw new InvalidDataException("VM_GUARD_UPDATE_LOCAL_FILE_INVALID");
        // Verb runas requests administrator elevation and takes effect only when UseShellExecute
        // is true.
        return new ProcessStartInfo
        {
            FileName = Path.GetFullPath(setup),
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(setup))!,
            UseShellExecute = true, Verb = "runas", Arguments = ""
        };
    }

    /// <summary>
    /// The first matching arm wins, so specific Win32 error numbers come before the catch-all
    /// Win32Exception arm, and the conditional IOException arms come before the plain one.
    /// </summary>
    internal static string SafeCode(Exception ex, string stage) => ex switch
    {
        Win32Exception { NativeErrorCode: 1223 } => "VMG_UPDATE_UAC_CANCELLED",
        Win32Exception { NativeErrorCode: 740 } => "VMG_UPDATE_ELEVATION_REQUIRED",
        Win32Exception { NativeErrorCode: 5 } => "VMG_UPDATE_SETUP_ACCESS_DENIED",
        Win32Exception { NativeErrorCode: 32 } => "VMG_UPDATE_SETUP_FILE_IN_USE",
        Win32Exception => "VMG_UPDATE_SETUP_WIN32_ERROR",
        CryptographicException => "VMG_UPDATE_SIGNATURE_OR_HASH_INVALID",
        HttpRequestException => "VMG_UPDATE_NETWORK_FAILED",
        TaskCanceledException => "VMG_UPDATE_NETWORK_TIMEOUT",
        UnauthorizedAccessException => "VMG_UPDATE_FILE_ACCESS_DENIED",
        InvalidDataException => "VMG_UPDATE_INVALID_PACKAGE",
        IOException when ex.Message == "VM_GUARD_UPDATE_NOT_ENOUGH_SPACE" => "VMG_UPDATE_INSUFFICIENT_STORAGE",
        IOException when stage == "START_SETUP" => "VMG_UPDATE_SETUP_FILE_ERROR",
        IOException => "VMG_UPDATE_DOWNLOAD_FILE_ERROR",
        _ => "VMG_UPDATE_UNCLASSIFIED_ERROR"
    };

    /// <summary>
    /// Writes one JSON line holding the HRESULT as eight hex digits (an HResult of 5 becomes
    /// 00000005) and the Win32 number or 0. The exception message is not recorded.
    /// </summary>
    internal static void LogFailure(string stage, string code, Version version, Exception ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenmeRex", "VMGuardLauncher");
            Directory.CreateDirectory(dir);
            var entry = JsonSerializer.Serialize(new
            {
                timestampUtc = DateTime.UtcNow.ToString("O"),
                @event = "VM_GUARD_UPDATE_FAILED",
                stage,
                code,
                version = version.ToString(3),
                hresult = ex.HResult.ToString("X8"),
                win32 = ex is Win32Exception w ? w.NativeErrorCode : 0
            });
            // Only I/O and access errors are swallowed, so a failed log never replaces the
            // original failure. version.ToString(3) throws ArgumentException when the version has
            // no build part.
            File.AppendAllText(Path.Combine(dir, "update-diagnostics.jsonl"), entry + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static string UserMessage(string stage, string code, string fileName)
    {
        // START_SETUP selects the installer-could-not-open text; every other stage gets the
        // download or verification text.
        var body = stage == "START_SETUP"
            ? "A atualizacao foi baixada e teve a integridade confirmada, mas o Windows nao permitiu abrir o instalador. Ao executar manualmente, autorize a solicitacao UAC de administrador."
            : "Nao foi possivel concluir o download ou a verificacao. Confira a conexao e o espaco livre em disco.";
        return body + Environment.NewLine + Environment.NewLine +
               "Codigo: " + code + Environment.NewLine + "Versao: " + fileName + Environment.NewLine +
               "Envie apenas o codigo ao suporte, nunca a senha ou chave de licenca.";
    }
}
