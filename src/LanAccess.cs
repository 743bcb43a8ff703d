/*
 * Keeps the LAN pairing state, an on/off flag and a six-digit code, in a JSON file. The state is
 * loaded lazily under a lock and replaced atomically on every change, and Changed is raised
 * afterwards. Callers judge each request with CodeMatches together with a per-address failure
 * counter: Blocked before the check, then RecordFailure or RecordSuccess after it. Status gathers
 * the state, the private IPv4 addresses of real adapters, pairing URLs built from them, and
 * firewall and network-profile results. Those last two are cached briefly so frequent polling
 * stays cheap. AddFirewallRule and RefreshFirewall clear the caches so the next read reflects the
 * system.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrintAgent;

// Pure policy logic (no HttpContext, no Core dependency). The middleware that actually reads
// the header, and the network settings, both call into this.
public static class LanAccess
{
    // HTTP header name is case-insensitive; the value is the current pairing code.
    public const string Header = "X-VelveRia-Pair";
    public const string FirewallRuleName = "VelveRia Print Agent LAN Private Domain";

    // Persisted: the code must survive an agent restart until renewed.
    public static string StatePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveRiaPrintAgent", "lan.json");

    // Guards the state file: two concurrent renews must not interleave writes.
    static readonly object gate = new();
    /// <summary>
    /// Null until the first read of Current; after that it holds whatever the last Save wrote.
    /// </summary>
    static LanState? state;

    /// <summary>
    /// The same 8000 that PortOf falls back to; Status, Firewall and AddFirewallRule all read this
    /// value.
    /// </summary>
    public static int Port { get; set; } = 8000;

    // Runtime truth, not a setting: the status UI must report what we actually bound.
    public static bool Listening { get; set; }

    /// <summary>
    /// A lockout ends at most this long after the first failure of a run, not the latest one,
    /// because RecordFailure keeps Since fixed while it counts.
    /// </summary>
    static readonly TimeSpan window = TimeSpan.FromMinutes(10);
    public const int MaxFailures = 10;
    /// <summary>
    /// Maps each client address to its failure count and the start of its current run. Entries are
    /// removed only by RecordSuccess or RenewCode, and an expired run is restarted by the next
    /// failure.
    /// </summary>
    static readonly ConcurrentDictionary<IPAddress, (int Count, DateTime Since)> failures = new();

    // A lockout window expires on its own with no manual unlock (a locked-out user is not stuck forever).

    static readonly string[] virtualNames =
    [
        "vEthernet", "VirtualBox", "VMware", "WSL", "Hyper-V", "Docker",
        "Bluetooth", "Loopback", "TAP", "Tailscale", "ZeroTier",
    ];

    /// <summary>
    /// Raised after each Save completes, outside Save's own lock; SetEnabled and RenewCode still
    /// hold it then.
    /// </summary>
    public static event Action? Changed;
    public static string? Error { get; set; }

    /// <summary>
    /// Each cache pairs the time of the read with its value; null means the next call queries
    /// again. A cached network value of null means "unknown" and is still reused until it expires.
    /// </summary>
    static (DateTime At, FirewallState Value)? firewallCache;
    static (DateTime At, bool? Value)? networkCache;

    public static LanState Current
    {
        // The file is read at most once per process; later reads return the cached state.
        get { lock (gate) return state ??= Load(); }
    }

    static LanState Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a stored code that is not six ASCII
            // digits, falls through to a fresh state with a new code. That fresh state is not
            // written to disk until the next Save.
            var loaded = JsonSerializer.Deserialize<LanState>(File.ReadAllText(StatePath), JsonOptions.Value);
            if (loaded is not null && IsCode(loaded.Code))
                return loaded;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { }
        return new LanState { Code = NewCode() };
    }

    static void Save(LanState next)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // Writing to a temporary file and then moving it over the real one means readers see
            // either the old file or the new one.
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, JsonOptions.Value));
            File.Move(tmp, StatePath, true);   // atomic: a crash never leaves a torn file
            // Memory is updated only after the move succeeds, so a failed write throws and leaves
            // Current unchanged.
            state = next;
        }
        Changed?.Invoke();
    }

    public static void SetEnabled(bool enabled)
    {
        // The read and the save share the lock, so a concurrent renewal is not overwritten.
        lock (gate)
        {
            var cur = Current;
            // Toggling keeps the existing code, so already-paired clients stay valid; a new code is
            // drawn only if the stored one is malformed.
            Save(new LanState { Enabled = enabled, Code = IsCode(cur.Code) ? cur.Code : NewCode() });
        }
    }

    /// <summary>New code, immediately invalidating every client still holding the old one.</summary>
    public static string RenewCode()
    {
        var code = NewCode();
        lock (gate) Save(new LanState { Enabled = Current.Enabled, Code = code });
        // Clearing the counters also lifts every active lockout.
        failures.Clear();   // a fresh code is a fresh start; old lockouts should not survive it
        return code;
    }

    // Secure 6-digit code - crypto RNG, full 000000-999999.
    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

    /// <summary>
    /// Exactly six ASCII digits; char.IsAsciiDigit rejects other Unicode digits that char.IsDigit
    /// would accept.
    /// </summary>
    static bool IsCode(string? code) => code is not null && code.Length == 6 && code.All(char.IsAsciiDigit);

    /// <summary>
    /// Constant time comparison. A normal <c>==</c> returns at the first mismatching character,
    /// which leaks how long the matching prefix is - the difference is small but it is exactly the
    /// kind of oracle a 1 million guess space is not meant to have.
    /// </summary>
    public static bool CodeMatches(string? supplied)
    {
        var code = Current.Code;
        if (string.IsNullOrEmpty(supplied) || !IsCode(code))
            return false;
        // The supplied value is trimmed, so " 123456 " matches. FixedTimeEquals returns false at
        // once for inputs of different length, so a wrong-length guess reveals only its length.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(supplied.Trim()), Encoding.ASCII.GetBytes(code));
    }

    /// <summary>
    /// The port the agent bound, taken from the same URLS the HTTP host actually bound, so a custom
    /// PORT is honoured here too. Falls back to the default rather than ever returning 0.
    /// </summary>
    public static int PortOf(string listenUrl)
    {
        // A wildcard base address (http://*:5000) is not a valid URI authority until substituted.
        var normalised = listenUrl.Replace("://*", "://localhost").Replace("://+", "://localhost");
        return Uri.TryCreate(normalised, UriKind.Absolute, out var u) && u.Port > 0 ? u.Port : 8000;
    }

    /// <summary>
    /// Addresses a real LAN client could use. Deliberately private ranges only: advertising a
    /// public address would only be misleading here.
    /// </summary>
    public static bool IsPrivate(IPAddress? ip)
    {
        if (ip is null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = ip.GetAddressBytes();
            // Masking the first byte with 0xfe covers fc00::/7: for fd12::1, 0xfd & 0xfe gives
            // 0xfc.
            return ip.IsIPv6LinkLocal || (b[0] & 0xfe) == 0xfc;   // fe80::/10, fc00::/7
        }
        return false;
    }

    public static bool Blocked(IPAddress ip, DateTime? now = null)
    {
        // Below MaxFailures an address is never blocked. At or above it, the address is blocked
        // until Since plus window, and after that this returns false even though the entry
        // remains.
        if (failures.TryGetValue(ip, out var f) && f.Count >= MaxFailures)
            return (now ?? DateTime.UtcNow) - f.Since < window;
        return false;
    }

    public static void RecordFailure(IPAddress ip, DateTime? now = null)
    {
        var at = now ?? DateTime.UtcNow;
        // Example: misses at 0:00 through 0:05 reach 10 and block until 0:10. A miss at 0:11 is a
        // window or more after 0:00, so the run restarts as (1, 0:11).
        failures.AddOrUpdate(ip, (1, at), (_, f) =>
            at - f.Since >= window ? (1, at) : (f.Count + 1, f.Since));
    }

    public static void RecordSuccess(IPAddress ip) => failures.TryRemove(ip, out _);

    public static string[] LocalAddresses()
    {
        try
        {
            // Keeps adapters that are up, not loopback or tunnel, and whose name or description
            // contains none of the virtualNames. Gateway-bearing adapters are listed first. The
            // result contains only private IPv4 addresses, excluding 169.254.x.x, with duplicates
            // removed while order is kept.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    && !virtualNames.Any(v => n.Name.Contains(v, StringComparison.OrdinalIgnoreCase)
                                           || n.Description.Contains(v, StringComparison.OrdinalIgnoreCase)))
                .Select(n => (Props: n.GetIPProperties(), Nic: n))
                // Interfaces with a default gateway are the real networks; adapters without one are
                // almost always virtual/host-only leftovers, so they sort last.
                .OrderByDescending(x => x.Props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                                          && !g.Address.Equals(IPAddress.Any)))
                .SelectMany(x => x.Props.UnicastAddresses.Select(a => a.Address))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(a) && IsPrivate(a)
                            && !a.ToString().StartsWith("169.254."))
                .Select(a => a.ToString())
                .Distinct()
                .ToArray();
        }
        catch (NetworkInformationException)
        {
            // If enumeration fails, the list is empty, so Status reports no addresses and no
            // pairing URLs.
            return [];
        }
    }

    /// <summary>
    /// The URL baked into the QR is the whole pairing handshake: scanning it loads a page that
    /// unlocks the UI at that address. The code rides in the query string.
    /// </summary>
    public static string PairUrl(string address, int port, string code) => $"http://{address}:{port}/pair?code={code}";

    /// <summary>
    /// The firewall counts as open only when a rule allows the port and nothing blocks it.
    /// </summary>
    public static LanStatus Status()
    {
        var cur = Current;
        var addresses = LocalAddresses();
        var fw = Firewall();
        return new LanStatus(
            cur.Enabled, Listening, cur.Code, Port, addresses,
            addresses.Select(a => PairUrl(a, Port, cur.Code)).ToArray(),
            fw.Allowed && !fw.Blocked,
            PublicNetwork(), Error, fw.Public, fw.Blocked,
            Program);
    }

    /// <summary>
    /// Used to match the firewall rule to this executable; the fixed name applies only when the
    /// process path is unavailable.
    /// </summary>
    public static string Program => Environment.ProcessPath ?? "PrintAgent.exe";

    // Runs a console tool hidden and returns its exit code and standard output.
    internal static (int Code, string Out) Run(string file, string args)
    {
        try
        {
            // Output is read to the end before waiting, so the child cannot stall on a full pipe.
            // A failure to start returns (-1, "").
            using var p = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            })!;
            var data = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            return (p.ExitCode, data);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (-1, "");
        }
    }

    /// <summary>
    /// Cached for 20 seconds so frequent status polling does not query the firewall every time.
    /// </summary>
    public static FirewallState Firewall()
    {
        if (firewallCache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromSeconds(20))
            return c.Value;
        // The result is stamped with the time of the read, so the next 20 seconds reuse it.
        var fw = LanFirewall.Check(Port, Program);
        firewallCache = (DateTime.UtcNow, fw);
        return fw;
    }

    public static bool FirewallRuleExists() => Firewall().Allowed;

    public static void RefreshFirewall()
    {
        // Both caches are cleared, so the next Firewall and PublicNetwork calls query the system.
        firewallCache = null;
        networkCache = null;
    }

    /// <summary>
    /// Checks the firewall first, so the normal case stays silent; otherwise elevates to create
    /// the rule and verifies it by reading the rule back.
    /// Returns null on success, otherwise a reason to show the user.
    /// </summary>
    public static string? AddFirewallRule(bool allowPublic = false, bool privateNetwork = false, nint owner = default)
    {
        // Force a fresh read so a stale cached state is not taken for a failure.
        firewallCache = null;
        var fw = Firewall();
        // Nothing to do when a rule allows the port and is not blocked, public access is either
        // not requested or already present, and no private-network change is asked for.
        if (fw.Allowed && !fw.Blocked && (!allowPublic || fw.Public) && !privateNetwork)
            return null;

        // The public setting is also requested when the current state already reports Public.
        var error = LanFirewall.Elevate(Port, Program, allowPublic || fw.Public, privateNetwork, owner);
        // Both caches are cleared after elevation so that the recheck below, and the next status
        // poll, read the new rules.
        firewallCache = null;
        networkCache = null;
        if (error is not null)
            return error;

        var recheck = Firewall();
        // Null means success. The message covers the case where elevation reported no error but
        // the rule still does not allow the port.
        return !recheck.Allowed || recheck.Blocked
            ? "Đã chạy bước tạo luật nhưng Windows vẫn chưa có luật cho phép cổng " + Port
              + " (có thể do chính sách công ty/phần mềm diệt virus quản lý tường lửa)."
            : null;
    }

    /// <summary>
    /// True when a connected network is Public. The firewall hint matters exactly then.
    /// Cached for 30 seconds, like the firewall state.
    /// </summary>
    public static bool? PublicNetwork()
    {
        if (networkCache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromSeconds(30))
            return c.Value;
        // Joins the categories of all connected profiles with commas, for example
        // "Private,Public".
        var (code, outp) = Run("powershell.exe", "-NoProfile -NonInteractive -Command \"(Get-NetConnectionProfile | Where-Object { $_.IPv4Connectivity -ne 'Disconnected' }).NetworkCategory -join ','\"");
        // A nonzero exit code or empty output gives null (unknown). Otherwise the result is true
        // if any category is Public, so "Private,Public" gives true.
        bool? result = code == 0 && outp.Trim().Length > 0 ? outp.Contains("Public", StringComparison.OrdinalIgnoreCase) : null;
        networkCache = (DateTime.UtcNow, result);
        return result;
    }
}
