/*
 * Defines the JSON-persisted models for clips, per-user preferences and accounts, and the static
 * Store that reads, writes and logs them under Root. Every Write goes through one in-process lock,
 * a uniquely named temp file and a retried move. For settings.json and account.json, Write keeps
 * the previous parseable file as a .bak, and Read falls back to it when the main file fails to
 * parse. Register creates account files, Login, Recover and Session read them, and Recover
 * rewrites them through Write. Remember stores the username protected for the current Windows
 * user, so Session can reload that account on the next start.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanraro;

/// <summary>
/// Start defaults to 0 when omitted, and the init-only properties below default to false or empty
/// strings unless set by an object initializer or JSON.
/// </summary>
public record Track(string Name, string File, double Start = 0)
{
 public bool DefaultMix { get; init; }
 public string Role { get; init; } = "";
 public string DeviceId { get; init; } = "";
}

/// <summary>A saved clip, kept as clip.json in its archive, staging or public folder.</summary>
public class Clip
{
 /// <summary>
 /// Id starts as a new GUID in 32-digit hex form without hyphens, and deserialization replaces it
 /// with the stored one. Created uses local time, not UTC.
 /// </summary>
 public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Name { get; set; } = ""; public string Kind { get; set; } = ""; public string Category { get; set; } = ""; public DateTime Created { get; set; } = DateTime.Now; public double Duration { get; set; }
 /// <summary>
 /// Size resolves Videos and Audio file names against Folder but uses PublicFiles entries
 /// unchanged. A file listed twice in any letter case is counted once, and missing files add
 /// nothing.
 /// </summary>
 public List<Track> Videos { get; set; } = []; public List<Track> Audio { get; set; } = []; public bool SeparateAudioTracks { get; set; } public bool Favorite { get; set; } public string PublicRoot { get; set; } = ""; public List<string> PublicFiles { get; set; } = []; public string ParentClipId { get; set; } = "";
 /// <summary>The metadata folder, set again after every read.</summary>
 [JsonIgnore] public string Folder { get; set; } = "";
 /// <summary>Bytes of the clip's media files that exist on disk.</summary>
 [JsonIgnore] public long Size => Videos.Concat(Audio).Select(t => Path.Combine(Folder, t.File)).Concat(PublicFiles).Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).Sum(f => new FileInfo(f).Length);
 /// <summary>Checks a soundtrack link: the provider it names and a song record to fill, or null when it is no YouTube or Spotify track.</summary>
 public static void NormalizeMusicProvider(string link, out string provider, out MusicInfo53? info) { try { provider = MusicLink53.Parse(link).Provider; info = new(); } catch (IOException) { provider = ""; info = null; } }
}

/// <summary>A user's capture and interface settings, kept in users/&lt;user&gt;/settings.json.</summary>
public class Preferences
{
 /// <summary>
 /// Defaults are a 30-second replay from a 600-second buffer at 60 fps and quality 23. Resolution
 /// and BitrateMbps start at 0.
 /// </summary>
 public int ReplaySeconds { get; set; } = 30; public int BufferSeconds { get; set; } = 600; public bool ReplayOnlyNew { get; set; } public int Fps { get; set; } = 60; public int Quality { get; set; } = 23; public string Encoder { get; set; } = "Auto"; public string Codec { get; set; } = "H.264"; public int Resolution { get; set; } public int BitrateMbps { get; set; }
 public string ClipFolder { get; set; } = ""; public string ExportFolder { get; set; } = ""; public string PreferredMonitor { get; set; } = "Monitor 1";
 public bool AutoBuffer { get; set; } = true; public bool StartWithWindows { get; set; } = true; public bool NotificationSounds { get; set; } = true; public bool StartMinimized { get; set; } public bool MinimizeToTray { get; set; } public bool SeparateAudioTracks { get; set; } public bool DeleteOriginalAfterCut { get; set; } public bool DiscordPresence { get; set; } public bool InterfaceBold { get; set; } public bool ReducedMotion { get; set; } public bool HideFriends { get; set; }
 /// <summary>
 /// Each action starts with one hotkey, and Validate checks the three lists together, not each list
 /// on its own.
 /// </summary>
 public List<string> ReplayKeys { get; set; } = ["Alt+F10"]; public List<string> RecordKeys { get; set; } = ["Alt+F9"]; public List<string> ScreenshotKeys { get; set; } = ["Alt+F1"];
 public List<string> DisabledDisplays { get; set; } = []; public List<string> DisabledAudio { get; set; } = []; public List<string>? EnabledAudio { get; set; } public List<string> ExtraSystemAudio { get; set; } = [];
 public string InterfaceFont { get; set; } = ""; public string InterfaceFontFile { get; set; } = ""; public double InterfaceScale { get; set; } = 1; public string ButtonShape { get; set; } = "NEW"; public int DefaultsRevision { get; set; }
 /// <summary>A null EnabledAudio means the default devices, less the disabled ones; a list names exactly the captured ones.</summary>
 public bool CapturesAudio(string endpointId) => EnabledAudio is null ? !DisabledAudio.Contains(endpointId) : EnabledAudio.Contains(endpointId);
 /// <summary>Throws when one key combination is bound to two actions.</summary>
 public void Validate()
 {
  // The set ignores case, and spaces are removed before Add. So "Alt+F10" for replay and "alt +
  // f10" for record count as the same combination, and the second one throws. A key repeated
  // inside one list throws too.
  var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Blank or whitespace-only entries are skipped, so empty hotkey slots never collide with each
  // other.
  foreach (string key in ReplayKeys.Concat(RecordKeys).Concat(ScreenshotKeys).Where(k => !string.IsNullOrWhiteSpace(k)))
   if (!used.Add(key.Replace(" ", ""))) throw new ArgumentException($"{key} is used for two actions.");
 }
}

/// <summary>
/// Salt and Hash hold Base64 PBKDF2 data, and RecoveryHash holds an uppercase hex SHA-256 of the
/// recovery code. RecoveryCode is never serialized, so the plain code exists only on the object
/// that Register or Recover returns.
/// </summary>
public class Account
{
 public string Username { get; set; } = ""; public string Salt { get; set; } = ""; public string Hash { get; set; } = ""; public string Avatar { get; set; } = ""; public string Banner { get; set; } = ""; public string RecoveryHash { get; set; } = ""; public string DisplayName { get; set; } = ""; public string Bio { get; set; } = ""; public string ProfileColor { get; set; } = "#100C12"; public string NameColor { get; set; } = "#EEE7EA"; public string NameFont { get; set; } = "Minecraft"; public int ProfileEffect { get; set; } = 1;
 public string EffectImage { get; set; } = ""; public string EffectTint { get; set; } = ""; public string StatusText { get; set; } = ""; public string StatusFont { get; set; } = "Minecraft"; public int StatusStyle { get; set; } public string NameplateTint { get; set; } = "#FFFFFF"; public int NameplateEffect { get; set; } public string NameplateImage { get; set; } = ""; public double NameplateScale { get; set; } = 1;
  public double EffectFade { get; set; } = .42; public double EffectScale { get; set; } = 1;
  public double EffectPosition { get; set; } = 1; public double EffectOffsetX { get; set; } public double EffectOffsetY { get; set; } public List<string> Showcase { get; set; } = []; public int ProfileFrame { get; set; } public int NameplateFrame { get; set; } public bool HideFriends { get; set; } public string MusicSource { get; set; } = ""; public string MusicLink { get; set; } = ""; public double MusicLength { get; set; } = 30; public string TickerText { get; set; } = ""; public string TickerMediaId { get; set; } = ""; public double MusicStart { get; set; } public string MusicColor { get; set; } public int MusicDesign { get; set; }
 public string MusicId { get; set; } = ""; public string MusicTitle { get; set; } = ""; public string MusicBackgroundId { get; set; } = "";
 public int FavoriteDesign { get; set; } public string NameplateBackground { get; set; } = "#15101A"; public int AvatarFrame { get; set; } [JsonIgnore] public string RecoveryCode { get; set; } = "";
}

public static class Store
{
 /// <summary>
 /// Root is settable, so every path below follows it when changed, including the users folder, the
 /// log and session.bin.
 /// </summary>
 public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data");
 /// <summary>
 /// Shared by Write and Read. Writing produces indented output, and reading matches property names
 /// regardless of case.
 /// </summary>
 public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
 /// <summary>
 /// Write and Log use separate locks, so logging never waits on a save in progress. Both locks only
 /// coordinate threads in this process.
 /// </summary>
 static readonly object writeLock = new();
 static readonly object logLock = new();
 /// <summary>
 /// Usernames are lowercased for the folder name, so "Player_1" and "player_1" resolve to the same
 /// account folder.
 /// </summary>
 public static string UserRoot(string user) => Path.Combine(Root, "users", user.ToLowerInvariant());
 /// <summary>
 /// Returns true only when some users subfolder contains an account.json, so empty user folders do
 /// not count as accounts.
 /// </summary>
 public static bool HasAccounts() => Directory.Exists(Path.Combine(Root, "users")) && Directory.EnumerateDirectories(Path.Combine(Root, "users")).Any(dir => File.Exists(Path.Combine(dir, "account.json")));
 public static void Write<T>(string path, T value)
 {
  // Serialize and exchange saves through isolated temporary files so concurrent
  // callers cannot interleave bytes or read a half-written profile.
  lock (writeLock)
  {
   Directory.CreateDirectory(Path.GetDirectoryName(path)!);
   // A GUID-suffixed temp file beside the target keeps concurrent temp files distinct and keeps
   // the final move inside the same folder.
   string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
   try
   {
    File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
    // Allows up to five attempts. An IOException or UnauthorizedAccessException on attempts 0 to 3
    // backs off 15, 30, 60 and then 120 ms, and a failure on the fifth attempt propagates to the
    // caller.
    for (int attempt = 0; ; attempt++)
    {
     try
     {
         // Identity saves get last-good recovery, while high-frequency presence
         // saving uses a plain replace and never touches a backup file.
         if (File.Exists(path) && DurableSettings(path))
         {
          // The old file is moved to .bak only if it still parses as JSON. A corrupt current file
          // is overwritten instead, so a bad copy never replaces the last good backup.
          try { JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path)); File.Replace(temp, path, path + ".bak", ignoreMetadataErrors: true); }
          catch (JsonException) { File.Move(temp, path, overwrite: true); }
         }
         else File.Move(temp, path, overwrite: true);
      // Reached only after a successful move or replace, which ends the retry loop.
      break;
     }
     catch (Exception ex) when (attempt < 4 && (ex is IOException || ex is UnauthorizedAccessException))
     { Thread.Sleep(15 * (1 << attempt)); }
    }
   }
   finally
    {
     // The temp file survives only when serialization, the write or every move attempt failed.
     // Deleting it is best effort, and its own errors are ignored so the original exception still
     // surfaces.
     if (File.Exists(temp))
     {
      try
      {
        File.Delete(temp);
      }
      catch (IOException) { /* best effort */ }
      catch (UnauthorizedAccessException) { /* best effort */ }
     }
    }
  }
 }
 /// <summary>
 /// The filename match is exact and case-sensitive, so only these two names get backup handling.
 /// </summary>
 static bool DurableSettings(string path)
 {
  string name = Path.GetFileName(path);
  return name == "settings.json" || name == "account.json";
 }
 public static T Read<T>(string path, T fallback = default!)
 {
  // Durable files try the main file and then .bak, while others try only the path. A missing
  // candidate is skipped, a parse failure is logged before the next one is tried, and JSON null
  // yields fallback.
  foreach (string candidate in DurableSettings(path) ? new[] { path, path + ".bak" } : new[] { path })
  {
  /*
   * Settings and accounts recover from their last committed snapshot. One
   * unreadable high-frequency file keeps the client usable and leaves the backup
   * available for diagnosis.
   */
  if (File.Exists(candidate)) try { return JsonSerializer.Deserialize<T>(File.ReadAllText(candidate), Json) ?? fallback; }
   catch (Exception ex) { Log($"Cannot read {Path.GetFileName(candidate)}: {ex.Message}"); }
  }
  // Reached when no candidate parsed. For a durable name whose main file exists this throws rather
  // than hand back defaults that a later save would write over the file. A missing file still
  // returns fallback.
  if (DurableSettings(path) && File.Exists(path)) throw new IOException("Your saved settings could not be read. Lanraro kept the original file and backup instead of resetting them.");
  return fallback;
 }
 public static void Log(string message)
 {
  // Any failure is swallowed, so logging never throws into its caller, not even from inside Read's
  // catch.
  try
  {
  /*
   * A diagnostic log is intentionally locked and bounded.
   */
  lock (logLock)
  {
   Directory.CreateDirectory(Root);
   string file = Path.Combine(Root, "lanraro.log");
   // Beyond 1,048,576 bytes the log is renamed to lanraro.log.previous, replacing any older copy,
   // so at most two log files exist.
   if (File.Exists(file) && new FileInfo(file).Length > 1_048_576) File.Move(file, file + ".previous", overwrite: true);
   // Each line starts with a UTC timestamp in round-trip ISO 8601 form.
   File.AppendAllText(file, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
  }
  }
  catch { }
 }
 /// <summary>
 /// The \A and \z anchors cover the whole string, so a trailing newline fails. For example, "ab"
 /// and 25-character names are rejected, while "x_12" passes.
 /// </summary>
 public static bool ValidUser(string name) => System.Text.RegularExpressions.Regex.IsMatch(name, @"\A[a-zA-Z0-9_]{3,24}\z");
 public static Account Register(string username, string password)
 {
  if (!ValidUser(username)) throw new ArgumentException("Username: 3 to 24 letters, numbers or underscores.");
  // The limit counts UTF-16 code units, not user-visible characters.
  if (password.Length is < 8 or > 128) throw new ArgumentException("Password: 8 to 128 characters.");
  // Each account gets a fresh 32-byte salt. PBKDF2-SHA256 with 210,000 iterations yields a 32-byte
  // hash, the same parameters Login and Recover use.
  var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
  string directory = UserRoot(username);
  Directory.CreateDirectory(directory);
  var account = new Account { Username = username, Salt = Convert.ToBase64String(salt), Hash = Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32)) };
  // Twenty-four random bytes become a 48-character uppercase hex code, and only its SHA-256 hex is
  // stored.
  account.RecoveryCode = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
  account.RecoveryHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(account.RecoveryCode)));
  // CreateNew throws IOException if account.json already exists, so registering a taken name in
  // any letter case fails instead of overwriting. This write does not go through Write, its lock
  // or its backup.
  using (var file = new FileStream(Path.Combine(directory, "account.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) JsonSerializer.Serialize(file, account, Json);
  return account;
 }
 public static Account Recover(string user, string code, string newPassword)
 {
  if (!ValidUser(user) || newPassword.Length is < 8 or > 128) throw new ArgumentException("Use a valid username and an 8 to 128 character password.");
  // A missing or unparseable file with no usable backup gives null, which is handled with the
  // bad-code case below. A corrupt file that still exists makes Read throw IOException instead.
  var account = Read<Account>(Path.Combine(UserRoot(user), "account.json"), null!);
  // Trimming and uppercasing let a code typed in lowercase or surrounded by spaces match the
  // stored hash of the uppercase hex code.
  string expected = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(code.Trim().ToUpperInvariant())));
  // Unknown users and wrong codes give the same message, and the two equal-length hex strings are
  // compared in fixed time.
  if (account is null || expected.Length != account.RecoveryHash.Length || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(expected), System.Text.Encoding.ASCII.GetBytes(account.RecoveryHash))) throw new ArgumentException("Username or recovery code is incorrect.");
  // Recovery replaces the salt and hash and also issues a new recovery code, so each code works
  // only once.
  byte[] salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
  account.Salt = Convert.ToBase64String(salt);
  account.Hash = Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(newPassword, salt, 210_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32));
  account.RecoveryCode = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
  account.RecoveryHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(account.RecoveryCode)));
  // Saving through Write makes the previous account.json the .bak, provided it still parses.
  Write(Path.Combine(UserRoot(user), "account.json"), account);
  return account;
 }
 public static Account Login(string username, string password)
 {
  if (!ValidUser(username)) throw new ArgumentException("Username or password is incorrect.");
  // Unknown users get the same message as wrong passwords.
  var account = Read<Account>(Path.Combine(UserRoot(username), "account.json"), null!);
  if (account is null) throw new ArgumentException("Username or password is incorrect.");
  // A stored Salt or Hash that is not valid Base64 makes FromBase64String throw FormatException
  // here.
  byte[] salt = Convert.FromBase64String(account.Salt);
  byte[] expected = Convert.FromBase64String(account.Hash);
  byte[] actual = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
  if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, expected)) throw new ArgumentException("Username or password is incorrect.");
  return account;
 }
 public static void Remember(Account a)
 {
  // Uses DPAPI with CurrentUser scope, so only the same Windows user can unprotect session.bin.
  // Only the username is stored, not a password or hash.
  byte[] data = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(a.Username), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
  File.WriteAllBytes(Path.Combine(Root, "session.bin"), data);
 }
 public static Account Session()
 {
  try
  {
   // Any failure ends in the catch and returns null, including a missing session file, data
   // protected by another Windows user, or an account file Read refuses.
   string user = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Root, "session.bin")), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
   // The decrypted name is validated again before it is used to build a path.
   return ValidUser(user) ? Read<Account>(Path.Combine(UserRoot(user), "account.json"), null!) : null!;
  }
  catch { return null!; }
 }
}
