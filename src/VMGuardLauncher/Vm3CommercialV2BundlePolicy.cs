/*
 * Chooses which further owned packages may be mounted alongside an already approved main package
 * for one game, checking a freshly fetched ownership list against that approval. A main package
 * that is a collision bundle is handed to Vm3CollisionBundlePolicy. Otherwise one pass over the
 * list skips other games, requires every remaining entry to be valid for the game, requires the
 * main release to appear exactly once and unchanged, and rejects duplicate products or artifacts.
 * A violation throws UnauthorizedAccessException with a code string instead of returning a partial
 * list.
 */
using System.Security.Cryptography;
using BriteRen.Vmod3;

namespace VMGuardLauncher;

internal static class Vm3CommercialV2BundlePolicy
{
    /// <summary>
    /// The main product counts toward this limit because the product set starts with it, so main
    /// plus A and B passes, and a third extra entry makes the count 4 and throws.
    /// </summary>
    internal const int MaximumMountedProducts = 3;

    internal static IReadOnlyList<Vm3OwnedPackage> SelectAdditional(Vm3OwnedPackage approved, IEnumerable<Vm3OwnedPackage> freshOwned, string game)
    {
        if (approved == null || freshOwned == null || !Vm3CommercialV2ReleaseBindings.ValidForGame(approved.ToModFile(), game))
            throw new UnauthorizedAccessException("VMOD3_V2_BUNDLE_MAIN_NOT_TRUSTED");
        if (Vm3CollisionBundlePolicy.IsCollision(approved))
            return Vm3CollisionBundlePolicy.RequireComplete(freshOwned, approved).Skip(1).ToArray();

        // Seeding both sets with the main package's ids makes any other entry with the main
        // product id but a different artifact fail as a duplicate.
        var products = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { approved.ProductId };
        var artifacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { approved.ArtifactId };
        var additionalPackages = new List<Vm3OwnedPackage>();
        var mainSeen = false;
        foreach (var package in freshOwned)
        {
            if (package == null)
                throw new UnauthorizedAccessException("VMOD3_V2_BUNDLE_NULL_CATALOG_ENTRY");
            // Entries for other games are skipped before the trust check, so their validity is
            // never examined.
            if (package.Game != game)
                continue;
            if (!Vm3CommercialV2ReleaseBindings.ValidForGame(package.ToModFile(), game))
                throw new UnauthorizedAccessException("VMOD3_V2_BUNDLE_UNTRUSTED_CATALOG_ENTRY");
            // An entry with the main artifact id must be the identical release and may occur only
            // once, so even an exact second copy throws.
            if (string.Equals(package.ArtifactId, approved.ArtifactId, StringComparison.OrdinalIgnoreCase))
            {
                if (mainSeen || !Vm3ProtectionReview.ExactRelease(package, approved))
                    throw new UnauthorizedAccessException("VMOD3_V2_BUNDLE_MAIN_RELEASE_CHANGED");
                mainSeen = true;
                continue;
            }
            if (!products.Add(package.ProductId) || !artifacts.Add(package.ArtifactId))
                throw new UnauthorizedAccessException("VMOD3_V2_BUNDLE_DUPLICATE_PRODUCT_OR_ARTIFACT");
            if (products.Count > MaximumMountedProducts)
                throw new UnauthorizedAccessException("VMOD3_V2_BUNDLE_PRODUCT_LIMIT_EXCEEDED");
            additionalPackages.Add(package);
        }
        // A list without the main artifact is treated as a revoked purchase, even when valid
        // additional entries were found.
        if (!mainSeen)
            throw new UnauthorizedAccessException("VMOD3_V2_BUNDLE_SELECTED_PURCHASE_REVOKED");
        return additionalPackages;
    }
}
