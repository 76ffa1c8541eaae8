/*
 * Installs and verifies the native plugin files that a game product needs in the "plugins" folder
 * beside the game executable, pinning every file to an exact size and SHA-256 digest and to an
 * embedded manifest resource. Products take one of two routes. Several "ETS2" products use a
 * multi-file list, written by InstallTransaction.Ensure through EnsureNewPinnedFile. The others
 * use a single-file Descriptor entry written by EnsureInstalled. Before an existing file is
 * replaced or removed, it is copied to a backup under local application data and the copy's hash
 * is re-checked. InstallTransaction records every change so that Dispose can undo them in reverse
 * order unless Commit has confirmed them all.
 */
using System; using System.IO; using System.Linq; using System.Reflection; using System.Security.Cryptography; using VMGuardLauncher;
namespace BriteRen;
internal static class VmProductPluginInstaller {
 /// <summary>
 /// Throws unless the path is absolute and its last segment is "plugins" in any letter case; a
 /// trailing separator is trimmed first, so "C:\x\plugins\" passes. Creates the folder only when
 /// createIfMissing is true, and rejects it if it is a reparse point.
 /// </summary>
 internal static void VerifyOfficialPluginsFolder(string path,bool createIfMissing){
  if(string.IsNullOrWhiteSpace(path)||!Path.IsPathFullyQualified(path)||!Path.GetFileName(Path.TrimEndingDirectorySeparator(path)).Equals("plugins",StringComparison.OrdinalIgnoreCase))
   throw new UnauthorizedAccessException("VMG_PLUGIN_FOLDER_PATH_INVALID");
  if(File.Exists(path))throw new UnauthorizedAccessException("VMG_PLUGIN_FOLDER_OCCUPIED_BY_FILE");
  if(!Directory.Exists(path)){if(!createIfMissing)throw new DirectoryNotFoundException("VMG_PLUGIN_FOLDER_ABSENT");Directory.CreateDirectory(path);}
  // This check runs after the optional creation, so a folder that was just created is checked too.
  if((File.GetAttributes(path)& FileAttributes.ReparsePoint)==FileAttributes.ReparsePoint)
   throw new UnauthorizedAccessException("VMG_PLUGIN_FOLDER_REDIRECTED");
 }
 /// <summary>
 /// FileName is relative to the plugins folder and may hold one subfolder level, as the audio
 /// entries do. Resource names the embedded manifest resource that holds the bytes. Sha256 is
 /// uppercase hex, and Size is the exact byte length.
 /// </summary>
 sealed class Plugin { internal string FileName; internal string Resource; internal string Sha256; internal long Size; internal Plugin(string name,string resource,string hash,long size){FileName=name;Resource=resource;Sha256=hash;Size=size;} }
 /// <summary>
 /// Returns the pinned file list for the multi-file route; the product match is case-sensitive, and
 /// any game other than "ETS2" gives an empty array. Each non-empty list shown has two to six
 /// entries, and callers treat the first entry as the product's main file.
 /// </summary>
 private static Plugin[] NewProductFiles(string product,string game){
  if(game!="ETS2")return Array.Empty<Plugin>();
  if(product=="vm_loading")return new[]{new Plugin("vit_bau_runtime12.dll","VM.Loading.Runtime12.ETS2.V532.APPROVED","C567A82C3F3AA9AC5110261EBDE46967DA9020094A0244D0F2B77B82392B94DF",351744),new Plugin("ixlalin_bau_cargas.dll","VM.Update.Bau.Cargas","02E166EDE4DBD44DCA3D07BB2C0724CF4841A5C988B068169B3B3E06F6A3D2D5",437760),new Plugin("ixlalin_bau_cargas.ini","VM.Update.Bau.CargasIni","9C5B92064BA673942CC503EEF5DE1284AD32D5677856ABB747C5C1A235D5CA95",28)};
  if(product=="vm_sider")return new[]{new Plugin("ixlalin_sider_cargas.dll","VM.Update.Sider.Cargas","932942CAA271156C8AF3AC151B702DC20F6939A261447697B07E821FC67292DC",217088),new Plugin("ixlalin_sider_cargas.ini","VM.Update.Sider.CargasIni","9D7CB90E6A7C7D7772863227EA94D0C54B9A68E5072125578FC06A5B1FA63468",187)};
  if(product=="vm_cacamba")return new[]{new Plugin("BRX_Dynamic.dll","VM.Update.Rodotrem.Runtime","326017F5236DCA0565E996F6F8DB015BB31EF51D5CB7C8460A33F87FB6943B77",267264L),new Plugin("BRX_Dynamic.ini","VM.Update.Rodotrem.RuntimeIni","0A96A37A11114EA8A9981FF4BB15E808253FB46F71630B390DD242E36D0D31A4",278),new Plugin(@"ixlalin_cacamba_audio\air_release.wav","VM.Update.Rodotrem.AirAudio","2D5F70C2E0EDE218408BD5E5076314CE768F41800110B1D0C4163438CE393A33",50758),new Plugin(@"ixlalin_cacamba_audio\hydraulic_raise.wav","VM.Update.Rodotrem.HydraulicAudio","1901822E2712F1E7E9833AA637751C1AF77A17ECF3FB91713C59C1345F5B83FC",352844)};
  if(product=="vm_loading_cegonha")return new[]{new Plugin("ixlalin_cegonha_cargas.dll","VM.Update.Cegonha.Cargas","762F685D160B49031C1A708FA4AED04271D174C2183E0559649F1DC53E00B350",447488),new Plugin("ixlalin_cegonha_cargas.ini","VM.Update.Cegonha.CargasIni","9C5B92064BA673942CC503EEF5DE1284AD32D5677856ABB747C5C1A235D5CA95",28),new Plugin("ixlalin_cegonha_som.dll","VM.Update.Cegonha.Som","08C7EB36097020BE38AC871EE4FA5D54D3684BEC455E71206E16A87B271A4EF2",205312),new Plugin(@"ixlalin_cegonha_audio\car_engine.wav","VM.Update.Cegonha.CarAudio","5D1D2C17ECF16347B8237B7913270DE49AA208C0D40BD075DC12653078157207",176444),new Plugin(@"ixlalin_cegonha_audio\platform_roll.wav","VM.Update.Cegonha.RollAudio","CC50537C4CC1E9DA68A9D3FFC7EBB497913ECFC71CBEFFF92183E197B5396E5B",176444),new Plugin(@"ixlalin_cegonha_audio\som.ini","VM.Update.Cegonha.SomIni","84174C87A2D65E74617E921EF9716D63D4F4C358709273DCD5B86FFAB7A31EB9",100)};
  if(product=="vm_constellation_dinamico")return new[]{new Plugin("ixlalin_constellation_cargas.dll","VM.Update.Constellation.Cargas","53116D3F388DEF4DC509F8F453368E55051C1B4EFB5683BC97F8D628F0302816",887620),new Plugin("ixlalin_constellation_cargas.ini","VM.Update.Constellation.Ini","2221F3424798C3FA68BE630FCCDDF0368E9E957558B7F2921AD714A97108E69F",109)};
  return Array.Empty<Plugin>();
 }
 private static void AssertNewProductFiles(string product,string game,string exe){
  if(game!="ETS2"||!VmGameRouting.IsExactGameExecutable(exe,game))throw new UnauthorizedAccessException("VMOD3_NEW_PRODUCT_GAME_INVALID");
  // Every supported list has at least two entries, so a length below 2 can only mean the product
  // has no list.
  var files=NewProductFiles(product,game);if(files.Length<2)throw new InvalidDataException("VMOD3_NEW_PRODUCT_UNSUPPORTED");
  var plugins=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exe))!,"plugins");
  if(!Directory.Exists(plugins)||(File.GetAttributes(plugins)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_NEW_PRODUCT_PLUGIN_DIR_INVALID");
  // A missing file, a redirected file, a link, a wrong size or a wrong hash all throw the same
  // CryptographicException. Size is compared before hashing, so a file of the wrong length is
  // never read.
  foreach(var p in files){var file=Path.Combine(plugins,p.FileName);if(!File.Exists(file)||(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0||new FileInfo(file).LinkTarget!=null||new FileInfo(file).Length!=p.Size||!HashFile(file).Equals(p.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMOD3_NEW_PRODUCT_RUNTIME_SHA_MISMATCH");}
 }
 /// <summary>
 /// Gives the single file for the single-file route; the product is matched in any letter case, but
 /// game must be exactly "ETS2" or "ATS", otherwise the result is null. The "ETS2" vm_loading entry
 /// is the same as the first vm_loading entry of NewProductFiles.
 /// </summary>
 private static Plugin Descriptor(string product,string game){
  if(string.Equals(product,"vm_loading",StringComparison.OrdinalIgnoreCase))return game=="ETS2"?new Plugin("vit_bau_runtime12.dll","VM.Loading.Runtime12.ETS2.V532.APPROVED","C567A82C3F3AA9AC5110261EBDE46967DA9020094A0244D0F2B77B82392B94DF",351744):game=="ATS"?new Plugin("vit_bau_runtime12.dll","VM.Loading.Runtime12.ATS.APPROVED359936","6B8CE43BB19C78312E486FD7E0288A9BF59A73B51A67EAA9E6FAE9748F39EB91",359936):null;
  if(string.Equals(product,"vm_loading_cegonha",StringComparison.OrdinalIgnoreCase))return game=="ETS2"?new Plugin("vit_cegonha_runtime09.dll","VM.CegonhaRuntime.Plugin.ETS2.CURRENT272896","97DAB5F5926F7CEC8A7079D665709400C2881D51736EE81665CC6422EDE3843C",272896):game=="ATS"?new Plugin("vit_cegonha_runtime09.dll","VM.CegonhaRuntime.Plugin.ATS.V366","9A603C0581B80BFC38A1D16CC253571CB8C9CC5C128F2D1AA616E1611FCD6E81",272896):null;
  if((game=="ETS2"||game=="ATS")&&string.Equals(product,"vm_collision",StringComparison.OrdinalIgnoreCase))return new Plugin("ixlalin_damage_system_build93.dll","VM.Collision.Build93.V122","951DD8C9CB7EE450D57622A3E5D9419786AE050F8E747C4E4FC3FACC4A77574D",334848);
  return null;
 }
 /// <summary>
 /// Rejects extra DLLs that duplicate the cegonha runtime. A folder that does not exist passes,
 /// unless a file sits at that path. Only top-level DLLs are scanned.
 /// </summary>
 internal static void AssertNoDuplicateCegonhaPlugins(string pluginDir){
  if(string.IsNullOrWhiteSpace(pluginDir))throw new UnauthorizedAccessException("VMOD3_CEGONHA_PLUGIN_DIRECTORY_UNTRUSTED");
  if(!Directory.Exists(pluginDir)){if(File.Exists(pluginDir))throw new UnauthorizedAccessException("VMOD3_CEGONHA_PLUGIN_DIRECTORY_UNTRUSTED");return;}
  if((File.GetAttributes(pluginDir)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_CEGONHA_PLUGIN_DIRECTORY_UNTRUSTED");
  foreach(var file in Directory.EnumerateFiles(pluginDir,"*.dll",SearchOption.TopDirectoryOnly)){
   string name=Path.GetFileName(file);var runtime=name.Equals("vit_cegonha_runtime09.dll",StringComparison.OrdinalIgnoreCase);
   // A name such as "vit_cegonha_runtime09 (1).dll" starts with the runtime prefix but is not the
   // exact runtime name, so it fails here before any hashing.
   if(name.StartsWith("vit_cegonha_runtime09",StringComparison.OrdinalIgnoreCase)&&!runtime)throw new InvalidDataException("VMOD3_CEGONHA_DUPLICATE_TELEMETRY_PLUGIN");
   if(runtime)continue;
   // Only DLLs of these three lengths are hashed, which keeps the scan from reading every DLL in
   // the folder; a file of another length is accepted without a hash.
   if(new FileInfo(file).Length==245760||new FileInfo(file).Length==249344||new FileInfo(file).Length==272896){
    if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_CEGONHA_DUPLICATE_SYMLINK_DENIED");
    // Any of these five digests found under a name other than the runtime's counts as a duplicate
    // copy.
    string h=HashFile(file);if(h.Equals("8CE4A92F1CD83797C887C8725AABFBC98D3A1A44DB8B0A49562C35905E1D27AA",StringComparison.OrdinalIgnoreCase)||h.Equals("A50BE093AF622B0C1665D6581D733949038BEAECF7B9971A6A1DD8C90DBFAF3F",StringComparison.OrdinalIgnoreCase)||h.Equals("CDD16CDC9C09DBF37F3C361954DE87CA5D92DACAF163E6F6A28560967443D3D5",StringComparison.OrdinalIgnoreCase)||h.Equals("9A603C0581B80BFC38A1D16CC253571CB8C9CC5C128F2D1AA616E1611FCD6E81",StringComparison.OrdinalIgnoreCase)||h.Equals("C2C236C9F1B165F859CE54E8D64796D2BB1C8F483E790AD82A5D4DEEE56E16B7",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("VMOD3_CEGONHA_DUPLICATE_TELEMETRY_PLUGIN");
   }
  }
 }
 /// <summary>
 /// Unlike the cegonha check, a missing folder throws here. Any top-level DLL named with the
 /// vm_collision or build93 prefix, other than the exact owner file name, is rejected by name
 /// alone. That includes the offline file checked by HasKnownOfflineCollisionPlugin, so callers
 /// must quarantine it before calling this.
 /// </summary>
 internal static void AssertNoDuplicateCollisionPlugins(string pluginDir){
  if(string.IsNullOrWhiteSpace(pluginDir)||!Directory.Exists(pluginDir)||(File.GetAttributes(pluginDir)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_COLLISION_PLUGIN_DIRECTORY_UNTRUSTED");
  foreach(var file in Directory.EnumerateFiles(pluginDir,"*.dll",SearchOption.TopDirectoryOnly)){
   string name=Path.GetFileName(file);var owner=name.Equals("ixlalin_damage_system_build93.dll",StringComparison.OrdinalIgnoreCase);
   if((name.StartsWith("vm_collision",StringComparison.OrdinalIgnoreCase)||name.StartsWith("ixlalin_damage_system_build93",StringComparison.OrdinalIgnoreCase))&&!owner)throw new InvalidDataException("VMOD3_COLLISION_DUPLICATE_RUNTIME_PLUGIN");
   // A non-owner DLL of length 293376 is hashed, and it is rejected when it matches the offline
   // collision digest that HasKnownOfflineCollisionPlugin uses.
   if(!owner&&new FileInfo(file).Length==293376){if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_COLLISION_DUPLICATE_SYMLINK_DENIED");if(HashFile(file).Equals("0ADEC11A4E21358C44EAE4398BBE9FA9EE9FC8E0ACE5788788E0655283097A87",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("VMOD3_COLLISION_DUPLICATE_RUNTIME_PLUGIN");}
  }
 }
 /// <summary>
 /// Returns true only for "ATS" when an unredirected file has the exact runtime name, the pinned
 /// length and the pinned digest for vm_loading or vm_loading_cegonha. These length and digest
 /// pairs are the same as the "ATS" entries in Descriptor. The product match here is
 /// case-sensitive.
 /// </summary>
 internal static bool IsPinnedOwnerAtsRuntimeV274(string product,string game,string dll){
  if(game!="ATS"||!File.Exists(dll)||(File.GetAttributes(dll)&FileAttributes.ReparsePoint)!=0)return false;
  long length=new FileInfo(dll).Length; string digest;
  if(product=="vm_loading"&&length==359936&&string.Equals(Path.GetFileName(dll),"vit_bau_runtime12.dll",StringComparison.OrdinalIgnoreCase))digest="6B8CE43BB19C78312E486FD7E0288A9BF59A73B51A67EAA9E6FAE9748F39EB91";
  else if(product=="vm_loading_cegonha"&&length==272896&&string.Equals(Path.GetFileName(dll),"vit_cegonha_runtime09.dll",StringComparison.OrdinalIgnoreCase))digest="9A603C0581B80BFC38A1D16CC253571CB8C9CC5C128F2D1AA616E1611FCD6E81";
  else return false;
  // Hashing is deferred until name and length have both matched, so other files return false
  // without being read.
  return string.Equals(HashFile(dll),digest,StringComparison.OrdinalIgnoreCase);
 }
 /// <summary>
 /// Checks, without writing, that the product's installed files match their pins; it returns
 /// normally when they do and throws otherwise. Multi-file products are handed to
 /// AssertNewProductFiles, and the rest are checked against their Descriptor entry.
 /// </summary>
 internal static void AssertInstalledRuntime(string product,string game,string gameExecutable){
  if((game!="ETS2"&&game!="ATS")||!VmGameRouting.IsExactGameExecutable(gameExecutable,game))throw new UnauthorizedAccessException("VMOD3_RUNTIME_GAME_IDENTITY_INVALID");
  // This product and game test is repeated in HasKnownMigrationSource, EnsureInstalled and,
  // through NewProductFiles, in InstallTransaction.Ensure. All of these places must stay in step
  // or a product would be checked by the wrong route.
  if(product=="vm_sider"||product=="vm_cacamba"||product=="vm_constellation_dinamico"||(product=="vm_loading_cegonha"&&game=="ETS2")||(product=="vm_loading"&&game=="ETS2")){AssertNewProductFiles(product,game,gameExecutable);return;}
  var f=Descriptor(product,game);
  if(f==null)throw new UnauthorizedAccessException("VMOD3_RUNTIME_PRODUCT_NOT_SUPPORTED");
  string path=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins");
  if(!Directory.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_RUNTIME_PLUGIN_DIR_INVALID");
  // The duplicate scans run before the main file is checked, so a folder with a stray copy fails
  // even when the main file itself is correct.
  if(string.Equals(product,"vm_loading_cegonha",StringComparison.OrdinalIgnoreCase))AssertNoDuplicateCegonhaPlugins(path);
  if(string.Equals(product,"vm_collision",StringComparison.OrdinalIgnoreCase))AssertNoDuplicateCollisionPlugins(path);
  string dll=Path.Combine(path,f.FileName);
  if(!File.Exists(dll)||(File.GetAttributes(dll)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_RUNTIME_PLUGIN_MISSING_OR_CHANGED");
  bool pinnedATSRuntime=IsPinnedOwnerAtsRuntimeV274(product,game,dll);
  // A pinned "ATS" runtime skips both the size check and the hash check, since
  // IsPinnedOwnerAtsRuntimeV274 has already matched its length and digest.
  if(new FileInfo(dll).Length!=f.Size&&!pinnedATSRuntime)throw new UnauthorizedAccessException("VMOD3_RUNTIME_PLUGIN_MISSING_OR_CHANGED");
  if(!pinnedATSRuntime&&!IsKnownInstalledPlugin(f,product,game,dll))throw new CryptographicException("VMOD3_RUNTIME_PLUGIN_SHA256_MISMATCH");
 }
 /// <summary>
 /// Recognises earlier builds that may be overwritten when the caller allows migration. Each case
 /// pins product, game, desired file name, current length and current hash. Only the first
 /// vm_loading case also requires the desired digest to be a particular value. Any redirected or
 /// missing file returns false.
 /// </summary>
 private static bool IsKnownMigrationSource(Plugin desired,string product,string game,string dll){
  if(!File.Exists(dll)||(File.GetAttributes(dll)&FileAttributes.ReparsePoint)!=0)return false;
  // The file is hashed once, whatever its length, and that result is reused by every case below.
  long len=new FileInfo(dll).Length;string sha=HashFile(dll);
  if(string.Equals(product,"vm_loading",StringComparison.OrdinalIgnoreCase)&&game=="ETS2"&&desired.FileName=="vit_bau_runtime12.dll"&&desired.Sha256.Equals("C567A82C3F3AA9AC5110261EBDE46967DA9020094A0244D0F2B77B82392B94DF",StringComparison.OrdinalIgnoreCase)&&len==351744&&sha.Equals("BD94887D04B72771C923894C83558337919058863579CCE1556741B0A68F2FE0",StringComparison.OrdinalIgnoreCase))return true;
  if(string.Equals(product,"vm_loading",StringComparison.OrdinalIgnoreCase)&&game=="ETS2"&&desired.FileName=="vit_bau_runtime12.dll"&&len==315904&&string.Equals(sha,"460B7DC7F0126F1B64F997D2C0749924377D411FE43DBEAAD8AF20F5BAA9B842",StringComparison.OrdinalIgnoreCase))return true;
  if(string.Equals(product,"vm_loading_cegonha",StringComparison.OrdinalIgnoreCase)&&game=="ETS2"&&desired.FileName=="vit_cegonha_runtime09.dll"&&len==245760&&string.Equals(sha,"A50BE093AF622B0C1665D6581D733949038BEAECF7B9971A6A1DD8C90DBFAF3F",StringComparison.OrdinalIgnoreCase))return true;
  if(string.Equals(product,"vm_loading_cegonha",StringComparison.OrdinalIgnoreCase)&&game=="ETS2"&&desired.FileName=="vit_cegonha_runtime09.dll"&&len==247808&&string.Equals(sha,"0432AE21D043D25A85469C1ED3F29FAC4662F52CDB53602E0CA10D7EBFE6ACE1",StringComparison.OrdinalIgnoreCase))return true;
  // The "ATS" cegonha case accepts two older builds, one of length 245760 and one of length
  // 272896; unlike the "ETS2" cases above, its product match is case-sensitive.
  return game=="ATS"&&product=="vm_loading_cegonha"&&desired.FileName=="vit_cegonha_runtime09.dll"&&((len==245760&&sha.Equals("CDD16CDC9C09DBF37F3C361954DE87CA5D92DACAF163E6F6A28560967443D3D5",StringComparison.OrdinalIgnoreCase))||(len==272896&&sha.Equals("C2C236C9F1B165F859CE54E8D64796D2BB1C8F483E790AD82A5D4DEEE56E16B7",StringComparison.OrdinalIgnoreCase)));
 }
 /// <summary>
 /// Returns null when there is nothing to approve: no Descriptor entry, no plugins folder, no file
 /// at the target, or a file that is already the installed build or a known migration source.
 /// Otherwise it returns the file name and its current hash, in the same uppercase hex form that
 /// ApprovedExistingPluginFingerprint compares with.
 /// </summary>
 internal static (string FileName,string Sha256)? FindUnrecognizedExistingPlugin(string product,string game,string gameExecutable){
  if(!VmGameRouting.IsExactGameExecutable(gameExecutable,game))throw new UnauthorizedAccessException("VMG_NATIVE_APPROVAL_GAME_INVALID");
  var f=Descriptor(product,game);if(f==null)return null;
  string path=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins");if(!Directory.Exists(path))return null;
  if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMG_NATIVE_APPROVAL_FOLDER_REDIRECTED");
  string dll=Path.Combine(path,f.FileName);if(!File.Exists(dll))return null;
  // Redirection throws instead of returning a name, so a link is never offered for approval.
  if((File.GetAttributes(dll)&FileAttributes.ReparsePoint)!=0||new FileInfo(dll).LinkTarget!=null)throw new UnauthorizedAccessException("VMG_NATIVE_APPROVAL_FILE_REDIRECTED");
  if(IsKnownInstalledPlugin(f,product,game,dll)||IsKnownMigrationSource(f,product,game,dll))return null;
  return(f.FileName,HashFile(dll));
 }
 /// <summary>
 /// Is true only when an approved hash was supplied and the target is a plain file, neither a
 /// reparse point nor a link, whose hash matches it in any letter case; a blank approvedSha always
 /// yields false.
 /// </summary>
 private static bool ApprovedExistingPluginFingerprint(string target,string approvedSha)=>
  !string.IsNullOrWhiteSpace(approvedSha)&&
  File.Exists(target)&&
  (File.GetAttributes(target)&FileAttributes.ReparsePoint)==0&&
  new FileInfo(target).LinkTarget==null&&
  HashFile(target).Equals(approvedSha,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Is false for every multi-file product, since that route has no migration list. For the others
 /// it checks whether the file named in Descriptor is one of the earlier builds listed in
 /// IsKnownMigrationSource.
 /// </summary>
 internal static bool HasKnownMigrationSource(string product,string game,string gameExecutable){
  if(!VmGameRouting.IsExactGameExecutable(gameExecutable,game))throw new UnauthorizedAccessException("VMOD3_NATIVE_GAME_IDENTITY_MISMATCH");
  if(product=="vm_sider"||product=="vm_cacamba"||product=="vm_constellation_dinamico"||(product=="vm_loading_cegonha"&&game=="ETS2")||(product=="vm_loading"&&game=="ETS2"))return false;
  var f=Descriptor(product,game);if(f==null)return false;
  string dll=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins",f.FileName);
  return IsKnownMigrationSource(f,product,game,dll);
 }
 /// <summary>
 /// Looks for one pinned offline collision DLL in the "ETS2" plugins folder. It returns false when
 /// the file is absent, throws when the file is redirected, and returns true only on an exact
 /// length and hash match.
 /// </summary>
 internal static bool HasKnownOfflineCollisionPlugin(string gameExecutable){
  if(!VmGameRouting.IsExactGameExecutable(gameExecutable,"ETS2"))throw new UnauthorizedAccessException("VMOD3_RUNTIME_GAME_IDENTITY_INVALID");
  string path=Path.Combine(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins"),"vm_collision_f250_m14_offline.dll");
  if(!File.Exists(path))return false;if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_COLLISION_OFFLINE_PLUGIN_REDIRECTED");
  return new FileInfo(path).Length==293376&&string.Equals(HashFile(path),"0ADEC11A4E21358C44EAE4398BBE9FA9EE9FC8E0ACE5788788E0655283097A87",StringComparison.OrdinalIgnoreCase);
 }
 /// <summary>
 /// Decides whether the file at dll counts as the desired build already in place. A missing file is
 /// false, but a redirected file throws instead of returning false. For "ATS" cegonha, only an
 /// exact size and hash match passes.
 /// </summary>
 private static bool IsKnownInstalledPlugin(Plugin desired,string product,string game,string dll){
  if(!File.Exists(dll))return false;
  if((File.GetAttributes(dll)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_PLUGIN_SYMLINK_REJECTED");
  if(game=="ATS"&&string.Equals(product,"vm_loading_cegonha",StringComparison.OrdinalIgnoreCase)){
   return new FileInfo(dll).Length==desired.Size&&string.Equals(HashFile(dll),desired.Sha256,StringComparison.OrdinalIgnoreCase);
  }
  // A pinned "ATS" runtime passes here before the size test, which compares against desired.Size.
  if(IsPinnedOwnerAtsRuntimeV274(product,game,dll))return true;
  // The alternate digests below are accepted only when the file already has the desired length.
  // For example, a vm_loading file on "ETS2" must be 351744 bytes before the alternate hash is
  // even compared.
  if(new FileInfo(dll).Length!=desired.Size)return false;
  string actual=HashFile(dll);
  if(string.Equals(actual,desired.Sha256,StringComparison.OrdinalIgnoreCase))return true;
  if(string.Equals(product,"vm_loading",StringComparison.OrdinalIgnoreCase)&&(game=="ETS2"||game=="ATS")&&
   string.Equals(actual,"42E69C4BA57BE1341348B8BA0E542890325E0331467EE42E8D556703F35C813A",StringComparison.OrdinalIgnoreCase))return true;
  if(game=="ATS"&&string.Equals(product,"vm_loading_cegonha",StringComparison.OrdinalIgnoreCase)&&
   string.Equals(actual,"0FE757B05347C0B8087BACEB4B132A74FB51DA47DC91D42768CAC428D227C904",StringComparison.OrdinalIgnoreCase))return true;
  return game=="ETS2"&&string.Equals(product,"vm_collision",StringComparison.OrdinalIgnoreCase)&&
   string.Equals(actual,"ACB07D076875FF20EB6778C5EA8D5516E3233F1F1EE325D530A558D6EF3F439D",StringComparison.OrdinalIgnoreCase);
 }
 /// <summary>
 /// Lists the six products that must have a plugin; EnsureInstalled uses it to decide between
 /// throwing and returning an empty string when Descriptor has no entry.
 /// </summary>
 internal static bool RequiresPlugin(string product)=>product=="vm_sider"||product=="vm_cacamba"||product=="vm_constellation_dinamico"||product=="vm_loading"||product=="vm_collision"||product=="vm_loading_cegonha";
 /// <summary>
 /// BitConverter gives uppercase pairs separated by dashes, such as "AB-CD", so removing the dashes
 /// leaves 64 uppercase hex characters for a SHA-256 digest. The plain == and != comparisons
 /// elsewhere depend on this.
 /// </summary>
 private static string Hex(byte[] b)=>BitConverter.ToString(b).Replace("-","");
 /// <summary>
 /// Every file hash in this class goes through VmGuardNativeFileRecovery.RetryLocked. The file is
 /// opened read-only and hashed as a stream rather than loaded whole.
 /// </summary>
 private static string HashFile(string file)=>VmGuardNativeFileRecovery.RetryLocked(()=>{using var s=File.OpenRead(file);using var sha=SHA256.Create();return Hex(sha.ComputeHash(s));});
 /// <summary>
 /// Installs the product's plugin and returns its path, or an empty string when a product that
 /// needs no plugin has no entry. Multi-file products go through a transaction that is committed at
 /// once. Single-file products are written through a staging file, and any existing file is copied
 /// first to a backup that is kept after the install.
 /// </summary>
 internal static string EnsureInstalled(string product,string game,string gameExecutable, bool liveAuthorizedSession, bool allowKnownPluginMigration=false, string approvedExistingPluginSha=null){
  if(!liveAuthorizedSession)throw new UnauthorizedAccessException("VMOD3: sem autorização online de sessão");
  if(game!="ATS"&&game!="ETS2")throw new InvalidDataException("Jogo inválido para plugin VMOD3");
  if(!VmGameRouting.IsExactGameExecutable(gameExecutable,game))throw new InvalidDataException("Executável Steam do jogo não confere com a licença");
  if(product=="vm_sider"||product=="vm_cacamba"||product=="vm_constellation_dinamico"||(product=="vm_loading_cegonha"&&game=="ETS2")||(product=="vm_loading"&&game=="ETS2")){
   // If Ensure or Commit throws, the using block disposes the uncommitted transaction, which rolls
   // back every change recorded so far.
   using var tx=new InstallTransaction();
   string installed=tx.Ensure(product,game,gameExecutable,liveAuthorizedSession);tx.Commit();
   return installed;
  }
  var f=Descriptor(product,game);
  // A product in RequiresPlugin with no entry for this game throws, for example vm_sider on "ATS".
  // Any other product without an entry returns "" and writes nothing.
  if(f==null){if(RequiresPlugin(product))throw new InvalidDataException("DLL comercial não homologada para este jogo");return"";}
  var assembly=System.Reflection.Assembly.GetExecutingAssembly();
  var pluginDir=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins");VerifyOfficialPluginsFolder(pluginDir,true);
  var target=Path.Combine(pluginDir,f.FileName);
  if(Directory.Exists(pluginDir)&&(File.GetAttributes(pluginDir)&FileAttributes.ReparsePoint)!=0)throw new IOException("Pasta plugins redirecionada");
  // This scan runs before the target is inspected, so a stray collision DLL blocks the install
  // even when the main file is already correct.
  if(string.Equals(product,"vm_collision",StringComparison.OrdinalIgnoreCase)&&Directory.Exists(pluginDir))AssertNoDuplicateCollisionPlugins(pluginDir);
  if(File.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new IOException("DLL de destino redirecionada");
  // An existing file that is already acceptable is returned as it is, and no backup or write takes
  // place.
  if(File.Exists(target)&&IsKnownInstalledPlugin(f,product,game,target))return target;
  // An existing file of another build may be replaced only if its hash matches the approved hash,
  // or if migration is allowed and it is a known earlier build. Anything else is left in place and
  // the install fails.
  if(File.Exists(target)&&!ApprovedExistingPluginFingerprint(target,approvedExistingPluginSha)&&(!allowKnownPluginMigration||!IsKnownMigrationSource(f,product,game,target)))
   throw new InvalidDataException("VMOD3_NATIVE_PLUGIN_VERSION_CONFLICT");
  // The embedded resource is checked before any file is written, so a launcher that lacks the
  // resource or carries different bytes fails without touching the plugins folder.
  using(var source=assembly.GetManifestResourceStream(f.Resource)){
  if(source==null||source.Length!=f.Size)throw new CryptographicException("DLL oficial não está embutida na versão do launcher");
  // Decodes the pinned hex into bytes, two characters per byte, so a 64-character digest gives 32
  // bytes; byte i comes from characters 2i and 2i+1.
  byte[] expected=Enumerable.Range(0,f.Sha256.Length/2).Select(i=>Convert.ToByte(f.Sha256.Substring(i*2,2),16)).ToArray();
  byte[] actual=SHA256.HashData(source);
  if(!actual.SequenceEqual(expected))throw new CryptographicException("Assinatura de integridade da DLL comercial não confere");
  }
  Directory.CreateDirectory(pluginDir);
  // Permanent backups go in a per-product, per-game folder under local application data, outside
  // any transaction root, so Dispose never deletes them.
  var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BriteRen-BR","protected-native-backups",product,game);
  Vm3ProtectedDelivery.AssertCacheDirectoryTree(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),root);
  Directory.CreateDirectory(root);
  // The tree check is repeated after the folders are created, so it also covers folders that did
  // not exist at the first call.
  Vm3ProtectedDelivery.AssertCacheDirectoryTree(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),root);
  // A random suffix gives each staging file a distinct name beside the target; FileMode.CreateNew
  // below fails rather than overwrite an existing file.
  string staging=target+".pending-"+Guid.NewGuid().ToString("N");
  // The backup name is the plugin name, the UTC time as yyyyMMddTHHmmss, the first eight hex
  // digits of a new GUID and ".bak". File.Copy below uses overwrite false, so a name clash throws
  // rather than replacing an older backup.
  string permanentBackup=Path.Combine(root,f.FileName+"."+DateTime.UtcNow.ToString("yyyyMMddTHHmmss",System.Globalization.CultureInfo.InvariantCulture)+"."+Guid.NewGuid().ToString("N")[..8]+".bak");
  bool hadOriginal=File.Exists(target);
  try{
   // The resource is copied in 64 KiB blocks, and Flush(true) forces the bytes to disk before the
   // staging file is hashed.
   using(var s=assembly.GetManifestResourceStream(f.Resource))using(var o=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None)){if(s==null)throw new CryptographicException("Recurso nativo oficial ausente");s.CopyTo(o,65536);o.Flush(true);}
   if(new FileInfo(staging).Length!=f.Size||!string.Equals(HashFile(staging),f.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("DLL nativa adulterada no staging");
   // The original is hashed once. That hash must match any approved hash, must match the backup,
   // and must still match the target just before the replace, so a file that changes during these
   // steps is not overwritten.
   if(hadOriginal){var approvedOriginalSha=HashFile(target);
    if(!string.IsNullOrWhiteSpace(approvedExistingPluginSha)&&!approvedOriginalSha.Equals(approvedExistingPluginSha,StringComparison.OrdinalIgnoreCase))throw new IOException("VMG_NATIVE_PLUGIN_CHANGED_AFTER_APPROVAL");
    File.Copy(target,permanentBackup,false);
    if(!HashFile(permanentBackup).Equals(approvedOriginalSha,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_NATIVE_PERMANENT_BACKUP_SHA_INVALID");
    if(!HashFile(target).Equals(approvedOriginalSha,StringComparison.OrdinalIgnoreCase))throw new IOException("VMG_NATIVE_PLUGIN_CHANGED_DURING_BACKUP");
    // File.Replace moves the staging file over the target without making a second backup, since
    // the permanent copy already exists.
    VmGuardNativeFileRecovery.RetryLocked(()=>File.Replace(staging,target,null,ignoreMetadataErrors:true));
   }else VmGuardNativeFileRecovery.RetryLocked(()=>File.Move(staging,target));
   // On a failed final check, the backup is copied back when there was an original, or the new
   // file is deleted when there was none. Errors during this cleanup are swallowed so that the
   // first exception is the one rethrown.
   try{if(new FileInfo(target).Length!=f.Size||!string.Equals(HashFile(target),f.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("DLL nativa alterada na pasta plugins");}
   catch{if(hadOriginal&&File.Exists(permanentBackup))try{File.Copy(permanentBackup,target,true);}catch{}else if(!hadOriginal)try{File.Delete(target);}catch{}throw;}
   return target;
  } finally { try { if(File.Exists(staging))File.Delete(staging); } catch { } }
 }
 /// <summary>
 /// Groups several plugin writes so they can be undone together. Each change is recorded before or
 /// just after its write. Commit re-checks every recorded file, and Dispose restores everything in
 /// reverse order unless Commit succeeded. A transaction cannot be reused after Commit or Dispose.
 /// </summary>
 internal sealed class InstallTransaction:IDisposable{
  private readonly string _root;private readonly System.Collections.Generic.List<Change> _changes=[];private bool _committed,_disposed;
  /// <summary>
  /// Each transaction gets its own rollback folder, named by a new GUID, for backups that last only
  /// as long as the transaction; Dispose deletes it.
  /// </summary>
  internal InstallTransaction(){_root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BriteRen-BR","native-rollback",Guid.NewGuid().ToString("N"));}
  /// <summary>
  /// Installs one product within this transaction and returns the path of its main file. Multi-file
  /// products are written here file by file. Single-file products get a rollback backup and are
  /// then passed to EnsureInstalled, which performs the write.
  /// </summary>
  internal string Ensure(string product,string game,string gameExecutable,bool authorized,bool allowKnownOfflineCollisionQuarantine=false, bool allowKnownPluginMigration=false, string approvedExistingPluginSha=null){
   if(_disposed||_committed)throw new InvalidOperationException("VMOD3_NATIVE_TRANSACTION_ALREADY_CLOSED");if(!authorized)throw new UnauthorizedAccessException("VMOD3_NATIVE_TRANSACTION_NOT_AUTHORIZED");
   if(!VmGameRouting.IsExactGameExecutable(gameExecutable,game))throw new InvalidDataException("VMOD3_NATIVE_GAME_IDENTITY_MISMATCH");
   VmProductPluginInstaller.VerifyOfficialPluginsFolder(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins"),true);
   var productFiles=VmProductPluginInstaller.NewProductFiles(product,game);
   if(productFiles.Length>=2){
    // The old cegonha runtime is removed and backed up before the duplicate scan, so that scan
    // then looks only for other copies.
    if(product=="vm_loading_cegonha"&&game=="ETS2"){QuarantineLegacyCegonha(gameExecutable);VmProductPluginInstaller.AssertNoDuplicateCegonhaPlugins(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins"));}
    foreach(var file in productFiles)EnsureNewPinnedFile(file,gameExecutable);
    // The whole product is re-checked after every file has been written, and the path of the first
    // listed file is returned.
    VmProductPluginInstaller.AssertNewProductFiles(product,game,gameExecutable);return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins",productFiles[0].FileName);
   }
   var f=Descriptor(product,game);if(f==null)return EnsureInstalled(product,game,gameExecutable,authorized,allowKnownPluginMigration,approvedExistingPluginSha);
   string destination=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins",f.FileName);
   // A destination already recorded in this transaction is not backed up again, so rollback still
   // restores the state from before the first write.
   if(_changes.Find(x=>string.Equals(x.Destination,destination,StringComparison.OrdinalIgnoreCase))!=null)return EnsureInstalled(product,game,gameExecutable,authorized,allowKnownPluginMigration,approvedExistingPluginSha);
   string dir=Path.GetDirectoryName(destination)!;if(Directory.Exists(dir)&&(File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMOD3_NATIVE_PLUGIN_FOLDER_REDIRECTED");
   if(string.Equals(product,"vm_loading_cegonha",StringComparison.OrdinalIgnoreCase))VmProductPluginInstaller.AssertNoDuplicateCegonhaPlugins(dir);
   // When the offline collision DLL is present, it must be quarantined before the duplicate scan,
   // which would otherwise reject it by name. Quarantine needs the caller's explicit flag; without
   // it, the install throws.
   if(string.Equals(product,"vm_collision",StringComparison.OrdinalIgnoreCase)&&game=="ETS2"&&Directory.Exists(dir)){if(VmProductPluginInstaller.HasKnownOfflineCollisionPlugin(gameExecutable)){if(!allowKnownOfflineCollisionQuarantine)throw new InvalidDataException("VMOD3_COLLISION_OFFLINE_PLUGIN_REQUIRES_CONFIRMATION");QuarantineKnownOfflineCollisionPlugin(dir);}VmProductPluginInstaller.AssertNoDuplicateCollisionPlugins(dir);}
   bool hadOriginal=File.Exists(destination);
   if(hadOriginal&&(File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMOD3_NATIVE_ORIGINAL_PLUGIN_REDIRECTED");
   // A file that is already acceptable needs no backup, so no change is recorded and
   // EnsureInstalled returns it without writing.
   if(hadOriginal&&VmProductPluginInstaller.IsKnownInstalledPlugin(f,product,game,destination))return VmProductPluginInstaller.EnsureInstalled(product,game,gameExecutable,authorized,allowKnownPluginMigration,approvedExistingPluginSha);
   // The conflict check runs before any backup is made, so a rejected file leaves no record
   // behind.
   if(hadOriginal&&!ApprovedExistingPluginFingerprint(destination,approvedExistingPluginSha)&&(!allowKnownPluginMigration||!IsKnownMigrationSource(f,product,game,destination)))
    throw new InvalidDataException("VMOD3_NATIVE_PLUGIN_VERSION_CONFLICT");
   string appData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,_root);
   Directory.CreateDirectory(_root);
   Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,_root);
   var change=new Change(){Destination=destination,HadOriginal=hadOriginal,InstalledSha=f.Sha256};
   // The backup goes into the transaction's own folder. Its hash must equal the original's, since
   // Restore later copies it back and checks it against OriginalSha.
   if(hadOriginal){change.OriginalSha=VmProductPluginInstaller.HashFile(destination);change.OriginalBackup=Path.Combine(_root,Guid.NewGuid().ToString("N")+".bak");File.Copy(destination,change.OriginalBackup,false);if(VmProductPluginInstaller.HashFile(change.OriginalBackup)!=change.OriginalSha)throw new CryptographicException("VMOD3_NATIVE_BACKUP_HASH_MISMATCH");}
   // The change is recorded before EnsureInstalled writes, so if the write fails, Dispose restores
   // the original or deletes the new file.
   _changes.Add(change);return VmProductPluginInstaller.EnsureInstalled(product,game,gameExecutable,authorized,allowKnownPluginMigration,approvedExistingPluginSha);
  }
  /// <summary>
  /// Moves the old "ETS2" cegonha runtime out of the plugins folder. The file must be 1 to 67108864
  /// bytes, which is 64 MiB. It is copied to a permanent backup whose hash must match both the
  /// backup and the original. The change is recorded as quarantined before the delete, so a failure
  /// later in the transaction puts the file back.
  /// </summary>
  private void QuarantineLegacyCegonha(string exe){string pluginDir=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exe))!,"plugins");string old=Path.Combine(pluginDir,"vit_cegonha_runtime09.dll");if(!File.Exists(old))return;if((File.GetAttributes(old)&FileAttributes.ReparsePoint)!=0||new FileInfo(old).LinkTarget!=null)throw new UnauthorizedAccessException("VMG_CEGONHA_LEGACY_PLUGIN_REDIRECTED");string sha=VmProductPluginInstaller.HashFile(old);long len=new FileInfo(old).Length;if(len<=0||len>67108864)throw new InvalidDataException("VMG_CEGONHA_LEGACY_FILE_SIZE_UNSAFE");string appData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);string root=Path.Combine(appData,"BriteRen-BR","protected-native-backups","vm_loading_cegonha","ETS2");Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,root);Directory.CreateDirectory(root);Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,root);string backup=Path.Combine(root,"vit_cegonha_runtime09."+DateTime.UtcNow.ToString("yyyyMMddTHHmmss",System.Globalization.CultureInfo.InvariantCulture)+"."+Guid.NewGuid().ToString("N")+".bak");File.Copy(old,backup,false);if(!VmProductPluginInstaller.HashFile(backup).Equals(sha,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_CEGONHA_LEGACY_BACKUP_INVALID");if(!VmProductPluginInstaller.HashFile(old).Equals(sha,StringComparison.OrdinalIgnoreCase))throw new IOException("VMG_CEGONHA_LEGACY_CHANGED_DURING_BACKUP");var change=new Change{Destination=old,OriginalBackup=backup,HadOriginal=true,OriginalSha=sha,InstalledSha="",Quarantined=true};_changes.Add(change);VmGuardNativeFileRecovery.RetryLocked(()=>File.Delete(old));if(File.Exists(old))throw new IOException("VMG_CEGONHA_LEGACY_QUARANTINE_FAILED");}
  /// <summary>
  /// Replaces a known earlier build of a cacamba file. It returns false unless the desired entry
  /// has exactly one of the two name and size pairs below and the current file matches the paired
  /// length and hash. It returns true once the new bytes are in place and verified.
  /// </summary>
  private bool TryMigrateKnownCacambaBeta(Plugin file, string target){
   long knownLength;string knownSha;
   if(file.FileName=="BRX_Dynamic.dll"&&file.Size==241152){knownLength=265728;knownSha="BB51C0C51661194CB8983DEBA4644544C7AE69EAE1D7180F39A54B69E58143AD";}
   else if(file.FileName=="BRX_Dynamic.ini"&&file.Size==186){knownLength=278;knownSha="0A96A37A11114EA8A9981FF4BB15E808253FB46F71630B390DD242E36D0D31A4";}
   else return false;
   var fi=new FileInfo(target);if(fi.Length!=knownLength||!VmProductPluginInstaller.HashFile(target).Equals(knownSha,StringComparison.OrdinalIgnoreCase))return false;
   string appData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);string backupDir=Path.Combine(appData,"BriteRen-BR","protected-native-backups","vm_cacamba","ETS2");Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,backupDir);Directory.CreateDirectory(backupDir);Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,backupDir);
   string backup=Path.Combine(backupDir,file.FileName+"."+DateTime.UtcNow.ToString("yyyyMMddTHHmmss",System.Globalization.CultureInfo.InvariantCulture)+"."+Guid.NewGuid().ToString("N")[..8]+".bak");
   File.Copy(target,backup,false);
   if(new FileInfo(backup).Length!=knownLength||!VmProductPluginInstaller.HashFile(backup).Equals(knownSha,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMOD3_CACAMBA_KNOWN_BETA_BACKUP_HASH_INVALID");
   // A new GUID in the pending name keeps it distinct beside the target; the finally block deletes
   // it if Replace did not consume it.
   string pending=target+".approved-"+Guid.NewGuid().ToString("N");
   var change=new Change{Destination=target,HadOriginal=true,OriginalBackup=backup,OriginalSha=knownSha,InstalledSha=file.Sha256};
   try{
    using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(file.Resource)){
     if(s==null||s.Length!=file.Size)throw new CryptographicException("VMOD3_CACAMBA_COMMERCIAL_RESOURCE_MISSING");
     using(var o=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.CopyTo(o);o.Flush(true);}
    }
    if(new FileInfo(pending).Length!=file.Size||!VmProductPluginInstaller.HashFile(pending).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMOD3_CACAMBA_COMMERCIAL_SHA_INVALID");
    // The change is recorded just before Replace, so a failure in Replace or in the final hash
    // check is undone by Dispose from the permanent backup.
    _changes.Add(change);
    VmGuardNativeFileRecovery.RetryLocked(()=>File.Replace(pending,target,null));
    if(!VmProductPluginInstaller.HashFile(target).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMOD3_CACAMBA_UPGRADE_TARGET_SHA_INVALID");
    return true;
   } finally { if(File.Exists(pending))File.Delete(pending); }
  }
  /// <summary>
  /// Replaces an existing multi-file product file of another build. It first keeps a permanent,
  /// hash-checked backup and records the change for rollback. Only the 17 listed names are allowed.
  /// Shared BRX_Dynamic files are replaced only when they match one of the listed earlier builds;
  /// otherwise they are left in place.
  /// </summary>
  private void UpgradePinnedOwnerProductWithPermanentBackup(Plugin file,string target){
   string[] allowed=new[]{"vit_bau_runtime12.dll","ixlalin_bau_cargas.dll","ixlalin_bau_cargas.ini","ixlalin_sider_cargas.dll","ixlalin_sider_cargas.ini","BRX_Dynamic.dll","BRX_Dynamic.ini",@"ixlalin_cacamba_audio\air_release.wav",@"ixlalin_cacamba_audio\hydraulic_raise.wav","ixlalin_cegonha_cargas.dll","ixlalin_cegonha_cargas.ini","ixlalin_cegonha_som.dll","ixlalin_constellation_cargas.dll","ixlalin_constellation_cargas.ini",@"ixlalin_cegonha_audio\car_engine.wav",@"ixlalin_cegonha_audio\platform_roll.wav",@"ixlalin_cegonha_audio\som.ini"};
   if(!allowed.Contains(file.FileName))throw new UnauthorizedAccessException("VMG_OWNER_PLUGIN_UPGRADE_FILENAME_REJECTED");
   // Chooses the backup folder from the name prefix. For example, @"ixlalin_cegonha_audio\som.ini"
   // starts with "ixlalin_cegonha_" and goes to vm_loading_cegonha, and any allowed name with no
   // earlier match falls through to vm_sider.
   string productFolder=file.FileName.StartsWith("BRX_",StringComparison.Ordinal)||file.FileName.StartsWith("ixlalin_cacamba_audio",StringComparison.Ordinal)?"vm_cacamba":file.FileName.StartsWith("vit_bau_",StringComparison.Ordinal)||file.FileName.StartsWith("ixlalin_bau_",StringComparison.Ordinal)?"vm_loading":file.FileName.StartsWith("ixlalin_cegonha_",StringComparison.Ordinal)?"vm_loading_cegonha":file.FileName.StartsWith("ixlalin_constellation_",StringComparison.Ordinal)?"vm_constellation_dinamico":"vm_sider";
   if(!File.Exists(target)||(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0||new FileInfo(target).LinkTarget!=null)throw new UnauthorizedAccessException("VMG_OWNER_PLUGIN_UPGRADE_TARGET_REDIRECTED");
   string origSha=VmProductPluginInstaller.HashFile(target);
   // A target that already matches needs no backup and records no change.
   if(origSha.Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))return;
   // The DLL passes only if it matches one of two length and hash pairs, and the INI below only
   // one pair. Every other allowed file is replaced whatever its current content.
   if(file.FileName=="BRX_Dynamic.dll"&&(new FileInfo(target).Length!=241152||!origSha.Equals("10B3DD637131D51E99826FE1E894315A38D56ACEFFEDDC2331AC1034D9CA591A",StringComparison.OrdinalIgnoreCase))&&(new FileInfo(target).Length!=265728||!origSha.Equals("BB51C0C51661194CB8983DEBA4644544C7AE69EAE1D7180F39A54B69E58143AD",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("VMG_RODOTREM_UNKNOWN_SHARED_DLL_PRESERVED");
   if(file.FileName=="BRX_Dynamic.ini"&&(new FileInfo(target).Length!=186||!origSha.Equals("0A9159DCA93BCC9A28EB6868CEF94C9D27407301EE7F5A9B76964076A9E3320A",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("VMG_RODOTREM_UNKNOWN_SHARED_INI_PRESERVED");
   string appData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   string root=Path.Combine(appData,"BriteRen-BR","protected-native-backups",productFolder,"ETS2");
   Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,root);Directory.CreateDirectory(root);Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,root);
   // Path.GetFileName drops any audio subfolder, so nested files are backed up under their leaf
   // name.
   string backup=Path.Combine(root,Path.GetFileName(file.FileName)+"."+DateTime.UtcNow.ToString("yyyyMMddTHHmmss",System.Globalization.CultureInfo.InvariantCulture)+"."+Guid.NewGuid().ToString("N")[..8]+".bak");
   File.Copy(target,backup,false);if(VmProductPluginInstaller.HashFile(backup)!=origSha)throw new CryptographicException("VMG_OWNER_PLUGIN_BACKUP_SHA_MISMATCH");
   string pending=target+".vmguard-approved-"+Guid.NewGuid().ToString("N");
   try{
    using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(file.Resource)){
     if(s==null||s.Length!=file.Size)throw new CryptographicException("VMG_OWNER_PLUGIN_OFFICIAL_RESOURCE_INVALID");
     using(var o=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.CopyTo(o);o.Flush(true);}
    }
    if(new FileInfo(pending).Length!=file.Size||!VmProductPluginInstaller.HashFile(pending).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_OWNER_PLUGIN_OFFICIAL_SHA_MISMATCH");
    // The target is hashed again just before Replace, so a file that changed after the backup was
    // taken is not overwritten.
    if(VmProductPluginInstaller.HashFile(target)!=origSha)throw new IOException("VMG_OWNER_PLUGIN_CHANGED_WHILE_UPGRADING");
    var change=new Change{Destination=target,HadOriginal=true,OriginalBackup=backup,OriginalSha=origSha,InstalledSha=file.Sha256};
    _changes.Add(change);
    VmGuardNativeFileRecovery.RetryLocked(()=>File.Replace(pending,target,null));
    if(!VmProductPluginInstaller.HashFile(target).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_OWNER_PLUGIN_REPLACED_SHA_MISMATCH");
   } finally { if(File.Exists(pending))File.Delete(pending); }
  }
  /// <summary>
  /// Brings one multi-file entry into place. A matching file is left alone. An existing file of
  /// another build goes through the beta migration or the backed-up upgrade. A missing file is
  /// written from its resource and recorded so that rollback deletes it.
  /// </summary>
  private void EnsureNewPinnedFile(Plugin file,string gameExecutable){
   string pluginDir=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!,"plugins");
   if(Directory.Exists(pluginDir)&&(File.GetAttributes(pluginDir)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMOD3_NEW_PLUGIN_DIRECTORY_REDIRECTED");
   Directory.CreateDirectory(pluginDir);
   var target=Path.Combine(pluginDir,file.FileName);var targetDir=Path.GetDirectoryName(target)!;
   // Only the two audio subfolders may appear under plugins; a file with that folder's name, or a
   // redirected folder, is rejected before it is created.
   if(!targetDir.Equals(pluginDir,StringComparison.OrdinalIgnoreCase)){var name=Path.GetFileName(targetDir);if(name!="ixlalin_cegonha_audio"&&name!="ixlalin_cacamba_audio")throw new UnauthorizedAccessException("VMG_PRODUCT_NESTED_DIR_NOT_APPROVED");if(File.Exists(targetDir)||(Directory.Exists(targetDir)&&(File.GetAttributes(targetDir)&FileAttributes.ReparsePoint)!=0))throw new UnauthorizedAccessException("VMG_PRODUCT_AUDIO_DIR_REDIRECTED");Directory.CreateDirectory(targetDir);}
   if(File.Exists(target)){if((File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0||new FileInfo(target).LinkTarget!=null)throw new UnauthorizedAccessException("VMOD3_NEW_PLUGIN_REDIRECTED");if(new FileInfo(target).Length==file.Size&&VmProductPluginInstaller.HashFile(target).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))return;if(TryMigrateKnownCacambaBeta(file,target))return;UpgradePinnedOwnerProductWithPermanentBackup(file,target);return;}
   string appData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,_root);
   Directory.CreateDirectory(_root);
   Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,_root);
   // Staging sits beside the target, inside the audio subfolder for nested entries, so the Move
   // below stays within the plugins tree.
   string staging=Path.Combine(pluginDir,file.FileName+".pending-"+Guid.NewGuid().ToString("N"));
   try{
    using(var source=Assembly.GetExecutingAssembly().GetManifestResourceStream(file.Resource)){
     if(source==null||source.Length!=file.Size)throw new CryptographicException("VMOD3_NEW_RESOURCE_NOT_EMBEDDED");
     using(var output=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None)){source.CopyTo(output);output.Flush(true);}
    }
    if(new FileInfo(staging).Length!=file.Size||!VmProductPluginInstaller.HashFile(staging).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMOD3_NEW_RESOURCE_SHA_INVALID");
    // overwrite false makes the Move fail if a file appeared at the target after the existence
    // check above.
    VmGuardNativeFileRecovery.RetryLocked(()=>File.Move(staging,target,overwrite:false));
    // Recorded with HadOriginal false, so Restore deletes this file if it still has the installed
    // hash.
    _changes.Add(new Change{Destination=target,HadOriginal=false,InstalledSha=file.Sha256});
   } finally { if(File.Exists(staging))File.Delete(staging); }
  }
  /// <summary>
  /// Removes the offline collision DLL, which must match its pinned length and hash. A backup with
  /// a checked hash is kept first, and the removal is recorded as quarantined. If the delete fails,
  /// the record and the backup are both removed before the exception is rethrown.
  /// </summary>
  private void QuarantineKnownOfflineCollisionPlugin(string pluginDir){
   string source=Path.Combine(pluginDir,"vm_collision_f250_m14_offline.dll");if(!File.Exists(source))return;
   if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMOD3_COLLISION_OFFLINE_PLUGIN_REDIRECTED");
   if(new FileInfo(source).Length!=293376||!string.Equals(VmProductPluginInstaller.HashFile(source),"0ADEC11A4E21358C44EAE4398BBE9FA9EE9FC8E0ACE5788788E0655283097A87",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("VMOD3_COLLISION_DUPLICATE_RUNTIME_PLUGIN");
   string appData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   string backupDir=Path.Combine(appData,"BriteRen-BR","protected-native-backups","vm_collision","ETS2");
   Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,backupDir);Directory.CreateDirectory(backupDir);Vm3ProtectedDelivery.AssertCacheDirectoryTree(appData,backupDir);
   string backup=Path.Combine(backupDir,"vm_collision_f250_m14_offline.dll."+DateTime.UtcNow.ToString("yyyyMMddTHHmmss",System.Globalization.CultureInfo.InvariantCulture)+"."+Guid.NewGuid().ToString("N")[..8]+".bak");
   File.Copy(source,backup,false);
   // A backup whose hash does not match is deleted at once, so no unverified copy stays in the
   // backup folder.
   if(!string.Equals(VmProductPluginInstaller.HashFile(backup),"0ADEC11A4E21358C44EAE4398BBE9FA9EE9FC8E0ACE5788788E0655283097A87",StringComparison.OrdinalIgnoreCase)){File.Delete(backup);throw new CryptographicException("VMOD3_COLLISION_OFFLINE_BACKUP_HASH_MISMATCH");}
   var change=new Change{Destination=source,OriginalBackup=backup,HadOriginal=true,OriginalSha="0ADEC11A4E21358C44EAE4398BBE9FA9EE9FC8E0ACE5788788E0655283097A87",InstalledSha="",Quarantined=true};
   _changes.Add(change);
   try{File.Delete(source);if(File.Exists(source))throw new IOException("VMOD3_COLLISION_OFFLINE_QUARANTINE_FAILED");}
   catch{_changes.Remove(change);try{if(File.Exists(backup))File.Delete(backup);}catch{}throw;}
  }
  /// <summary>
  /// Verifies every recorded change before marking the transaction committed. A quarantined change
  /// must have its destination absent and its backup still matching OriginalSha. Any other change
  /// must be a plain file with InstalledSha. A failure throws with the transaction uncommitted, so
  /// Dispose rolls back.
  /// </summary>
  internal void Commit(){if(_disposed||_committed)throw new InvalidOperationException("VMOD3_NATIVE_TRANSACTION_ALREADY_CLOSED");foreach(var c in _changes){if(c.Quarantined){if(File.Exists(c.Destination)||!File.Exists(c.OriginalBackup)||!string.Equals(VmProductPluginInstaller.HashFile(c.OriginalBackup),c.OriginalSha,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMOD3_NATIVE_TRANSACTION_COMMIT_INVALID");}else if(!File.Exists(c.Destination)||(File.GetAttributes(c.Destination)&FileAttributes.ReparsePoint)!=0||!string.Equals(VmProductPluginInstaller.HashFile(c.Destination),c.InstalledSha,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMOD3_NATIVE_TRANSACTION_COMMIT_INVALID");}_committed=true;}
  /// <summary>
  /// Undoes one change. It does nothing when the original is already in place, and throws when the
  /// destination holds content that is neither the original nor the installed file. Backups are
  /// hash-checked before and after they are copied back.
  /// </summary>
  private static void Restore(Change item){
   string dir=Path.GetDirectoryName(item.Destination)!;
   if(Directory.Exists(dir)&&(File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMOD3_NATIVE_ROLLBACK_PLUGIN_FOLDER_CHANGED");
   if(item.Quarantined){
    // A quarantined file that has reappeared with its original hash counts as restored; reappeared
    // with other content, it is a concurrent change and throws.
    if(File.Exists(item.Destination)){if((File.GetAttributes(item.Destination)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMOD3_NATIVE_ROLLBACK_DESTINATION_REDIRECTED");if(string.Equals(VmProductPluginInstaller.HashFile(item.Destination),item.OriginalSha,StringComparison.OrdinalIgnoreCase))return;throw new IOException("VMOD3_NATIVE_ROLLBACK_CONCURRENT_CHANGE");}
    if(!File.Exists(item.OriginalBackup)||!string.Equals(VmProductPluginInstaller.HashFile(item.OriginalBackup),item.OriginalSha,StringComparison.OrdinalIgnoreCase))throw new IOException("VMOD3_NATIVE_ROLLBACK_BACKUP_CORRUPTED");
    File.Copy(item.OriginalBackup,item.Destination,false);
    if(!string.Equals(VmProductPluginInstaller.HashFile(item.Destination),item.OriginalSha,StringComparison.OrdinalIgnoreCase))throw new IOException("VMOD3_NATIVE_ROLLBACK_RESTORE_FAILED");
    return;
   }
   // For a new file, that is HadOriginal false: if it still holds InstalledSha it is deleted, and
   // if it is already gone nothing is done.
   bool currentExists=File.Exists(item.Destination);
   if(currentExists){
    if((File.GetAttributes(item.Destination)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMOD3_NATIVE_ROLLBACK_DESTINATION_REDIRECTED");
    string current=VmProductPluginInstaller.HashFile(item.Destination);
    // A destination that already holds the original hash needs nothing more, so running Restore a
    // second time on it is harmless.
    if(item.HadOriginal&&current==item.OriginalSha)return;
    if(current!=item.InstalledSha)throw new IOException("VMOD3_NATIVE_ROLLBACK_CONCURRENT_CHANGE");
   }else if(item.HadOriginal)throw new IOException("VMOD3_NATIVE_ROLLBACK_MISSING_ORIGINAL");
   if(item.HadOriginal){if(!File.Exists(item.OriginalBackup)||VmProductPluginInstaller.HashFile(item.OriginalBackup)!=item.OriginalSha)throw new IOException("VMOD3_NATIVE_ROLLBACK_BACKUP_CORRUPTED");File.Copy(item.OriginalBackup,item.Destination,overwrite:true);if(VmProductPluginInstaller.HashFile(item.Destination)!=item.OriginalSha)throw new IOException("VMOD3_NATIVE_ROLLBACK_RESTORE_FAILED");}
   else if(currentExists)File.Delete(item.Destination);
  }
  /// <summary>
  /// Runs at most once. Without a commit, changes are restored newest first, so an install is
  /// undone before an earlier quarantine. Every restore is tried, and only the first failure is
  /// kept. The rollback folder is deleted only when all restores succeeded, so its backups survive
  /// a failed rollback.
  /// </summary>
  public void Dispose(){if(_disposed)return;_disposed=true;Exception failure=null;if(!_committed)for(int i=_changes.Count-1;i>=0;i--){try{Restore(_changes[i]);}catch(Exception e){failure??=e;}}if(failure==null)try{if(Directory.Exists(_root))Directory.Delete(_root,true);}catch(IOException){}if(failure!=null)throw new IOException("VMOD3_NATIVE_TRANSACTION_ROLLBACK_FAILED",failure);}
  /// <summary>
  /// Destination is the plugin path. OriginalBackup and OriginalSha describe the file that was
  /// there before, and InstalledSha is the written file's digest, empty for quarantines.
  /// HadOriginal says whether a file existed before, and Quarantined marks a removal rather than a
  /// write.
  /// </summary>
  private sealed class Change{internal string Destination,OriginalBackup,OriginalSha,InstalledSha;internal bool HadOriginal,Quarantined;}
 }
}
