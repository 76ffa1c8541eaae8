/*
 * Installs an embedded company package for owners of the ETS2 cegonha loading product, in the same
 * folder as that product's permanent SCS install target, and checks it by exact size and SHA-256.
 * Verified treats non-owners as satisfied; for owners it needs a plain file (not a reparse point)
 * of matching length and hash. Install refuses while the game runs and rejects redirected folders
 * or link targets. It then writes the resource to a unique .part file, checks it, backs up any
 * existing file under local app data, re-checks the game, swaps the file into place and verifies
 * the result.
 */
using System.Security.Cryptography;

namespace VMGuardLauncher;
internal static class Vm3CegonhaCompanyAddon
{
 const string Filename="CompanyCegonha.scs",Resource="VM.Update.Cegonha.Company";
 internal const string Sha256="B366CF1364D9B21B72228B111A4F0B3228071409E42E0EDA570DC2647BB5AD57";
 internal const long Bytes=1222100;
 /// <summary>
 /// A null package gives false, because the null-conditional comparison against the product id
 /// fails.
 /// </summary>
 internal static bool Required(Vm3OwnedPackage p)=>p?.ProductId=="vm_loading_cegonha"&&p.Game=="ETS2";
 static string Hash(string path){using var s=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(s));}
 /// <summary>
 /// Throws for non-owners, so every caller gets a path only for an owned, required package.
 /// </summary>
 static string Destination(Vm3OwnedPackage p,string modDir){if(!Required(p))throw new UnauthorizedAccessException("VMG_CEGONHA_COMPANY_NOT_OWNED");return Path.Combine(Path.GetDirectoryName(VmPermanentScsInstall.Target(p,modDir)),Filename);}
 /// <summary>
 /// IO, access and path errors count as unverified rather than propagating, so a missing or
 /// unreadable file makes the caller reinstall.
 /// </summary>
 internal static bool Verified(Vm3OwnedPackage p,string modDir=null){if(!Required(p))return true;try{string f=Destination(p,modDir);return File.Exists(f)&&(File.GetAttributes(f)&FileAttributes.ReparsePoint)==0&&new FileInfo(f).Length==Bytes&&Hash(f).Equals(Sha256,StringComparison.OrdinalIgnoreCase);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException){return false;}}
 /// <summary>
 /// Link and reparse checks run before the early Verified return, so a redirected file is never
 /// accepted as already installed. The resource length is checked before copying, and Flush(true)
 /// forces the data to disk before the .part file is re-hashed. The backup copy must hash the same
 /// as the old file, or the install stops before the destination is touched.
 /// </summary>
 internal static void Install(Vm3OwnedPackage p,string modDir=null){if(!Required(p)||BriteRen.VmGameRouting.IsGameRunning(p.Game))throw new InvalidOperationException("VMG_CEGONHA_COMPANY_GAME_ACTIVE");string dest=Destination(p,modDir);string dir=Path.GetDirectoryName(dest);Directory.CreateDirectory(dir);if((File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMG_CEGONHA_COMPANY_REDIRECTED_DIR");if(Directory.Exists(dest)||(File.Exists(dest)&&((File.GetAttributes(dest)&FileAttributes.ReparsePoint)!=0||new FileInfo(dest).LinkTarget!=null)))throw new UnauthorizedAccessException("VMG_CEGONHA_COMPANY_UNTRUSTED_TARGET");if(Verified(p,modDir))return;string pending=dest+".vmguard-"+Guid.NewGuid().ToString("N")+".part";try{using(var src=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)){if(src==null||src.Length!=Bytes)throw new CryptographicException("VMG_CEGONHA_COMPANY_RESOURCE_INVALID");using var outp=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None);src.CopyTo(outp);outp.Flush(true);}if(new FileInfo(pending).Length!=Bytes||!Hash(pending).Equals(Sha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("VMG_CEGONHA_COMPANY_RESOURCE_SHA_INVALID");bool replacing=File.Exists(dest);if(replacing){string backupDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZenmeRex","VMGuardLauncher","company-cegonha-backups");Directory.CreateDirectory(backupDir);if((File.GetAttributes(backupDir)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("VMG_CEGONHA_COMPANY_BACKUP_DIR_REDIRECTED");string backup=Path.Combine(backupDir,"CompanyCegonha."+Guid.NewGuid().ToString("N")+".scs.bak");string oldHash=Hash(dest);File.Copy(dest,backup,false);if(Hash(backup)!=oldHash)throw new IOException("VMG_CEGONHA_COMPANY_BACKUP_HASH_INVALID");}// Final native-process gate immediately before this company file is mutated.
 // File.Replace is used only when a destination already exists, and File.Move refuses to
 // overwrite. The finally block removes the .part file on failure; after a successful swap it no
 // longer exists.
 if(BriteRen.VmGameRouting.IsGameRunning(p.Game))throw new InvalidOperationException("VMG_CEGONHA_COMPANY_GAME_STARTED");if(replacing)VmGuardNativeFileRecovery.RetryLocked(()=>File.Replace(pending,dest,null,true));else VmGuardNativeFileRecovery.RetryLocked(()=>File.Move(pending,dest,false));if(!Verified(p,modDir))throw new CryptographicException("VMG_CEGONHA_COMPANY_INSTALLED_SHA_INVALID");}finally{if(File.Exists(pending))File.Delete(pending);}}
}
