using System.Diagnostics;

namespace VMGuardLauncher;

/// <summary>
/// A game session started by the launcher: it follows the game's process from its start to its
/// exit, so the window knows a session is running.
/// </summary>
internal sealed class WorkerProtectedSessionController(string game) : IDisposable
{
    internal string Game { get; } = game;

    /// <summary>
    /// The game's process once it has started; null before.
    /// </summary>
    internal Process? GameProcess { get; private set; }

    /// <summary>
    /// The name the game sees for a protected package in its mod folder: "zz_vm3_" plus the
    /// artifact id in lower case, so it sorts after the user's own mods and only this launcher's
    /// slot is ever written.
    /// </summary>
    internal static string LogicalPresentationName(BriteRen.ModFile file) =>
        "zz_vm3_" + file.ArtifactId.ToLowerInvariant() + ".scs";

    /// <summary>
    /// Waits up to three minutes for Steam to start the game, then until the game exits.
    /// </summary>
    internal async Task WaitForGameExitAsync()
    {
        string name = Path.GetFileNameWithoutExtension(BriteRen.VmGameRouting.BinaryName(Game));
        for (var deadline = DateTime.UtcNow.AddMinutes(3); GameProcess is null && DateTime.UtcNow < deadline; await Task.Delay(1000))
        {
            var found = Process.GetProcessesByName(name);
            GameProcess = found.FirstOrDefault();
            foreach (var other in found.Skip(1)) other.Dispose();
        }
        if (GameProcess is not null) await GameProcess.WaitForExitAsync();
    }

    public void Dispose() => GameProcess?.Dispose();
}
