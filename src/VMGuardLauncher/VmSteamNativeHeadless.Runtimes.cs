using System.Security.Cryptography;
using BriteRen;

namespace VMGuardLauncher;

internal static partial class VmSteamNativeHeadless
{
    /// <summary>
    /// The products were just authorised by the owned catalogue, so a plugin runtime that is
    /// missing or changed is reinstalled from the official release before the per-item checks.
    /// A known earlier release may be migrated; anything else is left for EnsureInstalled to
    /// refuse. Each runtime is asserted again afterwards.
    /// </summary>
    static void RepairMissingAuthorizedRuntimes(string game, string exe, IEnumerable<string> products)
    {
        foreach (string product in products.Distinct(StringComparer.Ordinal).Where(VmProductPluginInstaller.RequiresPlugin))
        {
            try { VmProductPluginInstaller.AssertInstalledRuntime(product, game, exe); continue; }
            catch (Exception ex) when (ex is UnauthorizedAccessException or CryptographicException or IOException or InvalidDataException) { }
            VmProductPluginInstaller.EnsureInstalled(product, game, exe, true,
                VmProductPluginInstaller.HasKnownMigrationSource(product, game, exe));
            VmProductPluginInstaller.AssertInstalledRuntime(product, game, exe);
        }
    }
}
