/*
 * Moves recognized legacy .scs archives out of a mod directory into a backup folder and journals
 * each move so it can later be undone or made final. Stage validates the approved release and runs
 * recovery first. It then hashes every file present under a known old name, writes a pending
 * journal for it and moves it to a uniquely named backup. Commit rechecks the backups, writes a
 * batch intent file that lists the pending journals, and turns each one into a committed journal.
 * Dispose without Commit moves staged files back in reverse order. RecoverPending finishes
 * interrupted commits and rolls back uncommitted journals left by earlier runs.
 */
using System.IO;

namespace BriteRen;

internal sealed class Vm3LegacyMigrationTransaction : IDisposable
{
    /// <summary>
    /// Journal entry serialized as JSON. Hash is the uppercase hex SHA-256 of Original's bytes at
    /// staging time, Size is its byte length, and BatchId ties the entry to one transaction's
    /// commit intent.
    /// </summary>
    private sealed class Record
    {
        public string Original { get; set; } = "";
        public string Backup { get; set; } = "";
        public string Hash { get; set; } = "";
        public long Size { get; set; }
        public string Game { get; set; } = "";
        public string Product { get; set; } = "";
        public bool Committed { get; set; }
        public string BatchId { get; set; } = "";
    }
    private readonly string _root;
    /// <summary>
    /// Journal path and record for each archive this instance moved, in staging order; Dispose
    /// walks it backwards and RecoverPending skips these journals.
    /// </summary>
    private readonly List<(string Journal, Record Record)> _staged = new();
    /// <summary>
    /// "N" format yields 32 hex digits, the exact shape RecoverCommitIntents demands of intent file
    /// names.
    /// </summary>
    private readonly string _batchId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Once either flag is set, Stage and Commit throw, so a transaction is used at most once.
    /// </summary>
    private bool _committed;
    private bool _disposed;
    /// <summary>
    /// Lives in the backup root next to the journals, so recovery can find it by its vm3_batch_
    /// prefix.
    /// </summary>
    private string BatchCommitIntent => Path.Combine(_root, "vm3_batch_" + _batchId + ".commit-intent.json");
    internal Vm3LegacyMigrationTransaction(string? rootOverride = null)
    {
        _root = Path.GetFullPath(rootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriteRen-BR", "legacy-migration-backups"));
    }
    /// <summary>
    /// File names migrated for a product outside the ATS collision case; an unknown product gives
    /// an empty list, and Stage then returns without moving anything.
    /// </summary>
    private static IReadOnlyList<string> OldNames(string product) => product switch
    {
        "vm_loading_cegonha" => new[] { "CegonhaDinamica1.0.scs", "VM_CEGONHA_CABOS_V193_1.0.2_TESTE.scs", "ZZZ_VM_CEGONHA_BODY_V364_TESTE_NAO_PUBLICAR.scs", "VM_CEGONHA_CABOS_V193.scs", "CompanyCegonha.scs" },
        "vm_loading" => new[] { "BauDinamico1.2.scs" },
        "vm_collision" => new[] { "HighlineCollision1.0.scs", "BauCollision1.0.scs" },
        _ => Array.Empty<string>()
    };
    /// <summary>
    /// Each artifact maps to a single file name; an unknown artifact gives "", which makes Stage
    /// return early through its empty-name check.
    /// </summary>
    private static string AtsLegacyName(string artifact) => artifact switch
    {
        "vm_collision_ats_122_highline_20261111" => "HighlineCollision1.0.scs",
        "vm_collision_ats_122_guerra_v211_20261111" => "BauCollision1.0.scs",
        "vm_collision_ats_122_editscania_20261111" => "EDITSCANIA.scs",
        _ => ""
    };
    /// <summary>
    /// The names Stage may have moved for a journalled game and product: ATS collision archives
    /// come from the artifact table, every other product from OldNames.
    /// </summary>
    private static IEnumerable<string> JournalledNames(Record record) => record.Game == "ATS" && record.Product == "vm_collision"
        ? new[] { VMGuardLauncher.Vm3CollisionBundlePolicy.AtsHighline, VMGuardLauncher.Vm3CollisionBundlePolicy.AtsGuerra, VMGuardLauncher.Vm3CollisionBundlePolicy.AtsEditScania }.Select(AtsLegacyName)
        : OldNames(record.Product);
    /// <summary>
    /// Checks run in order and the first decisive one wins. A file with exactly the release's own
    /// size and hash is accepted. For ATS collision the answer is then settled by the next line
    /// alone. For cegonha, only listed names with their pinned size and hash are accepted, and only
    /// when the release version parses and is high enough. For example, ETS2 with release "1.0.3"
    /// and "CompanyCegonha.scs" is judged by its pinned pair, while an unlisted name falls through
    /// to the final product test and returns false.
    /// </summary>
    private static bool IsRecognizedLegacyArchive(ModFile release, string game, string name, long size, string hash)
    {
        if (size == release.Size && string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase)) return true;
        if (game == "ATS" && release.ProductId == "vm_collision")
            return VMGuardLauncher.Vm3CollisionBundlePolicy.IsOfficialNativeComponent(release) && name.Equals(AtsLegacyName(release.ArtifactId), StringComparison.OrdinalIgnoreCase) && size == release.Size && string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase);
        // Either game accepts this name from release 1.0.1 on; a release version of "1.0" compares
        // below 1.0.1 and skips the check.
        if ((game == "ETS2" || game == "ATS") && release.ProductId == "vm_loading_cegonha" && name.Equals("CegonhaDinamica1.0.scs", StringComparison.OrdinalIgnoreCase) && Version.TryParse(release.Version, out var dinamicaVersion) && dinamicaVersion >= new Version(1, 0, 1) && size == 197791063L && string.Equals(hash, "F48D16B21F879B588F6F8DFD79BBF0A90DF067EA07B9BB8CCA754BDE5A1679F4", StringComparison.OrdinalIgnoreCase)) return true;
        if (game == "ETS2" && release.ProductId == "vm_loading_cegonha" && Version.TryParse(release.Version, out var legacyVersion) && legacyVersion >= new Version(1, 0, 3))
        {
            if (name.Equals("VM_CEGONHA_CABOS_V193.scs", StringComparison.OrdinalIgnoreCase)) return size == 262344063L && hash.Equals("610E66CCE1152FBAE82EDE515E6C0BB910BD8DC0DBAC9E7D04FC5DB9B84E16AD", StringComparison.OrdinalIgnoreCase);
            if (name.Equals("CompanyCegonha.scs", StringComparison.OrdinalIgnoreCase)) return size == 661270L && hash.Equals("1DD8ACD10E8754BDD85304B07F1CB50E5B4D87C78829A656B36669BF065D458E", StringComparison.OrdinalIgnoreCase);
        }
        if (game == "ATS" && release.ProductId == "vm_loading_cegonha" && Version.TryParse(release.Version, out var cegonhaVersion) && cegonhaVersion >= new Version(1, 0, 3))
        {
            if (name.Equals("VM_CEGONHA_CABOS_V193_1.0.2_TESTE.scs", StringComparison.OrdinalIgnoreCase)) return size == 199910147L && hash.Equals("856E8BA5188036DC4D1AE657C59DD983983456F6B98A3B181826F33327EF7758", StringComparison.OrdinalIgnoreCase);
            if (name.Equals("ZZZ_VM_CEGONHA_BODY_V364_TESTE_NAO_PUBLICAR.scs", StringComparison.OrdinalIgnoreCase)) return size == 855475L && hash.Equals("BBD40381E81436D6479236CD3A1EE92780FCC27CD0C2C9CA82E95107A19CBB3D", StringComparison.OrdinalIgnoreCase);
        }
        // Every remaining case other than ETS2 collision ends here as unrecognized.
        if (game != "ETS2" || release.ProductId != "vm_collision") return false;
        if (name.Equals("HighlineCollision1.0.scs", StringComparison.OrdinalIgnoreCase)) return size == 180124992L && string.Equals(hash, "E376AADF47CFDA3D64DA5D826FB14DE26D0D1108B539237704D13251DCFB3735", StringComparison.OrdinalIgnoreCase);
        // Three separate size and hash pairs are accepted for this name; a match needs both values
        // from the same pair.
        return name.Equals("BauCollision1.0.scs", StringComparison.OrdinalIgnoreCase) && ((size == 38432745L && string.Equals(hash, "D6FC96556B419DF1EB4A25951B7679B191271E1F5F22E6905768ADF2C335EFD7", StringComparison.OrdinalIgnoreCase)) || (size == 31821036L && string.Equals(hash, "A3717BE75606EAC6BE31200CD848E69FD59CF67297E34C2199F63F2E045C34C3", StringComparison.OrdinalIgnoreCase)) || (size == 30308134L && string.Equals(hash, "E62BBD6F33F266A86F8E3DB7EC89656C713E9ABA05DCC1B17434B07A96570B07", StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Returns uppercase hex, and the read-only share mode blocks writers while the file is hashed.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
    /// <summary>
    /// Walks from the path up through its ancestors and throws at the first reparse point. The loop
    /// stops at the first directory that does not exist or after the root, whose Parent is null.
    /// </summary>
    private static void RequireSafeDirectory(string path)
    {
        var current = new DirectoryInfo(Path.GetFullPath(path));
        while (current is { Exists: true })
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("VMOD3_LEGACY_DIRECTORY_LINK_NOT_ALLOWED");
            current = current.Parent;
        }
    }
    /// <summary>
    /// Returns false only when nothing exists at the path. Links and directories throw, so callers
    /// never mistake them for absence or for a regular file.
    /// </summary>
    private static bool ExistsPlainFile(string file)
    {
        var info = new FileInfo(file);
        if (!info.Exists) return false;
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget != null || (info.Attributes & FileAttributes.Directory) != 0) throw new IOException("VMOD3_LEGACY_REPARSE_FILE_REFUSED");
        return true;
    }
    /// <summary>
    /// The directory is created before the check because RequireSafeDirectory does not examine a
    /// directory that does not exist.
    /// </summary>
    private void EnsureBackupRoot() { Directory.CreateDirectory(_root); RequireSafeDirectory(_root); }
    /// <summary>
    /// The pending journal sits beside its backup, for example X.scs.legacy.pending.json.
    /// </summary>
    private static string JournalPath(string backup) => backup + ".pending.json";
    /// <summary>
    /// The journal is written to a unique temp name and then moved in without overwrite, so it
    /// appears whole or not at all, and an existing journal makes the move throw. The finally
    /// removes the temp file when the move did not happen.
    /// </summary>
    private static void SaveRecord(string path, Record record)
    {
        var temp = path + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(record));
            File.Move(temp, path, false);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private static void RestoreExact(Record record)
    {
        if (!ExistsPlainFile(record.Backup))
        {
            // Commit may have observed a complete rename but an embedding process may be terminated
            // before the durable pending journal is deleted. Recognize only an exact destination;
            // an absent backup with mismatching bytes remains a hard recovery error.
            if (ExistsPlainFile(record.Original) && new FileInfo(record.Original).Length == record.Size && Hash(record.Original) == record.Hash) return;
            throw new IOException("VMOD3_LEGACY_BACKUP_MISSING");
        }
        // A size or hash mismatch leaves the backup in place and stops the restore.
        if (new FileInfo(record.Backup).Length != record.Size || Hash(record.Backup) != record.Hash) throw new System.Security.Cryptography.CryptographicException("VMOD3_LEGACY_BACKUP_CORRUPTED");
        // Something has reappeared at the original path, and it is never overwritten.
        if (ExistsPlainFile(record.Original)) throw new IOException("VMOD3_LEGACY_ROLLBACK_CONCURRENT_FILE");
        RequireSafeDirectory(Path.GetDirectoryName(record.Original)!);
        // This move has no overwrite flag, so it throws if the original appears between the check
        // above and here.
        File.Move(record.Backup, record.Original);
        // Rehashing after the move catches bytes that changed in transit.
        if (Hash(record.Original) != record.Hash) throw new System.Security.Cryptography.CryptographicException("VMOD3_LEGACY_RESTORE_MISMATCH");
    }

    /// <summary>
    /// For example, "A.scs.legacy.pending.json" becomes "A.scs.legacy.committed.json"; any other
    /// suffix throws.
    /// </summary>
    private static string CommittedJournalPath(string pending)
    {
        if (!pending.EndsWith(".pending.json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("VMOD3_LEGACY_JOURNAL_NAME_INVALID");
        return pending[..^".pending.json".Length] + ".committed.json";
    }

    /// <summary>
    /// Can be repeated after an interruption. An existing committed journal must describe the same
    /// move, compared field by field, and otherwise it throws. If none exists, one is written
    /// atomically. The pending journal is deleted only afterwards, so a rerun after a crash between
    /// these steps only deletes it.
    /// </summary>
    private static void CompleteCommittedJournal(string pending, Record record)
    {
        var committed = CommittedJournalPath(pending);
        if (File.Exists(committed))
        {
            var existing = System.Text.Json.JsonSerializer.Deserialize<Record>(File.ReadAllText(committed));
            if (existing == null || !existing.Committed || !string.Equals(existing.BatchId, record.BatchId, StringComparison.Ordinal)
                || !string.Equals(existing.Original, record.Original, StringComparison.OrdinalIgnoreCase) || !string.Equals(existing.Backup, record.Backup, StringComparison.OrdinalIgnoreCase)
                || existing.Hash != record.Hash || existing.Size != record.Size || existing.Product != record.Product || existing.Game != record.Game)
                throw new InvalidDataException("VMOD3_LEGACY_COMMIT_RECORD_CONFLICT");
        }
        else
        {
            // Sets the flag on the same Record instance held in _staged before it is serialized.
            record.Committed = true;
            var temp = committed + ".new-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(record));
                File.Move(temp, committed, false);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        if (File.Exists(pending)) File.Delete(pending);
    }

    /// <summary>
    /// Finishes batches whose Commit wrote an intent but did not finish. Batches whose members all
    /// lie in other mod directories are skipped, and a batch mixing this directory with others
    /// throws. Every backup is verified, with its original still absent, before any journal is
    /// completed. A batch is therefore completed as a whole or left untouched, and the intent is
    /// deleted last so an interrupted run repeats the work.
    /// </summary>
    private void RecoverCommitIntents(string modDirectory)
    {
        var normalized = Path.GetFullPath(modDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (var intent in Directory.GetFiles(_root, "vm3_batch_*.commit-intent.json", SearchOption.TopDirectoryOnly))
        {
            if (!ExistsPlainFile(intent)) throw new IOException("VMOD3_LEGACY_COMMIT_INTENT_LINKED");
            var name = Path.GetFileName(intent);
            // Strips the fixed prefix and suffix to get the batch id, which must be 32 hex digits.
            var batch = name["vm3_batch_".Length..^".commit-intent.json".Length];
            if (batch.Length != 32 || !batch.All(Uri.IsHexDigit)) throw new InvalidDataException("VMOD3_LEGACY_COMMIT_BATCH_INVALID");
            var members = System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(intent));
            // A batch lists from 1 to 64 journals, with no duplicates when case is ignored.
            if (members == null || members.Length == 0 || members.Length > 64 || members.Distinct(StringComparer.OrdinalIgnoreCase).Count() != members.Length) throw new InvalidDataException("VMOD3_LEGACY_COMMIT_MEMBERS_INVALID");
            var resolved = new List<(string Journal, Record Record)>();
            foreach (var member in members)
            {
                // Only a bare pending-journal file name is allowed, which keeps the combined path
                // inside the backup root.
                if (string.IsNullOrEmpty(member) || Path.GetFileName(member) != member || !member.EndsWith(".pending.json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("VMOD3_LEGACY_COMMIT_MEMBER_PATH_INVALID");
                var pending = Path.Combine(_root, member);
                var committed = CommittedJournalPath(pending);
                // The committed journal is preferred because an interrupted completion may already
                // have deleted the pending one.
                var source = File.Exists(committed) ? committed : pending;
                if (!ExistsPlainFile(source)) throw new IOException("VMOD3_LEGACY_COMMIT_MEMBER_MISSING");
                var record = System.Text.Json.JsonSerializer.Deserialize<Record>(File.ReadAllText(source));
                // The record must name a known legacy file, keep its backup directly in the root
                // with the .scs.legacy suffix, and carry a positive, bounded size and a 64-digit
                // hex hash.
                if (record == null || record.BatchId != batch || !JournalledNames(record).Contains(Path.GetFileName(record.Original), StringComparer.OrdinalIgnoreCase) || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(record.Backup)), _root, StringComparison.OrdinalIgnoreCase) || !record.Backup.EndsWith(".scs.legacy", StringComparison.OrdinalIgnoreCase) || record.Size <= 0 || record.Size > 17_179_869_184L || record.Hash.Length != 64 || !record.Hash.All(Uri.IsHexDigit)) throw new InvalidDataException("VMOD3_LEGACY_COMMIT_MEMBER_INVALID");
                resolved.Add((pending, record));
            }
            // True for each member whose original lies in the directory being recovered.
            var states = resolved.Select(x => string.Equals(Path.GetDirectoryName(Path.GetFullPath(x.Record.Original)), normalized, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (states.All(x => !x)) continue;
            if (states.Any(x => !x)) throw new InvalidDataException("VMOD3_LEGACY_COMMIT_CROSS_DIRECTORY");
            foreach (var x in resolved)
            {
                var record = x.Record;
                if (!ExistsPlainFile(record.Backup) || new FileInfo(record.Backup).Length != record.Size || !string.Equals(Hash(record.Backup), record.Hash, StringComparison.OrdinalIgnoreCase) || ExistsPlainFile(record.Original)) throw new System.Security.Cryptography.CryptographicException("VMOD3_LEGACY_COMMIT_BACKUP_INVALID");
            }
            foreach (var x in resolved) CompleteCommittedJournal(x.Journal, x.Record);
            File.Delete(intent);
        }
    }

    /// <summary>
    /// Commit intents are handled first, so interrupted commits become committed and lose their
    /// pending journals before the rollback loop, which would otherwise undo them. Journals staged
    /// by this instance, committed records and records for other directories are skipped. If
    /// RestoreExact throws, the journal stays for the next run.
    /// </summary>
    internal void RecoverPending(string modDirectory)
    {
        RequireSafeDirectory(modDirectory);
        if (!Directory.Exists(_root)) return;
        RequireSafeDirectory(_root);
        RecoverCommitIntents(modDirectory);
        foreach (var file in Directory.GetFiles(_root, "*.pending.json", SearchOption.TopDirectoryOnly))
        {
            if (_staged.Any(x => string.Equals(x.Journal, file, StringComparison.OrdinalIgnoreCase))) continue;
            if (!ExistsPlainFile(file)) throw new IOException("VMOD3_LEGACY_JOURNAL_LINKED");
            var record = System.Text.Json.JsonSerializer.Deserialize<Record>(File.ReadAllText(file));
            // The comparison trims only the primary separator from the mod directory before
            // comparing the original's parent path.
            if (record == null || record.Committed || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(record.Original)), Path.GetFullPath(modDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) continue;
            if (!JournalledNames(record).Contains(Path.GetFileName(record.Original), StringComparer.OrdinalIgnoreCase) || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(record.Backup)), _root, StringComparison.OrdinalIgnoreCase) || !record.Backup.EndsWith(".scs.legacy", StringComparison.OrdinalIgnoreCase) || record.Size <= 0 || record.Hash.Length != 64) throw new InvalidDataException("VMOD3_LEGACY_JOURNAL_INVALID");
            RestoreExact(record);
            // Deleted only after the file is back, so a failed restore is retried later.
            File.Delete(file);
        }
    }
    /// <summary>
    /// Accepts only an authorized, protected vmod3 release whose game variant equals the game.
    /// </summary>
    internal void Stage(ModFile approved, string game, string modDirectory, bool authorized)
    {
        if (_disposed || _committed) throw new InvalidOperationException("VMOD3_LEGACY_TX_CLOSED");
        if (!authorized || approved == null || !approved.Protected || approved.DeliveryType != "vmod3-protected" || string.IsNullOrWhiteSpace(approved.ArtifactId) || (game != "ETS2" && game != "ATS") || !string.Equals(approved.GameVariant, game, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("VMOD3_LEGACY_AUTHORIZATION_REQUIRED");
        if (approved.ProductId == "vm_collision")
        {
            if (game != "ATS" && game != "ETS2" || !VMGuardLauncher.Vm3CollisionBundlePolicy.IsOfficialNativeComponent(approved)) throw new UnauthorizedAccessException("VMOD3_COLLISION_UNVERIFIED_LEGACY_COMPONENT");
        }
        // A valid size and a 64-digit hex SHA-256 are needed because recognition and journals
        // compare against them.
        if (approved.Size <= 0 || approved.Sha256.Length != 64 || !approved.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("VMOD3_LEGACY_RELEASE_MANIFEST_INVALID");
        RequireSafeDirectory(modDirectory);
        if (!Directory.Exists(modDirectory)) throw new DirectoryNotFoundException("VMOD3_LEGACY_MOD_DIR_MISSING");
        // Earlier leftovers are resolved before scanning, so a stale journal cannot clash with the
        // new moves.
        RecoverPending(modDirectory);
        var names = game == "ATS" && approved.ProductId == "vm_collision" ? new[] { AtsLegacyName(approved.ArtifactId) } : OldNames(approved.ProductId);
        // Nothing to migrate, either from an unknown product or from an unmapped ATS artifact.
        if (names.Count == 0 || names.Any(string.IsNullOrEmpty)) return;
        foreach (var name in names)
        {
            var original = Path.Combine(Path.GetFullPath(modDirectory), name);
            // Absent names are skipped; a link under a known name throws through ExistsPlainFile.
            if (!ExistsPlainFile(original)) continue;
            var info = new FileInfo(original);
            var hash = Hash(original);
            // An unrecognized file aborts staging. Files staged earlier in this loop stay in
            // _staged for Dispose to roll back.
            if (!IsRecognizedLegacyArchive(approved, game, name, info.Length, hash)) throw new InvalidDataException("VMOD3_LEGACY_VERSION_CONFLICT");
            EnsureBackupRoot();
            // For example, game "ATS" and product "vm_collision" give "ATS_vm_collision_<32
            // hex>.scs.legacy" in the root.
            var backup = Path.Combine(_root, game + "_" + approved.ProductId + "_" + Guid.NewGuid().ToString("N") + ".scs.legacy");
            var record = new Record { Original = original, Backup = backup, Hash = hash.ToUpperInvariant(), Size = info.Length, Game = game, Product = approved.ProductId, Committed = false, BatchId = _batchId };
            var recordPath = JournalPath(backup);
            // The journal is written before the move, so a crash after the move still leaves a
            // record that RecoverPending can restore from.
            SaveRecord(recordPath, record);
            try
            {
                File.Move(original, backup, false);
                // The bytes are verified at the backup location before the move counts as staged.
                if (!ExistsPlainFile(backup) || new FileInfo(backup).Length != record.Size || !string.Equals(Hash(backup), record.Hash, StringComparison.OrdinalIgnoreCase)) throw new System.Security.Cryptography.CryptographicException("VMOD3_LEGACY_MIGRATED_BACKUP_INVALID");
                _staged.Add((recordPath, record));
            }
            catch
            {
                // Moves the file back only if the move happened and nothing has replaced the
                // original, then drops the journal and rethrows.
                if (File.Exists(backup) && !File.Exists(original)) RestoreExact(record);
                if (File.Exists(recordPath)) File.Delete(recordPath);
                throw;
            }
        }
    }
    /// <summary>
    /// Every backup is re-verified before anything is written, so a failing check leaves the
    /// transaction open for Dispose to roll back.
    /// </summary>
    internal void Commit()
    {
        if (_disposed || _committed) throw new InvalidOperationException("VMOD3_LEGACY_TX_CLOSED");
        foreach (var item in _staged)
        {
            var record = item.Record;
            if (!ExistsPlainFile(record.Backup) || new FileInfo(record.Backup).Length != record.Size || !string.Equals(Hash(record.Backup), record.Hash, StringComparison.OrdinalIgnoreCase) || File.Exists(record.Original))
                throw new IOException("VMOD3_LEGACY_COMMIT_INTEGRITY_FAILED");
        }
        // Nothing was staged, so the transaction closes without writing an intent.
        if (_staged.Count == 0)
        {
            _committed = true;
            return;
        }
        var journals = _staged.Select(x => Path.GetFileName(x.Journal)).ToArray();
        var intent = BatchCommitIntent;
        var temp = intent + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            // Once this intent exists, recovery completes the batch instead of rolling it back.
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(journals));
            File.Move(temp, intent, false);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // Set before completion, so if completing a journal throws, Dispose will not roll back.
        // The intent stays and RecoverCommitIntents finishes the batch later.
        _committed = true;
        foreach (var item in _staged)
        {
            // The pending journal is deleted only after the committed journal has been written.
            CompleteCommittedJournal(item.Journal, item.Record);
        }
        // Removed only after every member has a committed journal.
        File.Delete(intent);
    }
    /// <summary>
    /// Rolls back only an uncommitted transaction, and a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_committed) return;
        Exception? failure = null;
        // Restores in reverse staging order and keeps going after a failure. Journals of failed
        // items remain, and the first error is rethrown wrapped after the loop.
        for (var i = _staged.Count - 1; i >= 0; i--)
        {
            var pending = _staged[i].Journal;
            var record = _staged[i].Record;
            try
            {
                RestoreExact(record);
                if (File.Exists(pending)) File.Delete(pending);
            }
            catch (Exception ex) { failure ??= ex; }
        }
        if (failure != null) throw new IOException("VMOD3_LEGACY_ROLLBACK_INCOMPLETE", failure);
    }
}
