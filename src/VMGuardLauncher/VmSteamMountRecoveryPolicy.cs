/*
 * Classifies physical mount failures. It decides which stages may retry, whether an exception
 * earns a retry before the third attempt, and reduces stage names and error messages to
 * fixed-format codes.
 */
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;

namespace VMGuardLauncher;
/// <summary>
/// Small, side-effect-free recovery policy for the Steam physical mount.
/// Only transient access/sharing/helper failures may receive one of the
/// two backend recovery attempts; cancellation and package/auth errors stop.
/// </summary>
internal static class VmSteamMountRecoveryPolicy {
 internal static bool IsRecoveryStage(string stage)=>stage is "VERIFY_MOUNT_PREREQUISITES"
  or "START_PROTECTED_SESSION" or "VM3_PRESENTATION_PREPARE" or "VM3_PRESENTATION_METADATA_VERIFY"
  or "VM3_READ_BACK_VIRTUAL_SCS";
 /// <summary>
 /// Coded messages retry only for the three listed codes; other failures retry on access, IO or the
 /// listed Win32 codes. For example, an IOException at VM3_PRESENTATION_PREPARE gives true on
 /// attempt 2 and false on attempt 3.
 /// </summary>
 internal static bool RetryBeforeThirdAttempt(Exception ex,string stage,int attempt,bool gameAlreadyRunning)=>
  attempt is >=1 and <3 && !gameAlreadyRunning && IsRecoveryStage(stage) && (ex.Message??"") is var m && (
   m.StartsWith("VMOD3_",StringComparison.Ordinal)||m.StartsWith("VM3_",StringComparison.Ordinal)?
    m is "VMOD3_MOUNT_HELPER_DIED" or "VMOD3_FILESYSTEM_MOUNT_FAILED" or "VMOD3_FS_MOUNT_TEMPORARY_UNAVAILABLE" :
   ex is UnauthorizedAccessException or IOException || ex is Win32Exception win && win.NativeErrorCode is 5 or 32 or 33 or 87 or 1314);
 internal static string SafeStage(string? stage)=>stage is {} s && Regex.IsMatch(s,"\\A[A-Z0-9_]{3,64}\\z")?s:"UNKNOWN_STAGE";
 internal static string SafeCode(Exception ex){
  var msg=ex.Message??"";
  // A message already in the coded form is returned unchanged; any other message is replaced by a
  // code chosen from the exception type, so free text is never returned.
  if(Regex.IsMatch(msg,"\\A(?:VMOD3|VM3|VMG_CONFLICT|VMG_PHYSICAL)_[A-Z0-9_]{3,88}\\z"))return msg;
  return ex switch{
   OperationCanceledException=>"VMG_PHYSICAL_TIMEOUT_OR_CANCELLED",
   UnauthorizedAccessException=>"VMG_MOUNT_ACCESS_OR_LEASE_DENIED",
   IOException=>"VMG_MOUNT_IO_FAILURE",
   Win32Exception win when win.NativeErrorCode==5=>"VMG_MOUNT_WIN32_ACCESS_DENIED",
   Win32Exception win when win.NativeErrorCode==1314=>"VMG_MOUNT_WIN32_PRIVILEGE_REQUIRED",
   Win32Exception=>"VMG_MOUNT_WIN32_ERROR",
   _=>"VMG_MOUNT_START_FAILED"};
 }
}
