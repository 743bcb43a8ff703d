/*
 * Decides which access level a request method and path need, and whether the Host and Origin
 * headers point at this machine or a private network. Classify tests the admin prefixes first,
 * then the exact public, claim and token-only routes, and only then the device routes, so a path
 * matching several rules gets the earliest. The Host and Origin checks strip ports and brackets
 * before testing IP literals with LanAccess.IsPrivate.
 */
using System.Net;
using System.Net.Sockets;

namespace PrintAgent;

public static class LanGuard
{
    public static LanRoute Classify(string method, string path)
    {
        var p = (path ?? "").TrimEnd('/');
        bool Is(string x) => p.Equals(x, StringComparison.OrdinalIgnoreCase);
        bool Under(string x) => p.StartsWith(x + "/", StringComparison.OrdinalIgnoreCase) || Is(x);
        // Is and Under read p when called, so an empty path is compared as "/".
        if (p.Length == 0) p = "/";
        bool get = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase);
        bool post = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);

        // Example: "/Agent/Lan/devices/" trims to "/Agent/Lan/devices" and is Admin for any
        // method.
        if (Under("/Agent/Lan") || Under("/label/lan")) return LanRoute.Admin;
        if (get && Is("/Agent/Info")) return LanRoute.Public;
        if (post && Is("/pair/claim")) return LanRoute.Claim;
        if ((get && Is("/pair/me")) || (post && Is("/pair/refresh"))) return LanRoute.TokenOnly;
        if (get && Is("/pair")) return LanRoute.LegacyPairPage;
        // Every other method is denied before the device routes, so those routes only ever see GET
        // or POST.
        if (!get && !post) return LanRoute.Denied;

        if (get && Is("/Agent/Paired")) return LanRoute.Device;
        // Under needs a slash after the prefix, so "/labelx" falls through to Denied.
        if (Under("/label")) return LanRoute.Device;
        if (Under("/Printer")) return LanRoute.Device;
        return LanRoute.Denied;
    }

    /// <summary>Host hợp lệ: localhost, *.local, IP riêng và tên máy.</summary>
    public static bool HostAllowed(string? hostHeader, string machineName)
    {
        if (string.IsNullOrWhiteSpace(hostHeader)) return false;
        var h = hostHeader.Trim();
        // Tách cổng (lấy đúng NGOẶC VUÔNG của IPv6 trước) rồi so từng miền tin cậy
        if (h.StartsWith('['))
        {
            var i = h.IndexOf(']');
            if (i < 0) return false;
            h = h.Substring(1, i - 1);
        }
        else if (h.Count(c => c == ':') == 1) h = h[..h.IndexOf(':')];
        if (IPAddress.TryParse(h, out var lit)) return LanAccess.IsPrivate(lit);
        // A trailing dot, as in printer.local., is removed before names are compared. A bare
        // ".local" matches neither name rule.
        h = h.TrimEnd('.');
        return h.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || h.Equals(machineName, StringComparison.OrdinalIgnoreCase)
            || h.Equals(machineName + ".local", StringComparison.OrdinalIgnoreCase)
            || (h.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && h.Length > ".local".Length);
    }

    /// <summary>Origin rỗng thì cho qua; ngoài danh sách cho phép chỉ nhận http(s) tới IP riêng,
    /// localhost hoặc *.local</summary>
    public static bool OriginAllowed(string? origin, IEnumerable<string> allowed)
    {
        if (string.IsNullOrEmpty(origin)) return true;
        if (AgentOrigins.Allowed(origin, allowed)) return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var u)) return false;
        // Origins with a path, with user info or with a scheme other than http or https are
        // refused.
        if ((u.Scheme != "http" && u.Scheme != "https") || u.AbsolutePath != "/" || u.UserInfo != "") return false;
        if (IPAddress.TryParse(u.Host.Trim('[', ']'), out var ip)) return LanAccess.IsPrivate(ip);
        return u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || (u.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && u.Host.Length > ".local".Length);
    }

    public static string RemoteText(IPAddress ip)
        => (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();

    public static bool IsIpv4(IPAddress ip)
        => (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).AddressFamily == AddressFamily.InterNetwork;
}
