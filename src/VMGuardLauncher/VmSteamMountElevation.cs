using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace VMGuardLauncher;
/// <summary>
/// Explicit user-consented elevation for Steam-local installs. The normal
/// launcher keeps administrator privileges away; only this helper process runs
/// with them after the operating system's UAC prompt.
/// </summary>
internal static class VmSteamMountElevation {
 internal const string Switch="--vmguard-steam-admin-mount";
 /// <summary>
 /// Always false off Windows.
 /// </summary>
 internal static bool IsElevated(){
  if(!OperatingSystem.IsWindows())return false;
  using var identity=WindowsIdentity.GetCurrent();return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
 }
 // One-time Steam-local recovery prompt: never used while the game is active.
 internal static bool ShouldElevate(Exception ex,string stage,int logicalAttempt,bool gameAlreadyRunning,bool elevatedProcess)=>
  logicalAttempt==1 && !elevatedProcess && !gameAlreadyRunning && (
  ex.Message=="VMOD3_MOD_DIR_WRITE_DENIED" || ex.Message=="VMOD3_ELEVATION_NOT_AVAILABLE"? (stage=="VERIFY_MOUNT_PREREQUISITES" || stage=="VM3_PRESENTATION_PREPARE") : (stage=="VERIFY_MOUNT_PREREQUISITES" || stage=="VM3_PRESENTATION_PREPARE" || stage=="VM3_PRESENTATION_METADATA_VERIFY" || stage=="VM3_READ_BACK_VIRTUAL_SCS" || stage=="START_PROTECTED_SESSION") &&
   (ex is Win32Exception win ? win.NativeErrorCode is 5 or 740 or 1314
   : stage!="START_PROTECTED_SESSION" && ex is UnauthorizedAccessException && !ex.Message.StartsWith("VMOD3_",StringComparison.Ordinal) && !ex.Message.StartsWith("VM3_",StringComparison.Ordinal)));
 /// <summary>
 /// The game path must be the exact executable for ETS2 or ATS before any elevated start is built.
 /// </summary>
 internal static ProcessStartInfo Build(string gameExe,string game){
  if((game!="ETS2" && game!="ATS") || !BriteRen.VmGameRouting.IsExactGameExecutable(gameExe,game))throw new InvalidDataException("VMG_ADMIN_GAME_PATH_INVALID");
  // The launcher keeps an unprivileged UI process until the player explicitly
  // consents to the OS administrator prompt; only this fixed helper then mounts.
  var self=Path.Combine(AppContext.BaseDirectory,"ZalmeFen.exe");
  // The helper must be a real file beside the launcher, not a reparse point.
  if(!File.Exists(self) || (File.GetAttributes(self)&FileAttributes.ReparsePoint)!=0)throw new FileNotFoundException("VMG_ADMIN_HELPER_NOT_FOUND");
  // Verb "runas" needs UseShellExecute, and it is what raises the UAC prompt.
  var startInfo=new ProcessStartInfo(self){UseShellExecute=true,Verb="runas",WorkingDirectory=AppContext.BaseDirectory};
  // Native ArgumentList quoting is deliberate; no manual command concatenation.
  startInfo.ArgumentList.Add(Switch);startInfo.ArgumentList.Add("--");startInfo.ArgumentList.Add(Path.GetFullPath(gameExe));
  return startInfo;
 }
 internal static async Task<int> RunWithConsentAsync(string gameExe,string game){
  // Process.Start may return null with shell execute; that is turned into an error code.
  using var child=Process.Start(Build(gameExe,game))??throw new IOException("VMG_ADMIN_PROCESS_NOT_STARTED");
  await child.WaitForExitAsync();return child.ExitCode;
 }
}
