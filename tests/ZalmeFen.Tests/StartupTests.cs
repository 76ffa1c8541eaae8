/*
 * Tests crash recovery at startup. It covers removal of symbolic links recorded in a presentation
 * journal, and how an interrupted legacy archive move is either rolled back or committed depending
 * on whether a commit intent exists. It also checks that the Portuguese detector agrees with the
 * translator. The journal and migration files are written by hand, so each recovery starts from a
 * known on-disk state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BriteRen;
using VMGuardLauncher;

namespace ZalmeFen.Tests;

public class StartupTests
{
    [Fact]
    public void StartupRecoveryRemovesOnlyJournalledLinks()
    {
        var modDir = Directory.CreateDirectory(Path.Combine(TestHome.NewDir(), "American Truck Simulator", "mod")).FullName;
        var journal = new Vm3PresentationJournal(TestHome.NewDir());
        var target = Path.Combine(TestHome.NewDir(), "mounted.scs");
        File.WriteAllText(target, "protected view");
        var link = Path.Combine(modDir, "zz_vm3_vm_loading_ats_a.scs");
        File.CreateSymbolicLink(link, target);
        var userFile = Path.Combine(modDir, "zz_vm3_vm_loading_ats_b.scs");
        File.WriteAllText(userFile, "a regular file of the same kind of name");
        var elsewhere = Path.Combine(TestHome.NewDir(), "zz_vm3_other.scs");
        File.CreateSymbolicLink(elsewhere, target);
        Directory.CreateDirectory(journal.Root);
        // There are three journal entries: a real link in the mod folder, a regular file there
        // with a matching name, and a link outside the mod folder.
        File.WriteAllText(Path.Combine(journal.Root, "ATS_1.link"), link);
        File.WriteAllText(Path.Combine(journal.Root, "ATS_2.link"), userFile);
        File.WriteAllText(Path.Combine(journal.Root, "ATS_3.link"), elsewhere);

        // Only the journalled link inside the mod folder is removed and counted.
        Assert.Equal(1, Vm3StartupRecovery.RecoverForGame("ATS", modDir, journal));
        // Both checks must be false, meaning neither a file nor a link remains at that path.
        Assert.False(File.Exists(link) || new FileInfo(link).LinkTarget is not null);
        Assert.True(File.Exists(userFile));
        // The file the link pointed to is kept.
        Assert.True(File.Exists(target));
        Assert.True(new FileInfo(elsewhere).LinkTarget is not null);
        // The entries for the removed link and for the regular file are cleared, while the entry
        // for the outside link stays.
        Assert.Equal(new[] { Path.Combine(journal.Root, "ATS_3.link") }, journal.Entries("ATS"));

        // A missing mod folder recovers nothing, and an unknown game name is refused.
        Assert.Equal(0, Vm3StartupRecovery.RecoverForGame("ATS", Path.Combine(modDir, "missing"), journal));
        Assert.Throws<ArgumentException>(() => Vm3StartupRecovery.RecoverForGame("GTA", modDir, journal));
    }

    /// <summary>
    /// A crash after the ATS collision legacy archive (a name only the artifact table knows) was
    /// moved: a bare pending journal is rolled back, one named by a commit intent is committed.
    /// </summary>
    [Fact]
    public void LegacyRecoveryFinishesTheAtsCollisionArchive()
    {
        (string ModDir, string Root, string Pending) Staged(string batch)
        {
            var (modDir, root) = (TestHome.NewDir(), TestHome.NewDir());
            var backup = Path.Combine(root, "ATS_vm_collision_" + Guid.NewGuid().ToString("N") + ".scs.legacy");
            File.WriteAllText(backup, "legacy collision archive");
            var bytes = File.ReadAllBytes(backup);
            // Hash and Size are computed from the backup's own bytes, so the pending journal
            // matches the file that recovery will inspect.
            File.WriteAllText(backup + ".pending.json", JsonSerializer.Serialize(new { Original = Path.Combine(modDir, "EDITSCANIA.scs"), Backup = backup, Hash = Convert.ToHexString(SHA256.HashData(bytes)), Size = bytes.LongLength, Game = "ATS", Product = "vm_collision", Committed = false, BatchId = batch }));
            return (modDir, root, backup + ".pending.json");
        }
        var rolledBack = Staged(new string('a', 32));
        // With no commit intent, recovery moves the backup back to its original name and deletes
        // the pending journal.
        using (var tx = new Vm3LegacyMigrationTransaction(rolledBack.Root)) tx.RecoverPending(rolledBack.ModDir);
        Assert.Equal("legacy collision archive", File.ReadAllText(Path.Combine(rolledBack.ModDir, "EDITSCANIA.scs")));
        Assert.False(File.Exists(rolledBack.Pending));

        var batch = new string('b', 32);
        var committed = Staged(batch);
        // A commit intent for the same batch that lists the pending journal's file name makes
        // recovery commit instead of rolling back.
        File.WriteAllText(Path.Combine(committed.Root, "vm3_batch_" + batch + ".commit-intent.json"), JsonSerializer.Serialize(new[] { Path.GetFileName(committed.Pending) }));
        using (var tx = new Vm3LegacyMigrationTransaction(committed.Root)) tx.RecoverPending(committed.ModDir);
        Assert.False(File.Exists(Path.Combine(committed.ModDir, "EDITSCANIA.scs")));
        // After the commit, the only JSON left is the pending journal renamed to .committed.json,
        // which means the intent file was deleted too.
        Assert.Equal(new[] { committed.Pending[..^".pending.json".Length] + ".committed.json" }, Directory.GetFiles(committed.Root, "*.json"));
    }

    [Theory]
    [InlineData("JOGAR", true)]
    [InlineData("  Jogar\n", true)]
    [InlineData("Sua biblioteca de mods: 3", true)]
    [InlineData("PLAY", false)]
    [InlineData("Conta 7", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void LooksPortugueseAgreesWithTranslate(string? text, bool portuguese)
    {
        // The detector must report Portuguese exactly when Translate changes the text, with null
        // compared as an empty string.
        Assert.Equal(portuguese, VmEnglishCopy.LooksPortuguese(text));
        Assert.Equal(portuguese, VmEnglishCopy.Translate(text) != (text ?? ""));
    }
}
