namespace VMGuardLauncher;

/// <summary>
/// A protected game session started by the launcher.
/// </summary>
internal sealed class WorkerProtectedSessionController
{
    /// <summary>
    /// The name the game sees for a protected package in its mod folder: "zz_vm3_" plus the
    /// artifact id in lower case, so it sorts after the user's own mods and only this launcher's
    /// slot is ever written.
    /// </summary>
    internal static string LogicalPresentationName(BriteRen.ModFile file) =>
        "zz_vm3_" + file.ArtifactId.ToLowerInvariant() + ".scs";
}
