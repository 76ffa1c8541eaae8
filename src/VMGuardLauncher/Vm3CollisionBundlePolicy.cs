/*
 * Decides which owned collision packages form a complete three-part release for ETS2 or ATS, and
 * checks owned-package records and native mod files against a fixed table of game, size and
 * SHA-256 per artifact. A part counts as known only when product, version 1.2.2, artifact
 * membership and source metadata all match. TryGetCompleteForGame then needs exactly one valid
 * release per required artifact, with distinct release IDs, package hashes and artifact IDs. The
 * first required artifact of each game is the primary, and RequireComplete and ExactNativeParts
 * bind the other two parts to it.
 */
namespace VMGuardLauncher;
// Ciphertext is released per artifact, but runtime install/restore is one indivisible VM Guard operation.
internal static class Vm3CollisionBundlePolicy
{
 internal const string Highline="vm_collision_ets2_122_highline_20261111",Guerra="vm_collision_ets2_122_guerra_20261111",EditScania="vm_collision_ets2_122_editscania_20261111";
 internal const string AtsHighline="vm_collision_ats_122_highline_20261111",AtsGuerra="vm_collision_ats_122_guerra_v211_20261111",AtsEditScania="vm_collision_ats_122_editscania_20261111";
 internal const string OldHighline="highline_collision_20261011";
 /// <summary>
 /// Order matters: index 0 is the primary that IsOfficialNativePrimary and bundle[0] rely on, and
 /// indices 1 and 2 are the secondary parts.
 /// </summary>
 static readonly string[] RequiredEts2={Highline,Guerra,EditScania},RequiredAts={AtsHighline,AtsGuerra,AtsEditScania};
 /// <summary>
 /// Both EditScania entries share one hash and size, so only the Game field tells an ETS2 part from
 /// an ATS part.
 /// </summary>
 static readonly Dictionary<string,(string Game,string Hash,long Size)> Sources=new(StringComparer.Ordinal)
 {
  [Highline]=("ETS2","E376AADF47CFDA3D64DA5D826FB14DE26D0D1108B539237704D13251DCFB3735",180124992),
  [Guerra]=("ETS2","A3717BE75606EAC6BE31200CD848E69FD59CF67297E34C2199F63F2E045C34C3",31821036),
  [EditScania]=("ETS2","EA6B34F1E6ED999562333CBBAE65C51E93CFD877C02AC16756E38D666D23ED10",261866),
  [AtsHighline]=("ATS","6AD8F5B10777FCEC0F2AD63DF0FA9A6B7188765F990F9230A77FA1BE0F6AFF87",179937145),
  [AtsGuerra]=("ATS","E77B0EE05C75BC3612339277BF447B7BF439A68EF710FAD058214DB2F6E693EF",30308050),
  [AtsEditScania]=("ATS","EA6B34F1E6ED999562333CBBAE65C51E93CFD877C02AC16756E38D666D23ED10",261866)
 };
 /// <summary>
 /// Unknown games get an empty array, so Length checks and Contains reject them.
 /// </summary>
 private static string[]Required(string game)=>game=="ETS2"?RequiredEts2:game=="ATS"?RequiredAts:Array.Empty<string>();
 internal static bool IsCollision(Vm3OwnedPackage item)=>item!=null&&item.ProductId=="vm_collision"&&(item.Game=="ETS2"||item.Game=="ATS");
 /// <summary>
 /// Recognises the older highline artifact by its id alone, with no size or hash check.
 /// </summary>
 internal static bool IsOld(Vm3OwnedPackage item)=>IsCollision(item)&&item.ArtifactId==OldHighline;
 static bool SourceMatches(Vm3OwnedPackage item)=>Sources.TryGetValue(item.ArtifactId,out var s)&&s.Game==item.Game&&s.Size==item.SourceSize&&string.Equals(s.Hash,item.SourceHash,StringComparison.OrdinalIgnoreCase);
 internal static bool IsKnownComponent(Vm3OwnedPackage item)=>IsCollision(item)&&item.Version=="1.2.2"&&Required(item.Game).Contains(item.ArtifactId,StringComparer.Ordinal)&&SourceMatches(item);
 internal static bool IsPrimary(Vm3OwnedPackage item)=>IsKnownComponent(item)&&item.ArtifactId==(item.Game=="ATS"?AtsHighline:Highline);
 /// <summary>
 /// Example: if owned holds two matching ETS2 Guerra records, matches.Length is 2 and the method
 /// returns false. The bundle follows the Required order, so bundle[0] is always the primary. The
 /// distinct counts reject parts that share a release ID or package hash.
 /// </summary>
 internal static bool TryGetCompleteForGame(IEnumerable<Vm3OwnedPackage>owned,string game,out IReadOnlyList<Vm3OwnedPackage>bundle){bundle=Array.Empty<Vm3OwnedPackage>();if(owned==null||Required(game).Length!=3)return false;Vm3OwnedPackage[]items=owned.ToArray();var selected=new List<Vm3OwnedPackage>();foreach(string artifact in Required(game)){var matches=items.Where(x=>x!=null&&x.Game==game&&x.ArtifactId==artifact&&IsKnownComponent(x)).ToArray();if(matches.Length!=1||!Vm3ProtectionReview.ValidRelease(matches[0]))return false;selected.Add(matches[0]);}if(selected.Select(x=>x.ReleaseId).Distinct(StringComparer.Ordinal).Count()!=3||selected.Select(x=>x.PackageHash).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=3||selected.Select(x=>x.ArtifactId).Distinct(StringComparer.Ordinal).Count()!=3)return false;bundle=selected;return true;}
 /// <summary>
 /// Always looks at ETS2; ATS callers must use TryGetCompleteForGame.
 /// </summary>
 internal static bool TryGetComplete(IEnumerable<Vm3OwnedPackage>owned,out IReadOnlyList<Vm3OwnedPackage>bundle)=>TryGetCompleteForGame(owned,"ETS2",out bundle);
 /// <summary>
 /// The game is taken from the first item, so a null or mismatched first entry gives null even if a
 /// complete bundle exists later.
 /// </summary>
 internal static Vm3OwnedPackage PrimaryOrNull(IEnumerable<Vm3OwnedPackage>owned){Vm3OwnedPackage[]items=(owned?.ToArray()??Array.Empty<Vm3OwnedPackage>());if(items.Length==0||items[0]==null||!TryGetCompleteForGame(items,items[0].Game,out var bundle))return null;return bundle[0];}
 /// <summary>
 /// The selected package must be the primary and must be the same release as the official bundle's
 /// primary; otherwise one error code covers every failure.
 /// </summary>
 internal static IReadOnlyList<Vm3OwnedPackage> RequireComplete(IEnumerable<Vm3OwnedPackage>official,Vm3OwnedPackage selected){if(!IsPrimary(selected)||!TryGetCompleteForGame(official,selected.Game,out var bundle)||!Vm3ProtectionReview.ExactRelease(selected,bundle[0]))throw new UnauthorizedAccessException("VMOD3_COLLISION_FULL_GAME_BOUND_3_PART_RELEASE_REQUIRED");return bundle;}
 /// <summary>
 /// The native-file counterpart of IsKnownComponent, reading GameVariant, Size and Sha256 from the
 /// mod file.
 /// </summary>
 internal static bool IsOfficialNativeComponent(BriteRen.ModFile file)=>file!=null&&file.ProductId=="vm_collision"&&file.Version=="1.2.2"&&Required(file.GameVariant).Contains(file.ArtifactId,StringComparer.Ordinal)&&Sources.TryGetValue(file.ArtifactId,out var s)&&s.Game==file.GameVariant&&s.Size==file.Size&&string.Equals(s.Hash,file.Sha256,StringComparison.OrdinalIgnoreCase);
 internal static bool IsOfficialNativePrimary(BriteRen.ModFile main)=>main!=null&&main.ProductId=="vm_collision"&&main.Version=="1.2.2"&&Required(main.GameVariant).Length==3&&main.ArtifactId==Required(main.GameVariant)[0]&&Sources.TryGetValue(main.ArtifactId,out var s)&&s.Game==main.GameVariant&&s.Size==main.Size&&string.Equals(s.Hash,main.Sha256,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Removing each artifact from the expected set rejects duplicates: if both others are Guerra, the
 /// second Remove returns false. The final Count==0 check confirms that both secondary parts were
 /// seen.
 /// </summary>
 internal static bool ExactNativeParts(BriteRen.ModFile main,IReadOnlyList<KeyValuePair<BriteRen.ModFile,string>>others){if(!IsOfficialNativePrimary(main)||others==null||others.Count!=2)return false;var expected=new HashSet<string>(Required(main.GameVariant).Skip(1),StringComparer.Ordinal);foreach(var kvp in others){var f=kvp.Key;if(f==null||!expected.Remove(f.ArtifactId)||f.ProductId!="vm_collision"||f.GameVariant!=main.GameVariant||f.Version!="1.2.2"||!Sources.TryGetValue(f.ArtifactId,out var s)||s.Game!=main.GameVariant||s.Size!=f.Size||!string.Equals(s.Hash,f.Sha256,StringComparison.OrdinalIgnoreCase))return false;}return expected.Count==0;}
 /// <summary>
 /// Needs exactly three entries, and each must pass VerifyCached.
 /// </summary>
 internal static bool AllCached(IReadOnlyList<Vm3OwnedPackage> bundle)=>bundle.Count==3&&bundle.All(x=>Vm3ProtectedDelivery.VerifyCached(x,out _));
}
