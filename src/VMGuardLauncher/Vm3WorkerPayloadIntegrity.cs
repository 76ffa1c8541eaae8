/*
 * Checks that the worker runtime folder under a launcher root holds exactly the files in a fixed
 * manifest, with matching sizes and SHA-256 hashes. AssertReady first rejects a missing or linked
 * folder tree, then checks the file count and names against the manifest, and finally hashes each
 * listed file. It returns nothing on success and throws on the first failure, with a short code
 * string as the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace VMGuardLauncher;

internal static class Vm3WorkerPayloadIntegrity
{
    /// <summary>
    /// One manifest row: a path relative to the runtime folder using forward slashes, the exact
    /// byte length, and the uppercase hex SHA-256 digest.
    /// </summary>
    private readonly record struct Entry(string RelativePath, long Size, string Hash);

    /// <summary>
    /// Paths here must stay distinct when compared case-insensitively, because the set built from
    /// them is case-insensitive and the count check relies on one listed name per file.
    /// </summary>
    private static readonly Entry[] Trusted =
    {
        new("_asyncio.pyd",78048,"DC6DB118862AB3298E55E0F7C44C2C0DAE4AF9E810D2578271280202D6AA098A"),
        new("_bz2.pyd",87776,"D28C3DD1C22BFB8A6E8A6A9C2359842B797D08E878ECB7805F60E86A45589D11"),
        new("_cffi_backend.cp314-win_amd64.pyd",181248,"58BBE1EB15F9AB8E9EA45715A8311E2366B360D910A4685448BDD728D5177A01"),
        new("_ctypes.pyd",142560,"25D9B0BE550D428FECC697CA20450343A7C3CE77C9F5283E9AECFD188D609250"),
        new("_decimal.pyd",290528,"8D41A84DB20A9B985E98C802AD6833CF9625C744AD35478DD346F54F81488706"),
        new("_hashlib.pyd",69344,"36CE760B9FAC53FE51755F30A68D86F5FDE89BF1B66C65C19E04AA3AFA404AC2"),
        new("_lzma.pyd",160992,"5F7003F9F0256E36351CA2810B3485DB28579B08E4D1D65F6F211FCD1136F395"),
        new("_multiprocessing.pyd",38624,"9E87CE081FBCF0B6596FCBA98E121379AD72A33D68E6B2AF7A8BCC5B900229BA"),
        new("_overlapped.pyd",58080,"AC877F3DA413C1523C07B6A0DD1F7E0D7CEB3E8590A5E9E20A78EB1BCB700793"),
        new("_queue.pyd",36576,"BB53357B4E91AC23ED4061F15FF3E5E91A5B3BE1CBB0C6CF294521AE5B4EFA1C"),
        new("_socket.pyd",87776,"25AC83CAC32ED0D67B2CC9672CE64CB53F0A29A75B14C276E901023FF43DA5F9"),
        new("_ssl.pyd",190688,"5C07572DF2913618CFB851B608CB5F74D740FCCE5C3F2E63DC0A2BA39AB35DAD"),
        new("_zstd.pyd",503520,"262AEA62A994920DAF152A10BDC0CA83A8B1C0874E71DB23734862431DE182C6"),
        new("base_library.zip",1394480,"A7F60B5299F938E257257B6AB7E3F5DF01CCDA4701826648F1A7D9A99A147F09"),
        new("bcrypt/_bcrypt.pyd",305152,"898D1FE05E287D66BD379F26EB49D27A260F14666C7DC8B1719DAE8C489ABFF0"),
        new("cryptography-50.0.1.dist-info/INSTALLER",4,"CEEBAE7B8927A3227E5303CF5E0F1F7B34BB542AD7250AC03FBCDE36EC2F1508"),
        new("cryptography-50.0.1.dist-info/licenses/LICENSE",197,"3E0C7C091A948B82533BA98FD7CBB40432D6F1A9ACBF85F5922D2F99A93AE6BB"),
        new("cryptography-50.0.1.dist-info/licenses/LICENSE.APACHE",11360,"AAC73B3148F6D1D7111DBCA32099F68D26C644C6813AE1E4F05F6579AA2663FE"),
        new("cryptography-50.0.1.dist-info/licenses/LICENSE.BSD",1532,"602C4C7482DE6479DD2E9793CDA275E5E63D773DACD1ECA689232AB7008FB4FB"),
        new("cryptography-50.0.1.dist-info/METADATA",4343,"8E9B5570DA4686848EE5C6BB83FFFC224BCDDF9793136731DD050CE0C05FFFE2"),
        new("cryptography-50.0.1.dist-info/RECORD",17865,"2CDDC16A7D01228387A054F0C3846D275BBD2D35DEB7026BDA282E2472365C50"),
        new("cryptography-50.0.1.dist-info/sboms/cryptography-rust.cyclonedx.json",45629,"CA81FD6162FBB9C39D1C4530C4BEB49DD3F938A77CB867F82CE788DEF949E3CE"),
        new("cryptography-50.0.1.dist-info/sboms/sbom.json",1223,"3375A1384A4782D4A871FFE6D00D22926C140AB2DB7C3671087E15A1FF239234"),
        new("cryptography-50.0.1.dist-info/WHEEL",96,"9EFE56059DBB731C438C822AC4132A2B670E174DB90F09059AA246A8BDD2A575"),
        new("cryptography/hazmat/bindings/_rust.pyd",9943040,"6A42262974F0E086C1F2DEFAFF4CCD9FB25046CF193422135E2DDA5B4B29B2A2"),
        new("libcrypto-3.dll",6242552,"53C529145339FB042A3DCD3A09C2D7753204F8B4FC79D99E0D31E69A33985958"),
        new("libffi-8.dll",39696,"EFF52743773EB550FCC6CE3EFC37C85724502233B6B002A35496D828BD7B280A"),
        new("libssl-3.dll",1329912,"B17A87979862D19241EDC4318F967E24C3EC356ED6C2368F561179FAB2311001"),
        new("pyexpat.pyd",222944,"133942BDE91FE43289076A0B50A01B265DF4EAD078617CCA6F6604A4166E1260"),
        new("python3.dll",73952,"22C6E46D8BD563CDB072650901461EF68BE2EA6CB1E80AF859559D9395A27E39"),
        new("python314.dll",6778592,"FDE89CDB5C2D08AE65DE7EF4ABCA1876C93BA3796002F5AC0BF7E4D4F5A94DA0"),
        new("pywin32_system32/pywintypes314.dll",136704,"E62808F40462F8066C8D19811CEBD15467DE6992B1CB48BE5F5903910F5395F7"),
        new("select.pyd",33504,"FAB1B4CEE101359D82D72061B83CFF1855337B3677B9FE01CD69F7548F4C496E"),
        new("unicodedata.pyd",759008,"0D4F124B2D6622D276D777F7106972219F9B310EDB5DF8149C253DA7C013D6D8"),
        new("VCRUNTIME140.dll",120400,"052AD6A20D375957E82AA6A3C441EA548D89BE0981516CA7EB306E063D5027F4"),
        new("VCRUNTIME140_1.dll",49776,"6A99BC0128E0C7D6CBBF615FCC26909565E17D4CA3451B97F8987F9C6ACBC6C8"),
        new("win32/_win32sysloader.pyd",15872,"6BECEE5E15C921C2B5457CD6AFF39E02B7540426FB3933B90801265AC60EF23B"),
        new("win32/win32file.pyd",142336,"148BED72AD482D9B83A225C94CC1FAF0C19F8BC3F7700A4DB5EA944892DBB282"),
        new("win32/win32pipe.pyd",29184,"7D52C032D6CF0EF4EB03E4174CED6246F5151FEDC41A7F941DDDB2360000F237")
    };

    internal static void AssertReady(string launcherRoot)
    {
        // Every file the manifest covers lives under this fixed subfolder of the launcher root.
        var runtime = Path.Combine(launcherRoot, "_internal");
        if (!Directory.Exists(runtime)) throw new DirectoryNotFoundException("VMOD3_WORKER_RUNTIME_MISSING");
        // A reparse point here would let the runtime folder point somewhere else, so the later
        // file checks would read a different tree.
        if ((File.GetAttributes(runtime) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("VMOD3_WORKER_RUNTIME_REDIRECTED");
        // Subfolders are checked before the file listing below, so a linked subfolder stops the
        // check before any of its files are counted or hashed.
        foreach (var directory in Directory.EnumerateDirectories(runtime, "*", SearchOption.AllDirectories))
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("VMOD3_WORKER_RUNTIME_FOLDER_LINKED");
        // This recursive listing includes files in nested folders, such as win32/win32file.pyd,
        // which is why the manifest paths carry folder prefixes.
        var files = Directory.GetFiles(runtime, "*", SearchOption.AllDirectories);
        // Any added or removed file fails here, before any name is compared or any file is hashed.
        if (files.Length != Trusted.Length)
            throw new InvalidDataException("VMOD3_WORKER_RUNTIME_FILES_CHANGED");
        // Case-insensitive matching fits Windows file names, where _SSL.pyd and _ssl.pyd are the
        // same file.
        var expected = new HashSet<string>(Trusted.Select(x => x.RelativePath), StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("VMOD3_WORKER_RUNTIME_FILE_LINKED");
            // For example, runtime\bcrypt\_bcrypt.pyd gives bcrypt\_bcrypt.pyd, and the slash swap
            // turns that into bcrypt/_bcrypt.pyd, the form used in the manifest.
            var relative = Path.GetRelativePath(runtime, file).Replace('\\', '/');
            // With the counts equal and every file on disk known, this loop leaves only the
            // per-file content checks below.
            if (!expected.Contains(relative)) throw new InvalidDataException("VMOD3_WORKER_RUNTIME_UNKNOWN_FILE");
        }
        // This pass works from the manifest side, so a listed file that is absent is reported by
        // name-independent code rather than depending on the earlier passes.
        foreach (var item in Trusted)
        {
            // This reverses the slash normalisation so the path is built with the platform
            // separator.
            var path = Path.Combine(runtime, item.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path)) throw new InvalidDataException("VMOD3_WORKER_RUNTIME_REQUIRED_FILE_MISSING");
            // FileShare.Read stops other writers from opening the file while it is hashed, and the
            // using declaration closes it at the end of each iteration.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length check comes first and || short-circuits, so a file with the wrong size is
            // rejected without reading it; otherwise the whole stream is hashed and the hex text
            // is compared case-insensitively.
            if (stream.Length != item.Size || !string.Equals(
                    Convert.ToHexString(SHA256.HashData(stream)), item.Hash, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("VMOD3_WORKER_RUNTIME_INTEGRITY_FAILURE");
        }
    }
}
