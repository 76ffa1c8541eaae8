/*
 * Checks that purchased VM3 release packages and their game files are intact, keeps a per-device
 * encrypted cache of verified package sources, and copies selected packages into the game's mod
 * folder. Vm3ProtectionReview provides the release and file checks that the other two classes call
 * before they touch disk. PrefetchAsync fetches a plaintext source, StoreVerifiedSourceAsync
 * encrypts it under a fresh AES key, and RestoreAuthorizedSource decrypts it back to a temp .scs,
 * rechecking length and SHA-256 on each pass. Vm3SelectedScsInstall stages a verified original
 * under a canonical name and refuses while the game runs. The only shared state is the cache root
 * and a one-slot semaphore that serializes prefetches.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BriteRen;
using BriteRen.Vmod3;

namespace VMGuardLauncher;
/// <summary>
/// Stateless checks on releases, on single files and on installed game plugins, each reporting its
/// result as a value or a status code rather than by throwing.
/// </summary>
internal static class Vm3ProtectionReview
{
    /// <summary>
    /// Two packages count as the same release only if every identity, size and URL field matches
    /// ordinally; the two hashes are compared case-insensitively, so upper- and lower-case hex
    /// spellings of the same digest are equal.
    /// </summary>
    internal static bool ExactRelease(Vm3OwnedPackage a, Vm3OwnedPackage b) => a.ProductId == b.ProductId && a.ArtifactId == b.ArtifactId && a.ReleaseId == b.ReleaseId && a.Version == b.Version && a.Game == b.Game && a.FileName == b.FileName && a.DownloadUrl == b.DownloadUrl && a.PackageSize == b.PackageSize && a.SourceSize == b.SourceSize && StringComparer.OrdinalIgnoreCase.Equals(a.PackageHash,b.PackageHash) && StringComparer.OrdinalIgnoreCase.Equals(a.SourceHash,b.SourceHash);
    /// <summary>
    /// All five gates must pass and are evaluated left to right with short-circuiting, so a QA
    /// artifact is rejected before any catalog lookup runs.
    /// </summary>
    internal static bool ValidRelease(Vm3OwnedPackage p) => !Vm3PaidReleaseCompatibilityGate.IsNonCommercialQaArtifact(p.ArtifactId,p.ReleaseId,p.PackageHash) && Vm3ProtectedDelivery.CatalogHasUnambiguousGame(p.Game,p.ArtifactId) && Vm3ProtectedDelivery.SupportedProductGame(p.ProductId,p.ArtifactId,p.Game) && Vmod3CatalogDelivery.Validate(p.ProductId,p.ArtifactId,p.FileName,p.ReleaseId,p.DownloadUrl,p.PackageHash,p.PackageSize) && Vmod3CatalogDelivery.ValidSourceHash(p.SourceHash,p.SourceSize);
    /// <summary>
    /// Classifies a file by trying its cheapest and strongest failures first: bad parameters, a
    /// linked parent folder, a missing file, a linked file, a wrong length, and finally a full
    /// SHA-256 comparison.
    /// </summary>
    internal static Vm3FileHealth ProbeFile(string filename,long expectedLength,string sha256)
    {
        // A non-positive length, or a hash that is not 64 characters long, can never match, so the
        // result is Modified without any disk access.
        if(expectedLength<=0 || sha256==null || sha256.Length!=64) return Vm3FileHealth.Modified;
        string full=Path.GetFullPath(filename);
        string? directory=Path.GetDirectoryName(full);
        // A path with no parent directory, such as a drive root, is treated as Redirected rather
        // than probed.
        if(string.IsNullOrWhiteSpace(directory)) return Vm3FileHealth.Redirected;
        if(Directory.Exists(directory))
        {
            // If the parent directory is a reparse point or a link, the result is Redirected even
            // when the file content would match.
            if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0 || new DirectoryInfo(directory).LinkTarget!=null) return Vm3FileHealth.Redirected;
        }
        // File.Exists is false for a link whose target is gone; LinkTarget tells that case
        // (Redirected) apart from a plainly absent file (Missing).
        if(!File.Exists(full))return new FileInfo(full).LinkTarget==null?Vm3FileHealth.Missing:Vm3FileHealth.Redirected;
        if((File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0 || new FileInfo(full).LinkTarget!=null)return Vm3FileHealth.Redirected;
        var info=new FileInfo(full);
        // The length is compared before hashing, so a file of the wrong size is never read in
        // full.
        if(info.Length!=expectedLength)return Vm3FileHealth.Modified;
        using var raw=new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept a
        // lowercase expected hash.
        return string.Equals(Convert.ToHexString(SHA256.HashData(raw)),sha256,StringComparison.OrdinalIgnoreCase)?Vm3FileHealth.Healthy:Vm3FileHealth.Modified;
    }
    /// <summary>
    /// Returns a status code for a product's plugin DLL. The checks run in order: the game root,
    /// the game name, the product-to-DLL mapping, the exact game executable, the DLL's presence,
    /// link detection, and finally the runtime assertion.
    /// </summary>
    internal static string PluginState(string product,string game,string root)
    {
        if(string.IsNullOrWhiteSpace(root))return "JOGO_NAO_LOCALIZADO";
        if(game!="ETS2" && game!="ATS")return "JOGO_INVALIDO";
        // Switch arms are tried top to bottom. vm_loading_cegonha on ETS2 hits its guarded arm,
        // and on ATS it falls to the unguarded arm. vm_loading maps to one DLL for both games.
        // vm_sider on ATS matches nothing and gets "".
        string dll=product switch
        {"vm_sider" when game=="ETS2"=>"ixlalin_sider_cargas.dll","vm_cacamba" when game=="ETS2"=>"BRX_Dynamic.dll","vm_constellation_dinamico" when game=="ETS2"=>"ixlalin_constellation_cargas.dll","vm_loading"=>"vit_bau_runtime12.dll","vm_loading_cegonha" when game=="ETS2"=>"ixlalin_cegonha_cargas.dll","vm_loading_cegonha"=>"vit_cegonha_runtime09.dll","vm_collision" when game=="ETS2"||game=="ATS"=>"ixlalin_damage_system_build93.dll",_=>""};
        // An empty mapping means this product has no approved DLL for this game.
        if(dll.Length==0)return "VARIANTE_NAO_HOMOLOGADA";
        string exe=Path.Combine(root,"bin","win_x64",game=="ETS2"?"eurotrucks2.exe":"amtrucks.exe");
        // The executable must pass the exact-game check even when the plugin file is present;
        // otherwise the root is reported as the wrong game.
        if(!VmGameRouting.IsExactGameExecutable(exe,game))return "JOGO_INVALIDO";
        string path=Path.Combine(root,"bin","win_x64","plugins",dll);
        // As in ProbeFile, a dangling link is reported as redirected rather than not yet
        // installed.
        if(!File.Exists(path))return new FileInfo(path).LinkTarget==null?"DLL_AINDA_NAO_INSTALADA":"DLL_REDIRECIONADA";
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0 || new FileInfo(path).LinkTarget!=null)return "DLL_REDIRECIONADA";
        // AssertInstalledRuntime reports problems by throwing. The duplicate-plugin message is
        // caught first and becomes DLL_DUPLICADA. The other listed exception types become
        // DLL_VERSAO_DIVERGENTE, and any other type propagates to the caller.
        try { VmProductPluginInstaller.AssertInstalledRuntime(product,game,exe); return "DLL_SHA256_OK"; }
        catch(InvalidDataException e) when(e.Message=="VMOD3_CEGONHA_DUPLICATE_TELEMETRY_PLUGIN"){return "DLL_DUPLICADA";}
        catch(Exception e) when(e is UnauthorizedAccessException or CryptographicException or IOException or InvalidDataException){return "DLL_VERSAO_DIVERGENTE";}
    }
}

/// <summary>
/// Encrypted cache of package sources. There is one file per device-hash prefix, game, artifact and
/// source-hash prefix. The layout is: a uint magic, a format byte, an int wrapped-key length, the
/// wrapped key, a 16-byte IV, then AES-256-CBC ciphertext with PKCS7 padding.
/// </summary>
internal static class Vm3SecurePhysicalPrecache
{
    /// <summary>
    /// Limit is 8L&lt;&lt;30, that is 8 GiB, the largest SourceSize the cache accepts.
    /// </summary>
    private const uint Magic=0x43504D56;private const byte Format=1;private const long Limit=8L<<30;
    /// <summary>
    /// Lets one prefetch at a time download and encrypt, across the whole process.
    /// </summary>
    private static readonly SemaphoreSlim Gate=new(1,1);
    /// <summary>
    /// Allows 6 to 100 letters, digits, underscores or hyphens, so the artifact can sit inside a
    /// file name with no separators.
    /// </summary>
    private static readonly Regex Artifact=new("^[A-Za-z0-9_-]{6,100}$",RegexOptions.Compiled|RegexOptions.CultureInvariant);
    private static readonly Regex Hex64=new("^[0-9a-fA-F]{64}$",RegexOptions.Compiled|RegexOptions.CultureInvariant);
    private static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IxlalinMods","VMGuardLauncher","protected-scs-precache");
    /// <summary>
    /// Builds the cache path as Root\&lt;first 16 device
    /// chars&gt;\&lt;game&gt;\&lt;artifact&gt;_&lt;first 24 source-hash chars, lowercased&gt;.vmpc.
    /// For example, artifact "abc_ets2" with a source hash starting "ABCDEF0123" gives a name
    /// beginning "abc_ets2_abcdef0123". Any invalid input throws instead of returning a path.
    /// </summary>
    private static string CachePath(Vm3OwnedPackage entry,string device)
    {
        if(!Vm3ProtectionReview.ValidRelease(entry)||!Artifact.IsMatch(entry.ArtifactId)||!Hex64.IsMatch(entry.SourceHash)||!Hex64.IsMatch(device)||entry.SourceSize<8||entry.SourceSize>Limit||entry.Game is not("ETS2" or "ATS"))throw new InvalidDataException("VMG_PRECACHE_RELEASE_INVALID");
        return Path.Combine(Root,device[..16],entry.Game,entry.ArtifactId+"_"+entry.SourceHash[..24].ToLowerInvariant()+".vmpc");
    }
    private static void ValidateDirectory(string path)
    {
        // Walks the path one component at a time downward from local app data and rejects any
        // existing component that is a reparse point; components that do not exist yet are
        // skipped.
        string full=Path.GetFullPath(path),root=Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),current=root;
        // Appending the separator stops a sibling folder whose name merely starts with the app
        // data path from passing the check.
        if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("VMG_PRECACHE_NOT_LOCAL_APPDATA");
        foreach(string part in full[root.Length..].Split(Path.DirectorySeparatorChar,StringSplitOptions.RemoveEmptyEntries))
        {
            current=Path.Combine(current,part);
            if(Directory.Exists(current)&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMG_PRECACHE_SYMLINK_BLOCKED");
        }
    }
    private static void PrepareDirectory(string path)
    {
        // The first pass rejects links already on the path. The second pass checks the folders
        // CreateDirectory just made, which the first pass skipped because they did not exist yet.
        ValidateDirectory(path);
        Directory.CreateDirectory(path);
        ValidateDirectory(path);
        // Hiding is best effort: an access-denied error leaves the folders visible but does not
        // fail the store.
        try
        {
            // Inside Root, this hides Root, the parent of path (the device folder when path is a
            // game folder) and path itself; anywhere else, only path is hidden.
            if(path.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            {
                string? owned=Path.GetDirectoryName(path);
                foreach(string? folder in new[]{Root,owned,path})
                {
                    if(folder is not null && Directory.Exists(folder)) { FileAttributes attributes=File.GetAttributes(folder); File.SetAttributes(folder,attributes|FileAttributes.Hidden); }
                }
            }
            else { var attributes=File.GetAttributes(path); File.SetAttributes(path,attributes|FileAttributes.Hidden); }
        }
        catch(UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Expects a cache file path, so parent is the game folder and owned is the device folder.
    /// Unlike PrepareDirectory, it throws if any of these folders is missing or linked.
    /// </summary>
    private static void EnsureExistingEncryptedCacheHidden(string path)
    {
        string parent=Path.GetDirectoryName(path)!;
        ValidateDirectory(parent);
        // Only acts on a real, unlinked cache file; otherwise it leaves the folders as they are.
        if(!RealFile(path))return;
        string? owned=Path.GetDirectoryName(parent);
        foreach(string? folder in new[]{Root,owned,parent})
        {
            if(!Directory.Exists(folder))throw new IOException("VMG_PRECACHE_OWNED_FOLDER_MISSING");
            var attributes=File.GetAttributes(folder);
            if((attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("VMG_PRECACHE_LINKED_FOLDER_BLOCKED");
            if((attributes&FileAttributes.Hidden)==0)File.SetAttributes(folder,attributes|FileAttributes.Hidden);
        }
        var fileAttributes=File.GetAttributes(path);
        if((fileAttributes&FileAttributes.ReparsePoint)!=0)throw new IOException("VMG_PRECACHE_LINKED_FILE_BLOCKED");
        if((fileAttributes&FileAttributes.Hidden)==0)File.SetAttributes(path,fileAttributes|FileAttributes.Hidden);
    }
    private static bool RealFile(string file)
    {
        if(!File.Exists(file))return false;
        var info=new FileInfo(file);return (info.Attributes&FileAttributes.ReparsePoint)==0 && info.LinkTarget==null;
    }
    /// <summary>
    /// Presence is judged by size alone. For example, SourceSize 1000 pads to 1008 bytes of
    /// ciphertext; with a 200-byte wrapped key the header is 225 bytes, giving 1233 bytes in total,
    /// inside the window of 1000 to 5096. Any listed exception means not present.
    /// </summary>
    internal static bool IsPresent(Vm3OwnedPackage entry,string device)
    {
        try{string path=CachePath(entry,device);ValidateDirectory(Path.GetDirectoryName(path)!);if(!RealFile(path))return false;long length=new FileInfo(path).Length;bool present=length>entry.SourceSize && length<entry.SourceSize+4096;if(present)EnsureExistingEncryptedCacheHidden(path);return present;}
        catch(Exception e) when(e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException) {return false;}
    }
    internal static async Task<bool> PrefetchAsync(Vm3OwnedPackage entry,Vm3ProtectedDelivery delivery,string bearer,string device,CancellationToken ct=default)
    {
        if(!Vm3ProtectionReview.ValidRelease(entry))return false;
        // Fast path taken without the gate.
        if(IsPresent(entry,device))return true;
        await Gate.WaitAsync(ct);
        try
        {
            // Checked again after acquiring the gate, because a caller that held it may have just
            // filled this entry.
            if(IsPresent(entry,device))return true;
            // Needs room for twice SourceSize plus 512 MiB on Root's drive. For example, a 1 GiB
            // source requires 2.5 GiB free, otherwise the method returns false without
            // downloading.
            if(new DriveInfo(Path.GetPathRoot(Root)!).AvailableFreeSpace<entry.SourceSize*2+512L*1024*1024)return false;
            string source=await delivery.DownloadAuthorizedPhysicalFallbackAsync(entry,bearer,device,ct);
            // The plaintext temp file is deleted whatever the outcome. If that deletion reports
            // failure, the thrown IOException replaces any exception from storing.
            try{await StoreVerifiedSourceAsync(entry,source,device,ct);return IsPresent(entry,device);}
            finally{if(!Vm3ProtectedDelivery.DeleteAuthorizedPhysicalTemp(entry,source))throw new IOException("VMG_PRECACHE_PLAINTEXT_CLEANUP_FAILED");}
        }
        finally{Gate.Release();}
    }
    /// <summary>
    /// Encrypts into a uniquely named .partial file next to the destination and moves it into place
    /// only after the hash and size checks pass. The stage file and both key buffers are cleared in
    /// finally.
    /// </summary>
    internal static async Task StoreVerifiedSourceAsync(Vm3OwnedPackage entry,string source,string device,CancellationToken ct=default)
    {
        string destination=CachePath(entry,device);PrepareDirectory(Path.GetDirectoryName(destination)!);
        // The source must be a real file of exactly SourceSize bytes before any key is made.
        if(!RealFile(source)||new FileInfo(source).Length!=entry.SourceSize)throw new InvalidDataException("VMG_PRECACHE_SOURCE_INVALID");
        string stage=destination+"."+Guid.NewGuid().ToString("N")+".partial";byte[]? clearKey=null,wrappedKey=null;
        try
        {
            // Each store gets a new random key and IV. The wrapped-key length bounds here match
            // those RestoreAuthorizedSource enforces when reading.
            using var aes=Aes.Create();aes.KeySize=256;aes.Mode=CipherMode.CBC;aes.Padding=PaddingMode.PKCS7;aes.GenerateKey();aes.GenerateIV();clearKey=aes.Key;wrappedKey=Dpapi.Protect(clearKey);if(wrappedKey.Length<24 || wrappedKey.Length>4096)throw new CryptographicException("VMG_PRECACHE_DPAPI_INVALID");
            using(var output=new FileStream(stage,FileMode.CreateNew,FileAccess.Write,FileShare.None,1024*1024,FileOptions.Asynchronous))
            {
                // The header is written in the same order RestoreAuthorizedSource reads it.
                // leaveOpen keeps output usable for the ciphertext that follows.
                using(var header=new BinaryWriter(output,Encoding.UTF8,true)){header.Write(Magic);header.Write(Format);header.Write(wrappedKey.Length);header.Write(wrappedKey);header.Write(aes.IV);}
                using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,1024*1024,FileOptions.Asynchronous))using(var encrypt=new CryptoStream(output,aes.CreateEncryptor(),CryptoStreamMode.Write,true))
                using(var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    byte[] buffer=new byte[1024*1024];long copied=0;
                    // The plaintext is hashed as it is encrypted. Reading past SourceSize aborts
                    // at once rather than after the whole file.
                    while(true){int n=await input.ReadAsync(buffer.AsMemory(),ct);if(n==0)break;copied+=n;if(copied>entry.SourceSize)throw new InvalidDataException("VMG_PRECACHE_OVERFLOW");hash.AppendData(buffer,0,n);await encrypt.WriteAsync(buffer.AsMemory(0,n),ct);}
                    // A short read or a hash mismatch throws before FlushFinalBlock, so no
                    // complete ciphertext is ever finalized for a wrong source.
                    if(copied!=entry.SourceSize || !Convert.ToHexString(hash.GetHashAndReset()).Equals(entry.SourceHash,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_PRECACHE_SOURCE_SHA_MISMATCH");
                    encrypt.FlushFinalBlock();CryptographicOperations.ZeroMemory(buffer);
                }
                // Forces the data to disk before the size check and the move.
                output.Flush(true);
            }
            // Uses the same size window as IsPresent, so a file accepted here is also reported
            // present.
            if(!RealFile(stage)||new FileInfo(stage).Length<=entry.SourceSize || new FileInfo(stage).Length>entry.SourceSize+4096)throw new CryptographicException("VMG_PRECACHE_CIPHER_SIZE_INVALID");
            if(File.Exists(destination)&&!RealFile(destination))throw new IOException("VMG_PRECACHE_TARGET_LINK_BLOCKED");
            // Overwriting replaces an older cache file at the same path.
            File.Move(stage,destination,true);
            EnsureExistingEncryptedCacheHidden(destination);
        }
        finally{if(clearKey!=null)CryptographicOperations.ZeroMemory(clearKey);if(wrappedKey!=null)CryptographicOperations.ZeroMemory(wrappedKey);if(File.Exists(stage))File.Delete(stage);}
    }
    /// <summary>
    /// Decrypts the cache to a new .scs under PhysicalTempRoot and returns its path, or returns
    /// null. On any listed failure it deletes the partial output and the encrypted cache file, so a
    /// later prefetch downloads again.
    /// </summary>
    internal static string? RestoreAuthorizedSource(Vm3OwnedPackage entry,string device)
    {
        if(!IsPresent(entry,device))return null;
        string encrypted=CachePath(entry,device);string temp=Vm3ProtectedDelivery.PhysicalTempRoot(entry.Game);PrepareDirectory(temp);
        string output=Path.Combine(temp,entry.ArtifactId+"_"+Guid.NewGuid().ToString("N")+".scs");byte[]? key=null,wrapped=null;
        try
        {
            using var raw=new FileStream(encrypted,FileMode.Open,FileAccess.Read,FileShare.Read,1024*1024);using var header=new BinaryReader(raw,Encoding.UTF8,true);
            // Reads the header in written order. ReadBytes returns fewer bytes at end of stream,
            // hence the final length checks.
            if(header.ReadUInt32()!=Magic || header.ReadByte()!=Format)throw new CryptographicException("VMG_PRECACHE_HEADER_INVALID");int wrappedLength=header.ReadInt32();if(wrappedLength<24 || wrappedLength>4096)throw new CryptographicException("VMG_PRECACHE_DPAPI_LENGTH_INVALID");wrapped=header.ReadBytes(wrappedLength);byte[]iv=header.ReadBytes(16);if(iv.Length!=16 || wrapped.Length!=wrappedLength)throw new CryptographicException("VMG_PRECACHE_HEADER_SHORT");
            // The unwrapped key must be 32 bytes to match AES-256.
            key=Dpapi.Unprotect(wrapped);if(key.Length!=32)throw new CryptographicException("VMG_PRECACHE_KEY_INVALID");
            using var aes=Aes.Create();aes.KeySize=256;aes.Mode=CipherMode.CBC;aes.Padding=PaddingMode.PKCS7;aes.Key=key;aes.IV=iv;using var cipher=new CryptoStream(raw,aes.CreateDecryptor(),CryptoStreamMode.Read);using var write=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None,1024*1024);
            byte[] buffer=new byte[1024*1024];long copied=0;using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Bad padding or a wrong key surfaces as a CryptographicException from Read, which the
            // catch handles.
            while(true){int n=cipher.Read(buffer,0,buffer.Length);if(n==0)break;copied+=n;if(copied>entry.SourceSize)throw new CryptographicException("VMG_PRECACHE_DECRYPT_OVERFLOW");hash.AppendData(buffer,0,n);write.Write(buffer,0,n);}
            write.Flush(true);if(copied!=entry.SourceSize || !Convert.ToHexString(hash.GetHashAndReset()).Equals(entry.SourceHash,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_PRECACHE_PLAIN_HASH_INVALID");CryptographicOperations.ZeroMemory(buffer);
            return output;
        }
        catch(Exception e) when(e is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException)
        {if(File.Exists(output))File.Delete(output);try{if(RealFile(encrypted))File.Delete(encrypted);}catch(IOException){}catch(UnauthorizedAccessException){}return null;}
        finally{if(key!=null)CryptographicOperations.ZeroMemory(key);if(wrapped!=null)CryptographicOperations.ZeroMemory(wrapped);}
    }
}

internal static class Vm3SelectedScsInstall
{
    /// <summary>
    /// Only ETS2 packages for the two listed products qualify, and only if the release itself is
    /// valid.
    /// </summary>
    internal static bool Eligible(Vm3OwnedPackage p)=>p is not null && p.Game=="ETS2" && p.ProductId is "vm_sider" or "vm_cacamba" && Vm3ProtectionReview.ValidRelease(p);
    /// <summary>
    /// Builds the mod-folder path, which must equal "zz_vm3_" plus the lowercased artifact plus
    /// ".scs", ignoring case. For example, artifact "Ab_X" gives "zz_vm3_ab_x.scs".
    /// </summary>
    private static string Destination(Vm3OwnedPackage p)
    {
        if(!Eligible(p))throw new UnauthorizedAccessException("VMG_SCS_DIRECT_PRODUCT_DENIED");
        string dir=VmSteamNativeHeadless.ExactModDir(p.Game);
        if(!Directory.Exists(dir)||(File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0)throw new IOException("VMG_SCS_DIRECT_MOD_FOLDER_UNTRUSTED");
        string visible=WorkerProtectedSessionController.LogicalPresentationName(p.ToModFile());
        string expected="zz_vm3_"+p.ArtifactId.ToLowerInvariant()+".scs";
        if(!string.Equals(visible,expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("VMG_SCS_DIRECT_CANONICAL_NAME_INVALID");
        return Path.Combine(dir,visible);
    }
    private static bool RealFile(string path){if(!File.Exists(path))return false;var info=new FileInfo(path);return (info.Attributes&FileAttributes.ReparsePoint)==0&&info.LinkTarget==null;}
    private static string Hash(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return Convert.ToHexString(SHA256.HashData(stream));}
    /// <summary>
    /// Checks only existence and length; it does not hash the file.
    /// </summary>
    internal static bool HasStaged(Vm3OwnedPackage p){try{string destination=Destination(p);return RealFile(destination) && new FileInfo(destination).Length==p.SourceSize;}catch(Exception e) when(e is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException){return false;}}
    /// <summary>
    /// Full check: the staged length must match, then the SHA-256 must equal SourceHash.
    /// </summary>
    internal static bool Verified(Vm3OwnedPackage p){try{if(!HasStaged(p))return false;return Hash(Destination(p)).Equals(p.SourceHash,StringComparison.OrdinalIgnoreCase);}catch(Exception e) when(e is IOException or UnauthorizedAccessException or CryptographicException or InvalidDataException){return false;}}
    /// <summary>
    /// Deletes an old copy only when its length and hash equal a known release. It returns false
    /// for an unknown artifact or an absent file and throws for any other file, so edited files are
    /// kept.
    /// </summary>
    internal static bool RemoveKnownLegacyOriginal(string modDir,string artifact)
    {
        if(VmGameRouting.IsGameRunning("ETS2"))throw new InvalidOperationException("VMG_GAME_RUNNING_NO_MOD_CLEANUP");
        (string Hash,long Length) expected=artifact switch
        {
            "vm_sider_ets2_156_20261118"=>("6C1BAD4564F18101D46098861A921682E190E5F648474F38124D4FED983520C5",467621512L),
            "vm_cacamba_ets2_20261118"=>("AFFEC0448FB8AEFC018DA00E9B0546C75B712A4DB2315AAA2EBB047A839C1566",47540312L),
            _=>default
        };
        // Unknown artifacts produce the default tuple, whose Hash is null.
        if(expected.Hash is null)return false;
        if(!string.Equals(Path.GetFileName(modDir),"mod",StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetFileName(Path.GetDirectoryName(modDir)),"Euro Truck Simulator 2",StringComparison.OrdinalIgnoreCase)||(File.GetAttributes(modDir)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("VMG_LEGACY_MOD_FOLDER_UNTRUSTED");
        // The artifact is used as given here, while Destination lowercases it.
        string path=Path.Combine(modDir,"zz_vm3_"+artifact+".scs");
        if(!File.Exists(path))return false;
        if(!RealFile(path)||new FileInfo(path).Length!=expected.Length||!Hash(path).Equals(expected.Hash,StringComparison.OrdinalIgnoreCase))throw new IOException("VMG_LEGACY_CUSTOMIZED_MOD_PRESERVED");
        File.Delete(path);return true;
    }
    /// <summary>
    /// Copies a verified original into the canonical slot and returns the destination path. An
    /// identical file already in the slot is accepted as is.
    /// </summary>
    internal static string Stage(Vm3OwnedPackage p,string verifiedOriginal)
    {
        if(!Eligible(p)||VmGameRouting.IsGameRunning(p.Game))throw new UnauthorizedAccessException("VMG_SCS_INSTALL_GAME_OR_OWNER_DENIED");
        string destination=Destination(p);
        // The source is checked for length and hash before anything is copied.
        if(!RealFile(verifiedOriginal)||new FileInfo(verifiedOriginal).Length!=p.SourceSize||!Hash(verifiedOriginal).Equals(p.SourceHash,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_SCS_INSTALL_SOURCE_SHA_MISMATCH");
        if(File.Exists(destination))
        {
            // An existing file is accepted only if it is byte-identical; any other content blocks
            // the install.
            if(Verified(p))return destination;
            // Never let an unrelated enable/disable failure erase user-owned content.
            throw new IOException("VMG_SCS_INSTALL_OWNED_SLOT_ALREADY_OCCUPIED");
        }
        // The temp file sits in the same folder, so the later move is a rename on the same volume.
        string temp=destination+".vminstall-"+Guid.NewGuid().ToString("N")+".part";
        try
        {
            using(var source=new FileStream(verifiedOriginal,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var target=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,1024*1024,FileOptions.SequentialScan))
            {source.CopyTo(target,1024*1024);target.Flush(true);}
            // The copy is verified in full before it becomes visible under the canonical name.
            if(new FileInfo(temp).Length!=p.SourceSize || !Hash(temp).Equals(p.SourceHash,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_SCS_INSTALL_COPY_HASH_MISMATCH");
            // The game is checked again, because it may have started during a long copy.
            if(VmGameRouting.IsGameRunning(p.Game))throw new IOException("VMG_SCS_INSTALL_GAME_STARTED_DURING_COPY");
            // overwrite is false, so a file that appeared at the destination meanwhile makes Move
            // throw, and finally removes the temp file.
            File.Move(temp,destination,false);
            if(!Verified(p))throw new CryptographicException("VMG_SCS_INSTALL_TARGET_HASH_INVALID");
            return destination;
        }
        finally{if(RealFile(temp))File.Delete(temp);}
    }
}
