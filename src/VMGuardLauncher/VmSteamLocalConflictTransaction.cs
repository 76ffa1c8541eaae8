/*
 * Moves a known conflicting local mod file out of the game's mod folder into a backup folder, and
 * writes a JSON journal first so the move can be undone even if this object is never disposed. The
 * constructor checks the paths and holds an exclusive per-game lock file for the object's
 * lifetime. Stage writes the journal, moves the file and verifies its size and SHA-256, then
 * remembers the entry. Dispose restores those entries, and RecoverPending restores journals left
 * by earlier runs; both go through Validate and RestoreVerified.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace VMGuardLauncher;
internal sealed class VmSteamLocalConflictTransaction:IDisposable {
 /// <summary>
 /// Journal entry: the original path, the backup path, and the size and hash the backup must still
 /// match when it is restored.
 /// </summary>
 sealed class Record{public string Original{get;set;}="";public string Backup{get;set;}="";public string Sha256{get;set;}="";public long Size{get;set;}
  public string Game{get;set;}="";public string Product{get;set;}="";}
 /// <summary>
 /// Only two ETS2 products map to a file name; ATS or any other pair yields null, so Stage and
 /// RecoverPending skip it.
 /// </summary>
 internal static string? KnownFile(string game,string product)=>game=="ETS2" && product=="vm_loading"?"BauDinamico1.2.scs":game=="ETS2" && product=="vm_loading_cegonha"?"CegonhaDinamica1.0.scs":null;
 /// <summary>
 /// _active holds only entries this instance staged and verified; Dispose restores exactly these.
 /// </summary>
 private readonly string _root,_modDir,_game;private readonly FileStream _lock;private readonly System.Collections.Generic.List<(string Journal,Record Record)> _active=new();
 bool _disposed;
 internal VmSteamLocalConflictTransaction(string game,string modDir,string? rootOverride=null){
  if(game!="ETS2" && game!="ATS") throw new InvalidDataException("VMG_CONFLICT_GAME_INVALID");
  // Trailing separators are trimmed so Path.Combine results match the full-path comparison in
  // Validate.
  _game=game;_modDir=Path.GetFullPath(modDir).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  if(!Directory.Exists(_modDir))throw new DirectoryNotFoundException("VMG_CONFLICT_MOD_DIR_MISSING");
  if((File.GetAttributes(_modDir)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMG_CONFLICT_MOD_DIR_REDIRECTED");
  _root=Path.GetFullPath(rootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BriteRen-BR","steam-conflict-backups"));
  Directory.CreateDirectory(_root);if((File.GetAttributes(_root)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMG_CONFLICT_BACKUP_ROOT_REDIRECTED");
  // FileShare.None makes a second transaction for the same game and root fail here with an
  // IOException until this one is disposed.
  _lock=new FileStream(Path.Combine(_root,"steam_conflict_"+game.ToLowerInvariant()+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
 }
 /// <summary>
 /// Returns false when nothing exists and true for a plain file, but throws for reparse points or
 /// link targets rather than following them.
 /// </summary>
 static bool RegularFile(string path){if(!File.Exists(path))return false;var i=new FileInfo(path);if((i.Attributes&FileAttributes.ReparsePoint)!=0||i.LinkTarget!=null||(i.Attributes&FileAttributes.Directory)!=0)throw new IOException("VMG_CONFLICT_LINKED_FILE_REFUSED");return true;}
 /// <summary>
 /// Produces uppercase hex, the same form Stage stores in the journal.
 /// </summary>
 static string Hash(string path){using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return Convert.ToHexString(SHA256.HashData(s));}
 string Journal(string product)=>Path.Combine(_root,_game+"_"+product+".pending.json");
 Record Validate(Record? record,string filename){
  // Size must be 1 byte to 8 GiB and the hash 64 hex digits, and the product must map to the file
  // being checked, so a journal cannot redirect restoration to another file.
  if(record==null||KnownFile(record.Game,record.Product)!=filename||record.Game!=_game||record.Size<1||record.Size>8L*1024*1024*1024||record.Sha256.Length!=64||!record.Sha256.All(Uri.IsHexDigit))throw new InvalidDataException("VMG_CONFLICT_JOURNAL_INVALID");
  var expected=Path.Combine(_modDir,filename);if(!Path.GetFullPath(record.Original).Equals(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("VMG_CONFLICT_ORIGINAL_INVALID");
  // The backup must sit directly in the root, with the game_product_ prefix and the suffix that
  // Stage generates.
  var backup=Path.GetFullPath(record.Backup);if(!Path.GetDirectoryName(backup)!.Equals(_root,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(backup).StartsWith(_game+"_"+record.Product+"_",StringComparison.Ordinal)||!backup.EndsWith(".scs.local-backup",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("VMG_CONFLICT_BACKUP_PATH_INVALID");
  return record;
 }
 static void RestoreVerified(Record record){
  bool hadBackup=RegularFile(record.Backup),hadOriginal=RegularFile(record.Original);
  // A missing backup counts as already restored when the original matches the recorded size and
  // hash, which covers a stage interrupted before or after its move.
  if(!hadBackup){if(hadOriginal && new FileInfo(record.Original).Length==record.Size && Hash(record.Original)==record.Sha256)return;throw new IOException("VMG_CONFLICT_BACKUP_MISSING");}
  if(new FileInfo(record.Backup).Length!=record.Size || !Hash(record.Backup).Equals(record.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_CONFLICT_BACKUP_TAMPERED");
  // An original that reappeared is never overwritten; the backup and the journal stay for a later
  // attempt.
  if(hadOriginal)throw new IOException("VMG_CONFLICT_ORIGINAL_ALREADY_EXISTS");
  File.Move(record.Backup,record.Original,overwrite:false);
  if(!RegularFile(record.Original)||new FileInfo(record.Original).Length!=record.Size||!Hash(record.Original).Equals(record.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_CONFLICT_RESTORE_INVALID");
 }
 /// <summary>
 /// Returns how many journals were restored; the first failure throws and leaves that journal and
 /// any later ones in place.
 /// </summary>
 internal int RecoverPending(){
  if(BriteRen.VmGameRouting.IsGameRunning(_game))throw new InvalidOperationException("VMG_CONFLICT_GAME_RUNNING");
  int n=0;foreach(var product in new[]{"vm_loading","vm_loading_cegonha"}){var filename=KnownFile(_game,product);if(filename==null)continue;var j=Journal(product);if(!RegularFile(j))continue;
   // The journal is deleted only after a verified restore.
   RestoreVerified(Validate(JsonSerializer.Deserialize<Record>(File.ReadAllText(j)),filename));File.Delete(j);n++;}
  return n;
 }
 /// <summary>
 /// Returns true only when a file was moved aside. It returns false when there is no known file
 /// name, no file, or the file already matches the package source.
 /// </summary>
 internal bool Stage(Vm3OwnedPackage pkg,string cachedPackage){
  if(_disposed)throw new ObjectDisposedException(nameof(VmSteamLocalConflictTransaction));
  if(pkg.Game!=_game || !Vm3ProtectionReview.ValidRelease(pkg) || !File.Exists(cachedPackage) || BriteRen.VmGameRouting.IsGameRunning(_game)) throw new UnauthorizedAccessException("VMG_CONFLICT_FRESH_AUTH_REQUIRED");
  var filename=KnownFile(_game,pkg.ProductId);if(filename==null)return false;var target=Path.Combine(_modDir,filename);if(!RegularFile(target))return false;
  var info=new FileInfo(target);if(info.Length<1 || info.Length>8L*1024*1024*1024)throw new InvalidDataException("VMG_CONFLICT_FILE_SIZE_INVALID");var hash=Hash(target);
  // A file whose length equals SourceSize and whose hash equals SourceHash is left in place and
  // causes no staging.
  if(info.Length==pkg.SourceSize && hash.Equals(pkg.SourceHash,StringComparison.OrdinalIgnoreCase))return false;
  // A leftover journal means an earlier stage was never restored, so RecoverPending must run
  // first.
  var journal=Journal(pkg.ProductId);if(File.Exists(journal))throw new IOException("VMG_CONFLICT_UNRECOVERED_JOURNAL");
  var record=new Record{Original=target,Backup=Path.Combine(_root,_game+"_"+pkg.ProductId+"_"+Guid.NewGuid().ToString("N")+".scs.local-backup"),Sha256=hash,Size=info.Length,Game=_game,Product=pkg.ProductId};
  // Both paths must share a volume root, so the move stays on one volume.
  Validate(record,filename);if(!Path.GetPathRoot(target)!.Equals(Path.GetPathRoot(record.Backup),StringComparison.OrdinalIgnoreCase))throw new IOException("VMG_CONFLICT_DIFFERENT_VOLUMES");
  var temporary=journal+".new-"+Guid.NewGuid().ToString("N");
  try{
   // Writing to a temporary name and then moving without overwrite leaves the journal either
   // complete or absent.
   File.WriteAllText(temporary,JsonSerializer.Serialize(record));File.Move(temporary,journal,overwrite:false);
   // The journal exists before the move, so an interruption between the two steps still leaves a
   // record that RecoverPending can act on.
   File.Move(target,record.Backup,overwrite:false);
   if(!RegularFile(record.Backup)||new FileInfo(record.Backup).Length!=record.Size||!Hash(record.Backup).Equals(record.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_CONFLICT_STAGE_MISMATCH");
   _active.Add((journal,record));
   return true;
  }catch{RestoreVerified(record);if(File.Exists(journal))File.Delete(journal);throw;}
  finally{if(File.Exists(temporary))File.Delete(temporary);}
 }
 public void Dispose(){
  if(_disposed)return;_disposed=true;Exception? first=null;
  try{
   // Entries are restored newest first, and each failure is caught so the rest still run; a failed
   // entry keeps its journal.
   for(int i=_active.Count-1;i>=0;i--){var item=_active[i];try{RestoreVerified(item.Record);File.Delete(item.Journal);}catch(Exception ex){first??=ex;}}
  }finally{_lock.Dispose();}
  // The lock is already released; only the first failure is reported, as the inner exception.
  if(first!=null)throw new IOException("VMG_CONFLICT_RESTORE_DEFERRED",first);
 }
}
