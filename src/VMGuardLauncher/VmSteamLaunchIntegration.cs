/*
 * Configures the two truck games' Steam launch options so Steam starts them through the
 * ZalmeFen.exe wrapper. The Steam root comes from the registry, and the active account is taken
 * from loginusers.vdf. That account's localconfig.vdf is parsed by a small VDF lexer and parser
 * that keeps each token's source offsets. Plan then splices a LaunchOptions value into the
 * original text for each app ID, with each call receiving the previous result. Run orchestrates
 * the steps: it checks that no Steam or game process is running, verifies the file is unchanged,
 * writes through a temp file with a backup, logs a status code, optionally shows a dialog, and
 * returns 0 or 61.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace VMGuardLauncher;

internal static class VmSteamLaunchIntegration
{
  internal const string Switch = "--vmguard-steam-integrate";
  internal const string EtsAppId = "227300", AtsAppId = "270880";
  /// <summary>
  /// Start and End are offsets into the source text, with End exclusive and, for quoted strings,
  /// covering both quotes. Text is the unescaped content. Kind is '{', '}' or 's' for any string.
  /// Example: the six characters "a\"b" at offset 0 give Text a"b, Start 0, End 6.
  /// </summary>
  private sealed record Token(string Text, int Start, int End, char Kind);
  /// <summary>
  /// A node is a scalar when Value is set and a block when Value is null. CloseStart is the offset
  /// of the block's closing brace and is where Plan inserts new keys.
  /// </summary>
  private sealed class Node { internal string Name = ""; internal List<Node> Children = new(); internal Token Value; internal int CloseStart; }
  /// <summary>
  /// Skips whitespace and // comments up to the newline. Inside quotes only \\ and \" are
  /// unescaped; any other backslash is kept as is. Unquoted strings run until whitespace or a
  /// brace. A value over 1,000,000 characters, an unclosed quote or more than 800,000 tokens
  /// throws.
  /// </summary>
  private static List<Token> Lex(string text) { var r = new List<Token>(); int i = 0; while (i < text.Length) { if (char.IsWhiteSpace(text[i])) { i++; continue; } if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '/') { while (i < text.Length && text[i] != '\n') i++; continue; } int s = i; if (text[i] is '{' or '}') { r.Add(new(text[i].ToString(), i, i + 1, text[i])); i++; continue; } if (text[i] == '"') { i++; var b = new StringBuilder(); bool closed = false; while (i < text.Length) { char c = text[i++]; if (c == '"') { closed = true; break; } if (c == '\\' && i < text.Length && text[i] is '\\' or '"') c = text[i++]; b.Append(c); if (b.Length > 1_000_000) throw new InvalidDataException("VMG_STEAM_VDF_VALUE_TOO_LARGE"); } if (!closed) throw new InvalidDataException("VMG_STEAM_VDF_QUOTE_UNCLOSED"); r.Add(new(b.ToString(), s, i, 's')); continue; } while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('{' or '}')) i++; if (i == s) throw new InvalidDataException("VMG_STEAM_VDF_LEX_INVALID"); r.Add(new(text[s..i], s, i, 's')); if (r.Count > 800_000) throw new InvalidDataException("VMG_STEAM_VDF_TOKEN_LIMIT"); } return r; }
  /// <summary>
  /// Reads key/value pairs until a '}' or the end of the tokens, leaving that '}' for the caller to
  /// consume. Each key must be a string followed by a string or '{'. Nesting deeper than 48 throws.
  /// </summary>
  private static List<Node> ParseNodes(List<Token> t, ref int c, int depth) { if (depth > 48) throw new InvalidDataException("VMG_STEAM_VDF_TOO_DEEP"); var nodes = new List<Node>(); while (c < t.Count && t[c].Kind != '}') { if (t[c].Kind != 's' || c + 1 >= t.Count) throw new InvalidDataException("VMG_STEAM_VDF_KEY_INVALID"); var n = new Node { Name = t[c++].Text }; var x = t[c++]; if (x.Kind == '{') { n.Children = ParseNodes(t, ref c, depth + 1); if (c >= t.Count || t[c].Kind != '}') throw new InvalidDataException("VMG_STEAM_VDF_BRACE_UNCLOSED"); n.CloseStart = t[c++].Start; } else if (x.Kind == 's') n.Value = x; else throw new InvalidDataException("VMG_STEAM_VDF_VALUE_INVALID"); nodes.Add(n); } return nodes; }
  /// <summary>
  /// Any token left unconsumed at the top level can only be an unmatched '}', so it is rejected
  /// instead of being ignored.
  /// </summary>
  private static List<Node> Parse(string text) { var t = Lex(text); int c = 0; var root = ParseNodes(t, ref c, 0); if (c != t.Count) throw new InvalidDataException("VMG_STEAM_VDF_TRAILING_BRACE"); return root; }
  /// <summary>
  /// Matching is case-insensitive. Two matches throw rather than picking one, so an edit never
  /// lands on the wrong duplicate. No match returns null.
  /// </summary>
  private static Node? Single(IEnumerable<Node> nodes, string name) { var matches = nodes.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray(); if (matches.Length > 1) throw new InvalidDataException("VMG_STEAM_VDF_DUPLICATE_KEY"); return matches.FirstOrDefault(); }
  /// <summary>
  /// Returns the block reached by following names from the root, or null if any step is missing or
  /// is a scalar. The pattern `is not { Value: null }` catches both cases.
  /// </summary>
  private static Node? Descend(List<Node> nodes, params string[] names) { Node? cur = null; var level = nodes; foreach (var n in names) { cur = Single(level, n); if (cur is not { Value: null }) return null; level = cur.Children; } return cur; }
  /// <summary>
  /// Builds the exact text that Plan compares against. The path must be absolute, exist, be named
  /// ZalmeFen.exe, and contain no quote or newline, so it cannot break the quoted VDF value.
  /// </summary>
  internal static string WrapperOption(string launcher) { if (!Path.IsPathFullyQualified(launcher) || !string.Equals(Path.GetFileName(launcher), "ZalmeFen.exe", StringComparison.OrdinalIgnoreCase) || launcher.Contains('"') || launcher.Contains('\n') || launcher.Contains('\r') || !File.Exists(launcher)) throw new InvalidDataException("VMG_STEAM_HELPER_EXE_INVALID"); return "\"" + Path.GetFullPath(launcher) + "\" --vmguard-steam-native -- %command%"; }
  /// <summary>
  /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are not
  /// doubled again. This is the inverse of Lex. Example: C:\a"b becomes "C:\\a\"b".
  /// </summary>
  private static string EncodeVdf(string value) => "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
  /// <summary>
  /// True only when the app entry exists as a block. Unlike Plan, a missing apps root yields false
  /// instead of throwing.
  /// </summary>
  internal static bool HasApp(string original, string appId) { if (appId is not (EtsAppId or AtsAppId)) throw new InvalidDataException("VMG_STEAM_APP_NOT_ALLOWED"); var apps = Descend(Parse(original), "UserLocalConfigStore", "Software", "Valve", "Steam", "apps"); if (apps is null) return false; var app = Single(apps.Children, appId); return app is { Value: null }; }
  /// <summary>
  /// Edits splice the original text at token offsets, so every other byte of the file stays as it
  /// was. An existing LaunchOptions value is replaced only when it is empty or already points at a
  /// ZalmeFen.exe wrapper. Any other value throws, so options the user set are kept. An app entry
  /// that is missing or is a scalar is left unchanged.
  /// </summary>
  internal static string Plan(string original, string appId, string launcher, out bool changed) { changed = false; if (appId is not (EtsAppId or AtsAppId)) throw new InvalidDataException("VMG_STEAM_APP_NOT_ALLOWED"); var nodes = Parse(original); var apps = Descend(nodes, "UserLocalConfigStore", "Software", "Valve", "Steam", "apps") ?? throw new InvalidDataException("VMG_STEAM_APPS_ROOT_MISSING"); var app = Single(apps.Children, appId); if (app is null || app.Value is not null) return original; string wanted = WrapperOption(launcher); var existing = Single(app.Children, "LaunchOptions"); string updated; if (existing is not null) { if (existing.Value is null) throw new InvalidDataException("VMG_STEAM_LAUNCH_OPTIONS_INVALID"); string old = existing.Value.Text.Trim(); if (string.Equals(old, wanted, StringComparison.OrdinalIgnoreCase)) return original; if (old.Length != 0) { string expectedSuffix = "\" --vmguard-steam-native -- %command%"; int closeQuote = old.IndexOf('"', 1); bool ours = false; if (old.StartsWith("\"", StringComparison.Ordinal) && closeQuote > 2 && old[closeQuote..] == expectedSuffix) { string pathCandidate = old[1..closeQuote]; ours = Path.IsPathFullyQualified(pathCandidate) && string.Equals(Path.GetFileName(pathCandidate), "ZalmeFen.exe", StringComparison.OrdinalIgnoreCase); } if (!ours) throw new InvalidOperationException("VMG_STEAM_OTHER_LAUNCH_OPTIONS_PRESERVED"); } changed = true; updated = original[..existing.Value.Start] + EncodeVdf(wanted) + original[existing.Value.End..]; }
    else { if (app.CloseStart <= 0) throw new InvalidDataException("VMG_STEAM_APP_BLOCK_INVALID"); string newline = original.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n"; string insert = $"\t\t\t\t\t\"LaunchOptions\"\t\t{EncodeVdf(wanted)}{newline}"; changed = true; updated = original.Insert(app.CloseStart, insert); }
    return updated; }
  /// <summary>
  /// Falls back to Program Files (x86)\Steam when the registry value is blank. Returns null when
  /// steam.exe is absent there. Only the root folder itself is checked for being a reparse point.
  /// </summary>
  private static string? ReadSteamRoot() { string? raw = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string; if (string.IsNullOrWhiteSpace(raw)) raw = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"); string full = Path.GetFullPath(raw); if (!File.Exists(Path.Combine(full, "steam.exe"))) return null; var attrs = File.GetAttributes(full); if ((attrs & FileAttributes.ReparsePoint) != 0) throw new IOException("VMG_STEAM_ROOT_REDIRECTED"); return full; }
  /// <summary>
  /// NumberStyles.None accepts plain digits only, with no sign or whitespace. The input must be
  /// strictly above the constant, and the difference must fit in a uint. Example: constant + 5
  /// returns "5"; the constant itself throws.
  /// </summary>
  internal static string SteamUserDataId(string steamId64) { if (!ulong.TryParse(steamId64, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) || id <= 76561197960265728UL || id - 76561197960265728UL > uint.MaxValue) throw new InvalidDataException("VMG_STEAM_USER_ID_INVALID"); return (id - 76561197960265728UL).ToString(CultureInfo.InvariantCulture); }
  /// <summary>
  /// First prefers the single numeric entry whose MostRecent is "1"; two or more such entries
  /// throw. With none, or with one whose name is over 24 characters, it falls back to the registry
  /// AutoLoginUser. That name is matched case-insensitively against AccountName and must match
  /// exactly one entry.
  /// </summary>
  private static string MostRecentUser(string steamRoot) { string file = Path.Combine(steamRoot, "config", "loginusers.vdf"); if (!File.Exists(file)) throw new FileNotFoundException("VMG_STEAM_LOGINUSERS_MISSING"); var nodes = Parse(File.ReadAllText(file, Encoding.UTF8)); var users = Descend(nodes, "users") ?? throw new InvalidDataException("VMG_STEAM_USERS_UNRECOGNIZED"); var recent = users.Children.Where(user => user.Value is null && Single(user.Children, "MostRecent")?.Value?.Text == "1" && user.Name.All(char.IsAsciiDigit)).ToArray(); if (recent.Length == 1 && recent[0].Name.Length <= 24) return SteamUserDataId(recent[0].Name); if (recent.Length > 1) throw new InvalidDataException("VMG_STEAM_MULTIPLE_RECENT_USERS"); string? active = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "AutoLoginUser", null) as string; if (string.IsNullOrWhiteSpace(active)) throw new InvalidDataException("VMG_STEAM_ACTIVE_USER_NOT_PROVEN"); var matches = users.Children.Where(user => user.Value is null && user.Name.Length <= 24 && user.Name.All(char.IsAsciiDigit) && string.Equals(Single(user.Children, "AccountName")?.Value?.Text, active, StringComparison.OrdinalIgnoreCase)).ToArray(); if (matches.Length != 1) throw new InvalidDataException("VMG_STEAM_ACTIVE_USER_AMBIGUOUS"); return SteamUserDataId(matches[0].Name); }
  /// <summary>
  /// Run calls this three times: at start, before hashing and right before File.Replace. This
  /// narrows the window in which Steam could rewrite the file.
  /// </summary>
  private static void RequireSteamStopped() { foreach (string name in new[] { "steam", "steamwebhelper", "eurotrucks2", "amtrucks" }) if (Process.GetProcessesByName(name).Length > 0) throw new InvalidOperationException("VMG_STEAM_CLOSE_STEAM_AND_GAMES"); }
  /// <summary>
  /// Returns 0 on success and 61 on any failure caught by the filter. Exceptions of other types
  /// propagate without logging or a dialog.
  /// </summary>
  internal static int Run(bool showDialog)
  {
    string status = "VMG_STEAM_UNKNOWN_ERROR";
    bool ok = false;
    try
    {
      RequireSteamStopped();
      string? root = ReadSteamRoot();
      if (root is null) throw new DirectoryNotFoundException("VMG_STEAM_NOT_INSTALLED");
      string user = MostRecentUser(root);
      string userRoot = Path.Combine(root, "userdata", user), config = Path.Combine(userRoot, "config", "localconfig.vdf");
      if (File.Exists(config) is false) throw new FileNotFoundException("VMG_STEAM_CONFIG_MISSING");
      // The user folder, the config folder and the file are each checked, in addition to the Steam
      // root checked in ReadSteamRoot.
      if ((File.GetAttributes(userRoot) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(Path.GetDirectoryName(config)!) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(config) & FileAttributes.ReparsePoint) != 0) throw new IOException("VMG_STEAM_USERDATA_REDIRECTED");
      // The launcher path is only validated inside Plan, and only when an app block exists. A
      // missing ZalmeFen.exe therefore throws only when there is something to configure.
      string original = File.ReadAllText(config, Encoding.UTF8), launcher = Path.Combine(AppContext.BaseDirectory, "ZalmeFen.exe"), updated = original;
      bool any = false, hasTarget = false;
      // Both HasApp and Plan work on updated, so the second app's offsets come from a fresh parse
      // that already includes the first edit.
      foreach (string appId in new[] { EtsAppId, AtsAppId }) { if (HasApp(updated, appId)) hasTarget = true; updated = Plan(updated, appId, launcher, out bool changed); any |= changed; }
      // This throws even when nothing would change, because neither app block exists for this
      // account.
      if (!hasTarget) throw new InvalidOperationException("VMG_STEAM_TRUCK_GAMES_NOT_REGISTERED");
      if (any)
      {
        RequireSteamStopped();
        // Refuse to commit if the exact bytes changed after planning.
        byte[] before = SHA256.HashData(File.ReadAllBytes(config));
        // ReadAllText drops a UTF-8 byte order mark and GetBytes does not add one. A file with a
        // BOM, or with bytes that are not valid UTF-8, therefore never matches and is left alone.
        byte[] planned = SHA256.HashData(Encoding.UTF8.GetBytes(original));
        if (!CryptographicOperations.FixedTimeEquals(before, planned)) throw new IOException("VMG_STEAM_CONFIG_ENCODING_OR_RACE");
        // The backup name has one-second resolution, so a second run within the same second stops
        // at the existence check below.
        string temp = config + ".vmguard-" + Guid.NewGuid().ToString("N") + ".tmp", backup = config + ".vmguard-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".backup";
        if (File.Exists(backup)) throw new IOException("VMG_STEAM_BACKUP_EXISTS");
        // The temp file is written without a BOM and re-parsed as a syntax check before it
        // replaces the config. File.Replace keeps the old file as the backup. The temp file is
        // deleted in finally if it still exists.
        try { File.WriteAllText(temp, updated, new UTF8Encoding(false)); Parse(File.ReadAllText(temp, Encoding.UTF8)); RequireSteamStopped(); File.Replace(temp, config, backup); if (File.ReadAllText(config, Encoding.UTF8) != updated || File.Exists(backup) is false) throw new IOException("VMG_STEAM_CONFIG_VERIFY_FAILED"); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
      }
      // The no-change status covers both an already-matching option and an app present without a
      // block entry for the other game.
      status = any ? "VMG_STEAM_DIRECT_LAUNCH_CONFIGURED" : "VMG_STEAM_ALREADY_CONFIGURED_OR_NOT_INSTALLED";
      ok = true;
    }
    catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or InvalidDataException or ArgumentException or System.Security.SecurityException) { status = ex.Message.StartsWith("VMG_STEAM_", StringComparison.Ordinal) && ex.Message.Length <= 100 ? ex.Message : "VMG_STEAM_SETUP_ERROR"; }
    // Logging is best effort: each line is a UTC timestamp and the status code. IO and access
    // errors are swallowed so they cannot change the exit code.
    try { string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenmeRex", "VMGuardLauncher"); Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "steam-integration.log"), DateTime.UtcNow.ToString("O") + " " + status + Environment.NewLine); }
    catch (IOException) { } catch (UnauthorizedAccessException) { }
    if (showDialog && Environment.UserInteractive)
    {
      // Portuguese is chosen from the UI culture's two-letter language code; any other language
      // gets English.
      bool portuguese = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt";
      // Only three codes have readable text; every other status is shown as its raw code.
      string message = status switch {
        "VMG_STEAM_CLOSE_STEAM_AND_GAMES" => portuguese ? "A Steam esta aberta. Nenhuma acao e necessaria: a configuracao extra e opcional e foi ignorada. Se seus mods ja funcionam ao abrir o jogo pela Steam, continue jogando normalmente. O VM Guard nao alterou nenhuma opcao da Steam nem arquivo do jogo." : "Steam is open. No action is required: the extra integration is optional and was skipped. If your protected mods already work when starting the game through Steam, keep playing normally. No Steam options or game files were changed.",
        "VMG_STEAM_OTHER_LAUNCH_OPTIONS_PRESERVED" => portuguese ? "A Steam ja possui parametros de inicializacao de graficos/mods. O VM Guard nao os sobrescreveu. O suporte pode ajudar a combinar a configuracao." : "Existing graphics/mod launch options were preserved. Contact support to combine the settings safely.",
        "VMG_STEAM_TRUCK_GAMES_NOT_REGISTERED" => portuguese ? "ETS2/ATS nao aparecem na configuracao local desta conta Steam. Instale/inicie o jogo pela Steam primeiro." : "ETS2/ATS are not registered in this Steam profile yet. Install/start a game through Steam first.",
        _ => status
      };
      // On success the status-derived message is not shown; only the fixed success sentence is.
      MessageBox.Show(ok ? (portuguese ? "A Steam foi configurada para montar os mods protegidos pelo VM Guard ao clicar em JOGAR na Steam." : "Steam Play is configured to mount VM Guard protected mods.") : (portuguese ? "A integracao com a Steam nao foi concluida. " : "Steam integration did not finish. ") + message, "VM Guard - Steam", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
    return ok ? 0 : 61;
  }
}
