/*
 * Checks and installs a fixed set of native files into a game's binary folder, with each file
 * pinned to a SHA-256 hash. Assets holds the relative paths and hashes, and NativeAssetsForGame
 * swaps in a separate hash for one DLL when the game is ATS. Transaction.Ensure refuses to run
 * while the game is running, checks a bundled zip manifest against those hashes, then stages,
 * verifies and moves each missing file into place while recording what it created. Commit writes a
 * JSON record of the created files and turns off rollback; disposing without Commit deletes them
 * again.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.IO.Compression; using System.Security.Cryptography; using System.Text.Json;
using BriteRen; namespace VMGuardLauncher;
internal static class VmCollisionOwnerNativeGraphicsQa {
 
 /// <summary>
 /// Returns the shared list without the ATS override, so its guerra DLL entry always carries the
 /// ETS2 hash.
 /// </summary>
 internal static IReadOnlyList<Asset> OfficialNativeAssets => Assets;
 internal sealed record Asset(string Relative,string Sha);
 const string AtsGuerraSha="179DD72DB0E0E53E6D60982319F33E600CCF6D466D04C2F289A286D60056BD35";
 /// <summary>
 /// Streams the whole file and returns uppercase hex; every comparison uses OrdinalIgnoreCase, so
 /// the case of the constants does not matter.
 /// </summary>
 static string Hash(string path){using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return Convert.ToHexString(SHA256.HashData(s));}
 static string Bin(string exe){
  // Any executable not named amtrucks.exe, in any case, is treated as ETS2; VmGameRouting then
  // decides whether the path is really that game's executable.
  string g=string.Equals(Path.GetFileName(exe),"amtrucks.exe",StringComparison.OrdinalIgnoreCase)?"ATS":"ETS2";
  if(!VmGameRouting.IsExactGameExecutable(exe,g))throw new UnauthorizedAccessException("VM_COLLISION_GAME_EXE_INVALID");
  return Path.GetDirectoryName(Path.GetFullPath(exe))!;
 }
 internal static IReadOnlyList<Asset> NativeAssetsForGame(string game){
  if(game!="ATS")return Assets;
  // Builds a new array each call and keeps the order, so index 0 is still d3d11.dll; for example,
  // ATS gets AtsGuerraSha for vm_guerra_collision_v100.dll and the same hashes as Assets for
  // everything else.
  return Assets.Select(x=>x.Relative=="vm_guerra_collision_v100.dll"?new Asset(x.Relative,AtsGuerraSha):x).ToArray();
 }
 internal static string FindOwnerSourceArchive(string game){
  if(game!="ETS2" && game!="ATS")throw new UnauthorizedAccessException("VM_COLLISION_NATIVE_GAME_INVALID");
  // The game value is only validated here; both games resolve to the same Common bundle path.
  string setup=Path.Combine(AppContext.BaseDirectory,"CollisionNative","Common",
   "VM_Collision_Native_1.2.2.zip");
  // A symlink or junction is refused just as if the file were absent.
  if(!File.Exists(setup) || (File.GetAttributes(setup)&FileAttributes.ReparsePoint)!= 0)
   throw new FileNotFoundException("VM_COLLISION_NATIVE_SETUP_BUNDLE_MISSING");
  return setup;
 }
 static string GameGuerraSource(string game){
  if(game!="ATS"&&game!="ETS2")throw new UnauthorizedAccessException("VM_COLLISION_GAME_INVALID");
  string file=Path.Combine(AppContext.BaseDirectory,"CollisionNative",game,"vm_guerra_collision_v100.dll");
  // Picks the per-game expected hash, so an ATS sidecar is checked against AtsGuerraSha and an
  // ETS2 sidecar against the Assets value.
  string sha=NativeAssetsForGame(game).First(x=>x.Relative=="vm_guerra_collision_v100.dll").Sha;
  if(!File.Exists(file) || (File.GetAttributes(file)&FileAttributes.ReparsePoint)!= 0 ||
   !string.Equals(Hash(file),sha,StringComparison.OrdinalIgnoreCase))
   throw new CryptographicException("VM_COLLISION_GUERRA_NATIVE_SIDECAR_SHA_INVALID");
  return file;
 }
 /// <summary>
 /// Returns the name of the first file that blocks a clean install, or null. Any dxgi.dll entry,
 /// file or folder, blocks. A d3d11.dll that is a reparse point, a folder, or a file with the wrong
 /// hash also blocks. A missing d3d11.dll does not block.
 /// </summary>
 internal static string? CleanBinBlocker(string exe){
  string bin=Bin(exe);
  string blocker=Path.Combine(bin,"dxgi.dll");
  if(File.Exists(blocker)||Directory.Exists(blocker))return "dxgi.dll";
  string target=Path.Combine(bin,"d3d11.dll");
  if(File.Exists(target)){
   if ((File.GetAttributes(target)&FileAttributes.ReparsePoint)!= 0)
    return "d3d11.dll";
   // Assets[0] is the d3d11.dll entry, which is the same for both games.
   if(!string.Equals(Hash(target),Assets[0].Sha,StringComparison.OrdinalIgnoreCase))return "d3d11.dll";
  }
  if(Directory.Exists(target))return "d3d11.dll";
  return null;
 }
 internal static bool Ready(string exe){
  try{string bin=Bin(exe);
  string game=Path.GetFileName(exe).Equals("amtrucks.exe",StringComparison.OrdinalIgnoreCase)
   ?"ATS":"ETS2";
  // Relative paths use '/', converted here so the packs and plugins subfolders resolve on Windows;
  // the first missing, redirected or mismatched file makes the result false.
  foreach(var a in NativeAssetsForGame(game)){string f=Path.Combine(bin,a.Relative.Replace('/',Path.DirectorySeparatorChar));if(!File.Exists(f)||(File.GetAttributes(f)& FileAttributes.ReparsePoint)!= 0||!string.Equals(Hash(f),a.Sha,StringComparison.OrdinalIgnoreCase))return false;}
  // Only these I/O and argument errors become false; other exception types still propagate to the
  // caller.
  return true;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException){return false;}
 }
 internal sealed class Transaction:IDisposable{
  /// <summary>
  /// Paths with their expected hashes, in install order, for files this transaction created itself.
  /// </summary>
  readonly List<(string file,string sha)> created=new();
  bool committed;
  public void Ensure(string gameExe){
   string game=string.Equals(Path.GetFileName(gameExe),"amtrucks.exe",StringComparison.OrdinalIgnoreCase)?"ATS":"ETS2";
   if(VmGameRouting.IsGameRunning(game))throw new IOException("VM_COLLISION_GAME_RUNNING");
   string bin=Bin(gameExe);
   if ((File.GetAttributes(bin)&FileAttributes.ReparsePoint)!= 0) throw new IOException("VM_COLLISION_BIN_REDIRECTED");
   string dxgi=Path.Combine(bin,"dxgi.dll");
   // Snapshots dxgi.dll as its hash, or an empty string when absent, so a change made during the
   // install can be detected at the end.
   string dxgiSha=File.Exists(dxgi)?VmCollisionOwnerNativeGraphicsQa.Hash(dxgi):"";
   string source=VmCollisionOwnerNativeGraphicsQa.FindOwnerSourceArchive(game);
   
   using var zip=ZipFile.OpenRead(source);
    // Single throws when two entries share a name, so a bundle with duplicate entries is rejected;
    // names match case-sensitively.
    var entries=zip.Entries.GroupBy(x=>x.FullName).ToDictionary(
     g=>g.Key,g=>g.Single(),StringComparer.Ordinal);
    if(zip.Entries.Any(x=>x.FullName.EndsWith(".scs",StringComparison.OrdinalIgnoreCase)||
     x.FullName.EndsWith(".vmod3",StringComparison.OrdinalIgnoreCase)))
     throw new InvalidDataException("VM_COLLISION_NATIVE_OPEN_MOD_BUNDLE_DENIED");
    var manifestEntry=zip.GetEntry("manifest.json")??
     throw new InvalidDataException("VM_COLLISION_MANIFEST_MISSING");
    using(var doc=JsonDocument.Parse(manifestEntry.Open())){
     var m=doc.RootElement;
     // A missing property or a non-string value throws from GetProperty or GetString rather than
     // falling through to the version error.
     if(m.GetProperty("product_id").GetString()!="vm_collision"||
      m.GetProperty("version").GetString()!="1.2.2"||
      m.GetProperty("game").GetString()!="COMMON"||
      m.GetProperty("source_type").GetString()!="VM_COLLISION_NATIVE_SHARED_1.2.2")
      throw new InvalidDataException("VM_COLLISION_MANIFEST_VERSION_INVALID");
     var hashes=m.GetProperty("payload_hashes");
     foreach(var asset in NativeAssetsForGame(game)){
      // The guerra DLL is not checked against the manifest; its per-game sidecar on disk must
      // exist and match its hash, otherwise this throws.
      if(asset.Relative=="vm_guerra_collision_v100.dll"){
       GameGuerraSource(game);continue;
      }
      // Manifest keys use the bin/win_x64/ prefix, while the zip entries themselves live under
      // payload/bin/win_x64/.
      string key="bin/win_x64/"+asset.Relative;
      if(!string.Equals(hashes.GetProperty(key).GetString(),asset.Sha,StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("VM_COLLISION_MANIFEST_SHA_MISMATCH_"+asset.Relative);
      }
     }
    foreach(var asset in NativeAssetsForGame(game)){
     // Checked again for each file because the game could be started while earlier files are being
     // copied.
     if(VmGameRouting.IsGameRunning(game))throw new IOException("VM_COLLISION_GAME_STARTED_DURING_INSTALL");
     string rel=asset.Relative.Replace('/',Path.DirectorySeparatorChar);
     string dest=Path.Combine(bin,rel);string parent=Path.GetDirectoryName(dest)!;
     if(Directory.Exists(parent)&&(File.GetAttributes(parent)& FileAttributes.ReparsePoint)!= 0) throw new IOException("VM_COLLISION_NATIVE_DIR_REDIRECTED");
     // A matching existing file is left alone and not recorded, so a rollback never deletes files
     // that were already there; a mismatched or redirected one aborts the install.
     if(File.Exists(dest)){
      if ((File.GetAttributes(dest)&FileAttributes.ReparsePoint)!= 0
       || !string.Equals(Hash(dest),asset.Sha,StringComparison.OrdinalIgnoreCase))
       throw new IOException("VM_COLLISION_NATIVE_FILE_CONFLICT_"+asset.Relative);
      continue;}
     bool isGuerraSidecar=asset.Relative=="vm_guerra_collision_v100.dll";
     string key="payload/bin/win_x64/"+asset.Relative;
     ZipArchiveEntry? entry=null;
     if(!isGuerraSidecar && !entries.TryGetValue(key,out entry))
      throw new InvalidDataException("VM_COLLISION_NATIVE_SOURCE_MISSING_"+asset.Relative);
     Directory.CreateDirectory(parent);
     // The random stage name sits beside the destination, so the later Move stays on the same
     // volume and never collides with another stage file.
     string stage=dest+".vm_collision_v330_stage_"+Guid.NewGuid().ToString("N");
     // CreateNew fails if the stage path exists; the copy uses a 1 MiB buffer.
     try{using(var input=isGuerraSidecar?File.OpenRead(GameGuerraSource(game)):entry!.Open()) using(var output=new FileStream(stage,FileMode.CreateNew,FileAccess.Write,FileShare.None)) input.CopyTo(output,1048576);
      if(!string.Equals(Hash(stage),asset.Sha,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("VM_COLLISION_NATIVE_SOURCE_SHA_INVALID_"+asset.Relative);
      // Move does not overwrite, so a file that appeared at dest in the meantime throws; a file is
      // recorded only after its move succeeds, and finally removes any leftover stage file.
      File.Move(stage,dest);created.Add((dest,asset.Sha));}
     finally{if(File.Exists(stage))File.Delete(stage);}
    }
    // A dxgi.dll change throws here; the files already created stay until Dispose removes them.
    if(!string.Equals(dxgiSha,File.Exists(dxgi)?VmCollisionOwnerNativeGraphicsQa.Hash(dxgi):"",StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VM_COLLISION_DXGI_CHANGED");
    // A final full check of the folder by hash, covering files that were installed and files that
    // were kept.
    if(!VmCollisionOwnerNativeGraphicsQa.Ready(gameExe))throw new CryptographicException("VM_COLLISION_NATIVE_INSTALL_HASH_FAILURE");
  }
  public void Commit(){
   if (committed) return;
   // With nothing created, no record is written, but the transaction still counts as committed.
   if(created.Count>0){
    string state=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IxlalinMods","VMGuardLauncher","collision-native-owner-qa");
    Directory.CreateDirectory(state);
    string file=Path.Combine(state,"created_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N")+".json");
    var rows=created.Select(x=>new {Path=x.file,Sha=x.sha,OpenModUsed="VM_Collision_1.2.2_owner_QA"}).ToArray();
    string pending=file+".pending";
    // Writing to a .pending file first and then moving it means only complete JSON appears under
    // the final name.
    try{File.WriteAllText(pending,JsonSerializer.Serialize(rows,new JsonSerializerOptions{WriteIndented=true}));File.Move(pending,file);}
    finally{if(File.Exists(pending))File.Delete(pending);}
   }
   committed=true;
  }
  public void Dispose(){
   if(committed)return;
   // Deletes in reverse install order, and only files whose hash still matches, so anything
   // changed afterwards is kept; an IOException skips that file, while other errors propagate.
   foreach(var item in created.AsEnumerable().Reverse()){try{if(File.Exists(item.file)&&string.Equals(Hash(item.file),item.sha,StringComparison.OrdinalIgnoreCase))File.Delete(item.file);}catch(IOException){}}
  }
 }
 /// <summary>
 /// Order matters: CleanBinBlocker relies on d3d11.dll being the first entry.
 /// </summary>
 static readonly Asset[] Assets=new[]{
 new Asset("d3d11.dll","F6D131D0C58F523CD2D5879AADA578354A612BA2656407F2F7C0C1CE259BB78B"),
 new Asset("vmcolorig.dll","9606836DF169C0B01257B1BC3D53C6B85525FE3303A10F30764531E9656FB557"),
 new Asset("vm_collision_chassis_signed_v95.dll","1CD3DD12F4197655213637E420CA050B5FDFF966DC8D765F18C0A3D73A808DC7"),
 new Asset("vm_collision_interior_signed_v88.dll","E1FBE2BAFA60DCE2EDB51591BAE3FDE1D19081D00202F6C1D6B51D0759E2CD49"),
 new Asset("vm_collision_native.dll","F21456C1948F9B4F2B790356C258FE0303C62F9697056295441B7BAE37F1D041"),
 new Asset("vm_collision_native_v76.dll","4DE90758A93F98505FFF7085910AD9FA0B5709AFC6A6562B69F15EEBE593544A"),
 new Asset("vm_guerra_collision_v100.dll","91E4374318363FAAF0D0EE6A5738CB84B929FC970D3F83539752861C908217C1"),
 new Asset("vm_guerra_payload_v129.pack","638E505B67B15BD4307E28823125DEC7FC6520ED8A3F2ADFBA854B16DAB21F08"),
 new Asset("vm_highline_commercial_d3d11.dll","05D328CC9A928F1A53BFD2C987C08F2FE51A206FDD942653A2141C779CEC2E53"),
 new Asset("vm_mapper_native_collector.dll","CA50F6E F2D BE16A85F053D8D4D31CC30787929A6B0C48F1C9518E16725086FFC".Replace(" ","")),
 new Asset("VM_NATIVE_V76_CONTEXT_REPLACE.enabled","ACA4EA0A1603B67457D766A286681591B32A72EEDF51EB20B8129C7AB3304371"),
 new Asset("VM_Collision_Native_Packs/VM_A_POSITION_PROOF.pack","0C34A3EE66F90695E38922CC01EAE746584470DD7D5877BDF70D1CDF6CAB4936"),
 new Asset("VM_Collision_Native_Packs/VM_DAMAGE_10.pack","57C6D2C9BFE90430965415813C2CBA8B60D4A0C0F3108A99068FB8E0F87A2D76"),
 new Asset("VM_Collision_Native_Packs/VM_DAMAGE_30.pack","C12F49353C130C77452ABBE0F897C6AF7B8EA26F6350CE29C351F51E51680111"),
 new Asset("VM_Collision_Native_Packs/VM_DAMAGE_50.pack","44564BF6F9529F165CAF C95A17DDB8F61C7DE1B928FE963640B2D724289086BB".Replace(" ","")),
 new Asset("VM_Collision_Native_Packs/VM_DAMAGE_65.pack","0DE90CAB9B9A793BD8B78298DC545775B0C7FD5344621CD14625CB2D1676CD1E"),
 new Asset("VM_Collision_Native_Packs/VM_DAMAGE_80.pack","4FFD5C6C8565A95EED68E888D82A8CE7F4BC689449676FFBE5DB76CB6F292BEE"),
 new Asset("plugins/vm_collision_runtime/ixlalin_damage_system_build93_core.bin","C55457B25B65AEFCA4ADDAC135236529C965C459E77DF3B459A3BBF99DC6B4EC")};
}
