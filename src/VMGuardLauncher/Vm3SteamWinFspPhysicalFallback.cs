/*
 * Stages an authorized mod archive as a plain file in a game's mod folder and removes it again,
 * keeping a JSON journal per archive so that an interrupted stage can be undone later. The
 * constructor checks the folder layout and takes an exclusive per-game lock file. Stage refuses to
 * run while an old journal exists for the same artifact, so RecoverPending is the way to clear
 * leftovers first. Dispose deletes whatever this instance staged, unless HandOffToWatchdog ran
 * first, which keeps the files and only releases the lock. A separate static helper decides which
 * exceptions permit this fallback at all.
 */
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BriteRen;
using BriteRen.Vmod3;
using System.ComponentModel;
using System.Windows;


namespace VMGuardLauncher
{
    // Physical-only fallback transaction. The private protected game-mod session
    // remains fail-closed; this only stages the same logical archive presentation
    // with the same SHA/size after fresh server/local/runtime authorization when
    // WinFsp cannot provide a kernel-visible mount because the user declines UAC.
    internal sealed class VmSteamPhysicalFallbackTransaction : IDisposable
    {
        /// <summary>
        /// Journal contents. Validate rechecks every field after reading, so a journal only leads
        /// Cleanup to the target and temp paths derived from its own artifact and stage id.
        /// </summary>
        private sealed class Record
        {
            public int Schema { get; set; } = 1;
            public string Game { get; set; } = "";
            public string Artifact { get; set; } = "";
            public string Release { get; set; } = "";
            public string StageId { get; set; } = "";
            public string Target { get; set; } = "";
            public string Temp { get; set; } = "";
            public string Sha256 { get; set; } = "";
            public long Size { get; set; }
        }
        /// <summary>
        /// Artifact and release ids are 6 to 100 ASCII letters, digits, underscores or hyphens. \A
        /// and \z anchor the whole string, so a trailing newline fails.
        /// </summary>
        private static readonly Regex ArtifactPattern = new("\\A[a-zA-Z0-9_-]{6,100}\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches the Guid.ToString("N") stage ids that Stage creates: 32 lowercase hex digits.
        /// </summary>
        private static readonly Regex Hex32 = new("\\A[0-9a-f]{32}\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private readonly string _game;
        private readonly string _modDir;
        private readonly string _root;
        /// <summary>
        /// Held open with FileShare.None until Dispose or HandOffToWatchdog, so a second instance
        /// for the same game and root fails in its constructor.
        /// </summary>
        private readonly FileStream _lock;
        /// <summary>
        /// Journal path and record for each archive this instance staged; Dispose walks the list in
        /// reverse.
        /// </summary>
        private readonly List<(string Journal, Record Record)> _active = new();
        private bool _disposed;
        /// <summary>
        /// 8 GiB upper bound, applied both to the package source and to the Size read back from a
        /// journal.
        /// </summary>
        private const long MaxSourceBytes = 8L * 1024L * 1024L * 1024L;

        internal VmSteamPhysicalFallbackTransaction(string game, string modDir, string? rootOverride = null)
        {
            if (game != "ETS2" && game != "ATS") throw new InvalidDataException("VMG_PHYSICAL_GAME_UNKNOWN");
            _game = game;
            // Trailing separators are trimmed so GetFileName yields the last segment and the
            // prefix test in Stage, which appends exactly one separator, lines up.
            _modDir = Path.GetFullPath(modDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(_modDir) || !string.Equals(Path.GetFileName(_modDir), "mod", StringComparison.OrdinalIgnoreCase))
                throw new DirectoryNotFoundException("VMG_PHYSICAL_GAME_MOD_DIR_INVALID");
            // The mod folder's parent must carry the expected game folder name, and the mod folder
            // itself may not be a reparse point.
            var parent = Path.GetFileName(Path.GetDirectoryName(_modDir));
            var expected = game == "ETS2" ? "Euro Truck Simulator 2" : "American Truck Simulator";
            if (!string.Equals(parent, expected, StringComparison.OrdinalIgnoreCase) ||
                (File.GetAttributes(_modDir) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("VMG_PHYSICAL_GAME_MOD_DIR_INVALID");
            _root = Path.GetFullPath(rootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriteRen-BR", "steam-physical-fallback"));
            Directory.CreateDirectory(_root);
            // Checked after CreateDirectory, so an already existing junction or link at the
            // journal root is refused rather than followed.
            if ((File.GetAttributes(_root) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("VMG_PHYSICAL_JOURNAL_REDIRECTED");
            _lock = new FileStream(Path.Combine(_root, "vmg_physical_" + game.ToLowerInvariant() + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Also reports true for an entry that neither Exists call reports but that has a link
        /// target, so such a leftover still counts as occupying the path.
        /// </summary>
        private static bool AnyFile(string path)
        {
            if (File.Exists(path) || Directory.Exists(path)) return true;
            try { return new FileInfo(path).LinkTarget != null; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
        }
        /// <summary>
        /// Returns false when nothing is there and true for a plain file. It throws for a
        /// directory, reparse point or link, so a caller stops instead of hashing or deleting
        /// through it.
        /// </summary>
        private static bool RegularFile(string path)
        {
            if (!AnyFile(path)) return false;
            var info = new FileInfo(path);
            if (info.Attributes.HasFlag(FileAttributes.Directory) ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                info.LinkTarget != null)
                throw new IOException("VMG_PHYSICAL_REDIRECTED_FILE");
            return true;
        }
        /// <summary>
        /// Returns uppercase hex, so every caller compares digests ignoring case.
        /// </summary>
        private static string Digest(string path)
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Convert.ToHexString(SHA256.HashData(s));
        }
        /// <summary>
        /// Accepts a fixed eight-byte header whose fifth byte is 1 or 2, or a ZIP archive with 1 to
        /// 100,000 entries. After backslashes become slashes, no entry may be rooted, contain a
        /// ".." segment or a colon. A short read, any other header, or a ZIP that fails to parse
        /// returns false instead of throwing.
        /// </summary>
        private static bool IsSupportedScs(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> h = stackalloc byte[8];
            if (stream.Read(h) != 8) return false;
            var plainHeader = h[0] == 0x53 && h[1] == 0x43 && h[2] == 0x53 && h[3] == 0x23 &&
                              (h[4] == 1 || h[4] == 2) && h[5] == 0 && h[6] == 0 && h[7] == 0;
            if (plainHeader) return true;
            var zipHeader = h[0] == 0x50 && h[1] == 0x4b && h[2] == 0x03 && h[3] == 0x04;
            if (!zipHeader)
                return false;
            try
            {
                using var zip = ZipFile.OpenRead(path);
                if (zip.Entries.Count == 0 || zip.Entries.Count > 100_000) return false;
                foreach (var entry in zip.Entries)
                {
                    var name = entry.FullName.Replace('\\', '/');
                    if (name.StartsWith('/') ||
                        name.Split('/').Any(part => part == "..") ||
                        name.Contains(':'))
                        return false;
                }
                return true;
            }
            catch (InvalidDataException) { return false; }
            catch (NotSupportedException) { return false; }
        }
        /// <summary>
        /// Test builds are rejected by substring first. The artifact id must then carry the prefix
        /// tied to its product id, and unknown products return false. vm_loading excludes the
        /// cegonha prefix, so those artifacts pass only under vm_loading_cegonha. Example: product
        /// vm_collision with artifact highline_collision_abc passes.
        /// </summary>
        private static bool IsCurrentCommercialArtifact(Vm3OwnedPackage p)
        {
            var a = p.ArtifactId ?? "";
            if (a.Contains("_qa_", StringComparison.OrdinalIgnoreCase) ||
                a.Contains("_debug", StringComparison.OrdinalIgnoreCase) ||
                a.EndsWith("_test", StringComparison.OrdinalIgnoreCase))
                return false;
            return p.ProductId switch
            {
                "vm_loading" => a.StartsWith("vm_loading_", StringComparison.OrdinalIgnoreCase) &&
                                !a.StartsWith("vm_loading_cegonha_", StringComparison.OrdinalIgnoreCase),
                "vm_loading_cegonha" => a.StartsWith("vm_loading_cegonha_", StringComparison.OrdinalIgnoreCase),
                "vm_collision" => a.StartsWith("vm_collision_", StringComparison.OrdinalIgnoreCase) ||
                                  a.StartsWith("highline_collision_", StringComparison.OrdinalIgnoreCase),
                "vm_sider" => a.StartsWith("vm_sider_ets2_", StringComparison.OrdinalIgnoreCase) && p.Game == "ETS2",
                "vm_cacamba" => a.StartsWith("vm_cacamba_ets2_", StringComparison.OrdinalIgnoreCase) && p.Game == "ETS2",
                _ => false
            };
        }
        /// <summary>
        /// One journal per game and artifact, e.g. ETS2_vm_loading_01.pending.json. Its presence
        /// blocks a new Stage of that artifact.
        /// </summary>
        private string Journal(string artifact) =>
            Path.Combine(_root, _game + "_" + artifact.ToLowerInvariant() + ".pending.json");
        /// <summary>
        /// Example: artifact Vm_Loading_01 becomes zz_vm3_vm_loading_01.scs. The pattern check also
        /// keeps path separators and dots out of the file name.
        /// </summary>
        private string Name(string artifact)
        {
            if (!ArtifactPattern.IsMatch(artifact)) throw new InvalidDataException("VMG_PHYSICAL_ARTIFACT_INVALID");
            var name = "zz_vm3_" + artifact.ToLowerInvariant() + ".scs";
            if (name.Length > 140) throw new InvalidDataException("VMG_PHYSICAL_ARTIFACT_TOO_LONG");
            return name;
        }
        private string Target(string artifact) => Path.Combine(_modDir, Name(artifact));
        /// <summary>
        /// Checks schema, game, size range, id formats and a 64-digit hex hash. It then rebuilds
        /// the target, temp and journal paths from the artifact and stage id and requires the
        /// recorded ones to match, ignoring case. Returns the same record so callers can chain it.
        /// </summary>
        private Record Validate(Record rec, string journal)
        {
            if (rec == null || rec.Schema != 1 || rec.Game != _game || rec.Size < 8 || rec.Size > MaxSourceBytes ||
                !ArtifactPattern.IsMatch(rec.Artifact) || !ArtifactPattern.IsMatch(rec.Release) ||
                !Hex32.IsMatch(rec.StageId) || rec.Sha256.Length != 64 || !rec.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("VMG_PHYSICAL_JOURNAL_INVALID");
            var expectedTarget = Target(rec.Artifact);
            // The temp file is a hidden-style name in the mod folder itself, e.g.
            // .zz_vm3_x.scs.<stageId>.tmp, so the final move stays within one directory.
            var expectedTemp = Path.Combine(_modDir, "." + Name(rec.Artifact) + "." + rec.StageId + ".tmp");
            if (!Path.GetFullPath(rec.Target).Equals(expectedTarget, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFullPath(rec.Temp).Equals(expectedTemp, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFullPath(journal).Equals(Journal(rec.Artifact), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("VMG_PHYSICAL_JOURNAL_PATH_INVALID");
            return rec;
        }
        /// <summary>
        /// Undoes one stage and refuses while the game runs. The target is deleted only if its size
        /// and hash still match the record; otherwise it throws and leaves the file. The temp file
        /// goes next and the journal last, so any earlier failure leaves the journal for a later
        /// retry.
        /// </summary>
        private void Cleanup(Record record, string journal)
        {
            Validate(record, journal);
            if (VmGameRouting.IsGameRunning(_game)) throw new InvalidOperationException("VMG_PHYSICAL_GAME_RUNNING");
            if (RegularFile(record.Target))
            {
                if (new FileInfo(record.Target).Length != record.Size || !Digest(record.Target).Equals(record.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("VMG_PHYSICAL_MOD_CHANGED_PRESERVED");
                File.Delete(record.Target);
            }
            if (RegularFile(record.Temp)) File.Delete(record.Temp);
            if (File.Exists(journal)) File.Delete(journal);
        }
        /// <summary>
        /// Cleans every journal of this game in the root and returns the count, zero when none
        /// exist. The first invalid journal or failed cleanup stops the loop by throwing. A journal
        /// holding JSON null fails Validate.
        /// </summary>
        internal int RecoverPending()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(VmSteamPhysicalFallbackTransaction));
            if (VmGameRouting.IsGameRunning(_game)) throw new InvalidOperationException("VMG_PHYSICAL_GAME_RUNNING");
            int recovered = 0;
            foreach (var journal in Directory.EnumerateFiles(_root, _game + "_*.pending.json", SearchOption.TopDirectoryOnly))
            {
                // The 4096-byte cap bounds what is read and parsed from a journal.
                if (!RegularFile(journal) || new FileInfo(journal).Length > 4096)
                    throw new InvalidDataException("VMG_PHYSICAL_JOURNAL_INVALID");
                var rec = Validate(JsonSerializer.Deserialize<Record>(File.ReadAllText(journal))!, journal);
                Cleanup(rec, journal);
                recovered++;
            }
            return recovered;
        }
        internal string Stage(Vm3OwnedPackage package, string authorizedArchive)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(VmSteamPhysicalFallbackTransaction));
            // Fresh authorization: the package must be for this game, pass the release check and
            // be a current commercial artifact, and the game must not be running.
            if (package.Game != _game || !Vm3ProtectionReview.ValidRelease(package) || !IsCurrentCommercialArtifact(package) ||
                VmGameRouting.IsGameRunning(_game))
                throw new UnauthorizedAccessException("VMG_PHYSICAL_FRESH_AUTH_REQUIRED");
            var target = Target(package.ArtifactId);
            var expectedName = Name(package.ArtifactId);
            // The physical file must carry the same name the protected session would present, so
            // the game sees one logical archive either way.
            var logicalName = WorkerProtectedSessionController.LogicalPresentationName(package.ToModFile());
            if (!string.Equals(expectedName, logicalName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("VMG_PHYSICAL_NAME_NOT_CANONICAL");
            if (!RegularFile(authorizedArchive)) throw new FileNotFoundException("VMG_PHYSICAL_AUTHORIZED_SOURCE_MISSING");
            var source = Path.GetFullPath(authorizedArchive);
            // A source already inside the mod folder is refused, since it would otherwise be
            // copied alongside itself.
            if (source.StartsWith(_modDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("VMG_PHYSICAL_SOURCE_IN_GAME_FOLDER");
            // Size and SHA-256 of the source must equal the package's values before anything is
            // written.
            if (new FileInfo(source).Length != package.SourceSize || package.SourceSize < 8 || package.SourceSize > MaxSourceBytes ||
                !Digest(source).Equals(package.SourceHash, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("VMG_PHYSICAL_SOURCE_HASH_MISMATCH");
            if (!IsSupportedScs(source)) throw new InvalidDataException("VMG_PHYSICAL_SOURCE_FORMAT_INVALID");
            if (AnyFile(target)) throw new IOException("VMG_PHYSICAL_PRESENTATION_ALREADY_OCCUPIED");
            var journal = Journal(package.ArtifactId);
            if (AnyFile(journal)) throw new IOException("VMG_PHYSICAL_OLD_JOURNAL_REQUIRES_RECOVERY");
            var stageId = Guid.NewGuid().ToString("N");
            var record = new Record
            {
                Game = _game, Artifact = package.ArtifactId, Release = package.ReleaseId,
                StageId = stageId, Target = target,
                Temp = Path.Combine(_modDir, "." + expectedName + "." + stageId + ".tmp"),
                Sha256 = package.SourceHash.ToUpperInvariant(), Size = package.SourceSize
            };
            // The new record is validated before it is written, so a journal that recovery would
            // reject is never created.
            Validate(record, journal);
            // The journal is written under a temp name and moved into place without overwrite. A
            // reader therefore sees either no journal or a complete one, and a racing journal
            // makes the move throw.
            var journalTemp = journal + ".new_" + stageId;
            try
            {
                File.WriteAllText(journalTemp, JsonSerializer.Serialize(record));
                File.Move(journalTemp, journal, false);
                using (var fin = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var fout = new FileStream(record.Temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fin.CopyTo(fout, 1024 * 1024);
                    // Flush(true) pushes the copy to disk before it is re-hashed below.
                    fout.Flush(true);
                }
                if (new FileInfo(record.Temp).Length != record.Size || !Digest(record.Temp).Equals(record.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("VMG_PHYSICAL_STAGE_HASH_MISMATCH");
                // Rechecked just before the move, and the move itself does not overwrite, so an
                // archive that appeared meanwhile is never replaced.
                if (AnyFile(record.Target)) throw new IOException("VMG_PHYSICAL_PRESENTATION_ALREADY_OCCUPIED");
                File.Move(record.Temp, record.Target, false);
                // The hash is verified a third time at the final path, after the move.
                if (!RegularFile(record.Target) || new FileInfo(record.Target).Length != record.Size ||
                    !Digest(record.Target).Equals(record.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("VMG_PHYSICAL_TARGET_HASH_MISMATCH");
                // Only fully verified archives are recorded for Dispose to remove.
                _active.Add((journal, record));
                return record.Target;
            }
            catch
            {
                // Rolls back this stage. An IOException from rollback is swallowed so the original
                // error is rethrown, and a rollback that leaves files keeps the journal for
                // RecoverPending.
                try { Cleanup(record, journal); } catch (IOException) { }
                throw;
            }
            finally
            {
                // Removes the journal temp file when the move into place never happened.
                if (File.Exists(journalTemp)) File.Delete(journalTemp);
            }
        }
        /// <summary>
        /// Finishes without removing anything: staged files and journals stay, the list is cleared
        /// and the lock released, and the later Dispose returns at once. At least one archive must
        /// have been staged.
        /// </summary>
        internal void HandOffToWatchdog()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(VmSteamPhysicalFallbackTransaction));
            if (_active.Count == 0) throw new InvalidOperationException("VMG_SESSION_HAS_NO_STAGED_MODS");
            _active.Clear();
            _disposed = true;
            _lock.Dispose();
        }
        /// <summary>
        /// Cleans staged archives newest first and keeps going past failures, remembering only the
        /// first. The lock is released in finally, then the first failure is thrown wrapped.
        /// _disposed is set up front, so a second Dispose does not retry and leftovers wait for
        /// RecoverPending.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Exception? failure = null;
            try
            {
                for (int i = _active.Count - 1; i >= 0; i--)
                {
                    var (journal, rec) = _active[i];
                    try { Cleanup(rec, journal); }
                    catch (Exception ex) { failure ??= ex; }
                }
            }
            finally
            {
                _lock.Dispose();
            }
            if (failure != null)
                throw new IOException("VMG_PHYSICAL_CLEANUP_PENDING", failure);
        }
    }

    // Classifies failures before choosing the physical fallback. Hash and
    // protocol errors never fall back to the physical source.
    internal static class VmSteamWinFspPhysicalRecovery
    {
        /// <summary>
        /// IOException and its subclasses, such as file-not-found, and HttpRequestException allow
        /// the fallback. An InvalidOperationException allows it only with the two install codes, so
        /// the hash, download and admin codes raised by the installer helper return false. So does
        /// ObjectDisposedException, which derives from InvalidOperationException.
        /// </summary>
        internal static bool CanUsePhysicalSource(Exception ex) => ex switch
        {
            InvalidDataException or CryptographicException => false,
            IOException => true,
            HttpRequestException => true,
            // Access denied, elevation required and a declined UAC prompt are recoverable.
            Win32Exception w when w.NativeErrorCode is 5 or 740 or 1223 => true,
            Win32Exception => false,
            InvalidOperationException io when io.Message is "VMOD3_WINFSP_INSTALL_REQUIRED" or "VMOD3_WINFSP_INSTALL_FAILED" => true,
            InvalidOperationException => false,
            _ => false
        };
    }
}
