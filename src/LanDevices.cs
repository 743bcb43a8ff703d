/*
 * Keeps the paired devices in a JSON file under local app data, cached in memory and guarded by
 * one lock, and issues, checks, renews and revokes their bearer tokens. A claim creates a random
 * id and secret, stores only the SHA-256 hash of the secret, and hands the full token out once.
 * Later requests are parsed, looked up by id and compared by hash in fixed time. Every change
 * rewrites the whole file through a temp file and raises Changed, except last-seen updates. A
 * separate in-memory queue counts recent failed claims so callers can stop accepting claims after
 * too many.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrintAgent;

/// <summary>
/// Carries the only plain copy of a new token, plus a detached copy of the stored device; the
/// secret itself is never stored, only its hash.
/// </summary>
public sealed record ClaimResult(string Token, LanDevice Device);

public static class LanDevices
{
    public const string TokenHeader = "X-VelveRia-Device";
    public const string TokenPrefix = "tvd1";
    /// <summary>
    /// A stored TokenDays of 0 means this default, and any stored or set value is clamped between
    /// MinTokenDays and MaxTokenDays.
    /// </summary>
    public const int DefaultTokenDays = 30;
    public const int MinTokenDays = 1;
    public const int MaxTokenDays = 365;
    /// <summary>
    /// Claim refuses new devices at this count, after first dropping entries that expired more than
    /// 30 days ago.
    /// </summary>
    public const int MaxDevices = 50;
    /// <summary>
    /// Changing this path makes Current read the file again on next access, because the cache
    /// remembers the path it was loaded from.
    /// </summary>
    public static string StatePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveRiaPrintAgent", "lan-devices.json");

    /// <summary>Token vẫn còn hiệu lực mà sắp hết khi quá mốc này thì được đổi mã mới.</summary>
    public const int RefreshWindowDays = 7;

    /// <summary>
    /// Guards state, loadedFrom and every read or change of the device list; claimFailures is
    /// locked on its own.
    /// </summary>
    static readonly object gate = new();
    static LanDeviceFile? state;
    static string? loadedFrom;

    /// <summary>
    /// Must only be used under gate. It returns the cached file while StatePath is unchanged, so
    /// only the first access after Reload or a path change reads the disk.
    /// </summary>
    static LanDeviceFile Current
    {
        get
        {
            if (state != null && loadedFrom == StatePath) return state;
            state = Load();
            loadedFrom = StatePath;
            return state;
        }
    }

    /// <summary>
    /// Read, parse and access failures all yield an empty file instead of an exception, so a
    /// missing or corrupt file starts with no devices.
    /// </summary>
    static LanDeviceFile Load()
    {
        LanDeviceFile? f = null;
        try { f = JsonSerializer.Deserialize<LanDeviceFile>(File.ReadAllText(StatePath), JsonOptions.Value); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        f ??= new LanDeviceFile();
        f.Devices ??= [];
        // Bản ghi hỏng (thiếu một trong hai thứ cần để xác thực nó) không bị coi là một vị trí đã chiếm chỗ
        f.Devices.RemoveAll(d => string.IsNullOrEmpty(d.Id) || string.IsNullOrEmpty(d.SecretHash));
        // Example: a stored 0 becomes 30, 500 becomes 365 and -5 becomes 1.
        f.TokenDays = Math.Clamp(f.TokenDays == 0 ? DefaultTokenDays : f.TokenDays, MinTokenDays, MaxTokenDays);
        if (string.IsNullOrEmpty(f.AgentId))
        {
            // 8 random bytes give a 16-character lowercase hex id. It is saved at once so the id
            // stays the same after restarts.
            f.AgentId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            SaveLocked(f);
        }
        return f;
    }

    /// <summary>
    /// Writes to a sibling temp file and then moves it over the real path, so the file is replaced
    /// whole. IO and access errors are swallowed, and the in-memory state stays as changed.
    /// </summary>
    static void SaveLocked(LanDeviceFile next)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, JsonOptions.Value));
            File.Move(tmp, StatePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Callers hold gate. Passing notify false lets frequent last-seen writes skip the Changed
    /// event.
    /// </summary>
    static void Save(bool notify = true)
    { SaveLocked(Current); if (notify) Changed?.Invoke(); }
    public static event Action? Changed;

    public static void Reload()
    { lock (gate) { state = null; loadedFrom = null; } }

    public static string AgentId { get { lock (gate) return Current.AgentId; } }
    public static bool AllowLegacyCode { get { lock (gate) return Current.AllowLegacyCode; } }
    public static int TokenDays { get { lock (gate) return Current.TokenDays; } }

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 secret. Check compares these hex strings, so stored
    /// hashes depend on this exact format.
    /// </summary>
    static string Hash(string secret)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>
    /// 32 random bytes in unpadded URL-safe Base64 give 43 characters, which lies inside the 40 to
    /// 64 length TryParse accepts.
    /// </summary>
    static string NewSecret()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// 6 random bytes give 12 lowercase hex characters, the exact id length TryParse requires.
    /// </summary>
    static string NewId()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    /// <summary>tvd1.&lt;id&gt;.&lt;secret&gt;</summary>
    public static string Token(string id, string secret) => $"{TokenPrefix}.{id}.{secret}";

    /// <summary>
    /// Example: tvd1.a1b2c3d4e5f6. followed by a 43-character secret splits into three parts and
    /// passes. An extra dot, another prefix or an 11-character id fails before any hashing.
    /// </summary>
    static bool TryParse(string token, out string id, out string secret)
    {
        id = secret = "";
        var p = (token ?? "").Trim().Split('.');
        if (p.Length != 3 || p[0] != TokenPrefix) return false;
        // Đoán là vô nghĩa vì khoá phải đủ dài; từ chối lập tức thì khỏi băm cho mỗi request sai
        if (p[1].Length != 12 || p[2].Length is < 40 or > 64) return false;
        // Hex digits are accepted in either case here, but device lookup compares ids exactly.
        if (!p[1].All(Uri.IsHexDigit) || !p[2].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return false;
        id = p[1]; secret = p[2];
        return true;
    }

    /// <summary>Tên lên danh sách quản trị: bỏ ký tự điều khiển, thẻ và cắt ngắn. Đây là dữ liệu nhập của
    /// người kết nối, và nó sẽ đổ vào trang quản trị — nên không sanitize thì là tiêm vào trang có đặc quyền</summary>
    public static string CleanName(string? name, int max = 60)
    {
        // Example: "  <b>Anh\n</b> " loses the angle brackets and the newline and trims to
        // "bAnh/b". A name made only of control characters gets the default label.
        var s = new string((name ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>').ToArray()).Trim();
        // Spaces exposed by the cut are trimmed too, so the result can be shorter than max.
        if (s.Length > max) s = s[..max].TrimEnd();
        return s.Length == 0 ? "Điện thoại" : s;
    }

    /// <summary>
    /// Null or any value outside the four known platforms is stored as other.
    /// </summary>
    static string CleanPlatform(string? p) => (p ?? "").Trim().ToLowerInvariant() switch
    {
        "android" => "android", "ios" => "ios", "web" => "web", "windows" => "windows", _ => "other"
    };

    /// <summary>Mã cài đặt: chỉ chữ + số + '-' '_', dài 8–64 ký tự; không hợp lệ thì null</summary>
    static string? CleanKey(string? key)
    {
        var k = (key ?? "").Trim();
        // Example: "abc-123_x" is kept, "abc 1234" fails on the space and "short" fails on length.
        // A null key means the claim never replaces an earlier device.
        if (k.Length is < 8 or > 64 || !k.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return null;
        return k;
    }

    /// <summary>Các lần claim sai trong 10 phút gần nhất.</summary>
    static readonly Queue<DateTime> claimFailures = new();

    /// <summary>Đủ 30 lần claim sai trong 10 phút thì tạm ngừng nhận claim.</summary>
    public const int MaxClaimFailuresTotal = 30;

    /// <summary>
    /// Old entries are trimmed before counting, so the lock lifts by itself as failures age past
    /// ten minutes. All failures count together, not per address.
    /// </summary>
    public static bool ClaimsLocked(DateTime? now = null)
    {
        var at = now ?? DateTime.UtcNow;
        lock (claimFailures) { Trim(at); return claimFailures.Count >= MaxClaimFailuresTotal; }
    }

    /// <summary>
    /// Trimming first keeps the queue to the last ten minutes plus this failure.
    /// </summary>
    public static void RecordClaimFailure(DateTime? now = null)
    {
        var at = now ?? DateTime.UtcNow;
        lock (claimFailures) { Trim(at); claimFailures.Enqueue(at); }
    }

    public static void ResetClaimFailures() { lock (claimFailures) claimFailures.Clear(); }

    /// <summary>
    /// Example: with failures at minutes 0 and 1, a call at minute 10 drops the first, which is
    /// exactly ten minutes old, and keeps the second.
    /// </summary>
    static void Trim(DateTime at)
    {
        while (claimFailures.Count > 0 && at - claimFailures.Peek() >= TimeSpan.FromMinutes(10)) claimFailures.Dequeue();
    }

    /// <summary>Ghép thiết bị. null khi đầy: KHÔNG ghi đè thiết bị cũ nhất.</summary>
    public static ClaimResult? Claim(string? name, string? platform, string? deviceKey, string? ip, DateTime? now = null)
    {
        var at = now ?? DateTime.UtcNow;
        lock (gate)
        {
            var f = Current;
            // Cùng một mã cài đặt coi là cùng một thiết bị
            var key = CleanKey(deviceKey);
            // Removing the earlier entry frees its slot and makes its old token report Unknown, so
            // a device that sends the same key is replaced rather than added.
            if (key != null) f.Devices.RemoveAll(d => d.DeviceKey == key);
            if (f.Devices.Count >= MaxDevices)
            {
                // Example: with 50 devices, one of which expired 31 days ago, that one is dropped
                // and the claim succeeds. If the oldest expiry is within 30 days, nothing is
                // dropped and null is returned.
                f.Devices.RemoveAll(d => d.ExpiresAt < at.AddDays(-30));
                if (f.Devices.Count >= MaxDevices) return null;
            }
            var secret = NewSecret();
            var d = new LanDevice
            {
                Id = NewId(), Name = CleanName(name), Platform = CleanPlatform(platform), DeviceKey = key,
                SecretHash = Hash(secret), CreatedAt = at, ExpiresAt = at.AddDays(f.TokenDays),
                LastSeenAt = at, LastIp = ip
            };
            f.Devices.Add(d);
            // Save writes and raises Changed while gate is still held.
            Save();
            // A clone is returned so callers cannot change the cached entry outside the lock.
            return new ClaimResult(Token(d.Id, secret), Clone(d));
        }
    }

    /// <summary>
    /// Copies every field into a detached snapshot. A field added to LanDevice but not copied here
    /// is missing from every returned device.
    /// </summary>
    static LanDevice Clone(LanDevice d) => new()
    { Id = d.Id, Name = d.Name, Platform = d.Platform, DeviceKey = d.DeviceKey, SecretHash = d.SecretHash,
      CreatedAt = d.CreatedAt, ExpiresAt = d.ExpiresAt, LastSeenAt = d.LastSeenAt, LastIp = d.LastIp };

    /// <summary>Kiểm token. Chỉ ghi đĩa khi lần gặp cuối đã quá 1 phút hoặc IP đổi.</summary>
    public static (TokenCheck Result, LanDevice? Device) Check(string? token, string? ip = null, DateTime? now = null)
    {
        if (string.IsNullOrWhiteSpace(token)) return (TokenCheck.Missing, null);
        // Empty and malformed tokens return before the lock is taken or anything is hashed.
        if (!TryParse(token, out var id, out var secret)) return (TokenCheck.Malformed, null);
        var at = now ?? DateTime.UtcNow;
        lock (gate)
        {
            var d = Current.Devices.FirstOrDefault(x => x.Id == id);
            // The hash of the presented secret is compared with the stored one in fixed time. An
            // unknown id and a wrong secret both report Unknown.
            var want = Encoding.ASCII.GetBytes(Hash(secret));
            if (d == null || !CryptographicOperations.FixedTimeEquals(want, Encoding.ASCII.GetBytes(d.SecretHash)))
                return (TokenCheck.Unknown, null);
            // Expired still returns the device, so the caller can tell whose token ran out.
            if (d.ExpiresAt <= at) return (TokenCheck.Expired, Clone(d));
            // Example: last seen at 10:00:00 from the same IP. A check at 10:00:30 updates memory
            // only, while one at 10:01:00 also saves.
            var touch = d.LastSeenAt == null || at - d.LastSeenAt.Value >= TimeSpan.FromMinutes(1) || d.LastIp != ip;
            d.LastSeenAt = at;
            if (ip != null) d.LastIp = ip;
            // Saved without notify, so token checks never fire Changed.
            if (touch) Save(notify: false);
            return (TokenCheck.Ok, Clone(d));
        }
    }

    /// <summary>Đổi mã mới cho đúng máy đó. Mã cũ chấm dứt NGAY. null = máy không còn hoặc đã hết hạn</summary>
    public static string? Refresh(string deviceId, DateTime? now = null)
    {
        var at = now ?? DateTime.UtcNow;
        lock (gate)
        {
            var d = Current.Devices.FirstOrDefault(x => x.Id == deviceId);
            // An expired device cannot refresh itself and has to claim again.
            if (d == null || d.ExpiresAt <= at) return null;
            // The id stays the same but the hash is replaced, so the previous token reports
            // Unknown at once. Expiry restarts from now with the current TokenDays.
            var secret = NewSecret();
            d.SecretHash = Hash(secret);
            d.ExpiresAt = at.AddDays(Current.TokenDays);
            d.LastSeenAt = at;
            Save();
            return Token(d.Id, secret);
        }
    }

    public static LanDevice? Get(string deviceId)
    {
        lock (gate)
        {
            var d = Current.Devices.FirstOrDefault(x => x.Id == deviceId);
            return d == null ? null : Clone(d);
        }
    }

    public static bool Revoke(string deviceId)
    {
        lock (gate)
        {
            // After removal, any token for that id reports Unknown. Nothing is saved when no entry
            // matches.
            var removed = Current.Devices.RemoveAll(d => d.Id == deviceId);
            if (removed > 0) Save();
            return removed > 0;
        }
    }

    public static int RevokeAll()
    {
        lock (gate)
        {
            // Saves and notifies even when the list was already empty, and returns how many
            // devices were dropped.
            var count = Current.Devices.Count;
            Current.Devices.Clear();
            Save();
            return count;
        }
    }

    public static void SetPolicy(bool? allowLegacyCode, int? tokenDays)
    {
        lock (gate)
        {
            // A null argument leaves that setting unchanged. A new TokenDays applies only to later
            // claims and refreshes, and existing expiry dates stay as they are.
            if (allowLegacyCode is { } a) Current.AllowLegacyCode = a;
            if (tokenDays is { } t) Current.TokenDays = Math.Clamp(t, MinTokenDays, MaxTokenDays);
            Save();
        }
    }

    /// <summary>
    /// Expired is worked out at call time, and expiry exactly at now counts as expired, the same
    /// rule Check uses.
    /// </summary>
    public static LanDeviceView View(LanDevice d, DateTime? now = null)
        => new(d.Id, d.Name, d.Platform, d.CreatedAt, d.ExpiresAt, d.LastSeenAt, d.LastIp,
               d.ExpiresAt <= (now ?? DateTime.UtcNow));

    public static LanPolicyView Policy(DateTime? now = null)
    {
        lock (gate)
        {
            var f = Current;
            // The most recently seen devices come first, and a device never seen sorts by its
            // creation time.
            return new LanPolicyView(f.AgentId, f.AllowLegacyCode, f.TokenDays, MaxDevices,
                f.Devices.OrderByDescending(d => d.LastSeenAt ?? d.CreatedAt).Select(d => View(d, now)).ToArray());
        }
    }
}
