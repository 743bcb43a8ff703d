/*
 * Decides whether a browser origin may call the agent by checking it against the built-in list and
 * any configured patterns. Each pattern matches either exactly or through a single leading
 * wildcard label.
 */

namespace PrintAgent;

public static class AgentOrigins
{
    /// <summary>
    /// The browser origins allowed to call this agent. Further origins come from configuration;
    /// this wildcard covers only the scoped first-party cloud hosts.
    /// </summary>
    public static readonly string[] BuiltIn =
    {
        "https://app.shopvendor.example",
        "https://shopvendor.example",
        "https://*.shopvendor.example",
    };

    public static bool Allowed(string? origin, IEnumerable<string>? configured)
    {
        // A missing or blank origin never matches, whatever the patterns are.
        if (string.IsNullOrWhiteSpace(origin)) return false;
        foreach (var pattern in BuiltIn.Concat(configured ?? Array.Empty<string>()))
            if (Match(origin, pattern)) return true;
        return false;
    }

    /// <summary>Supports a URL origin exactly, or one (single) label wildcard, e.g. https://*.corp.local.</summary>
    public static bool Match(string origin, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        pattern = pattern.Trim().TrimEnd('/');
        if (string.Equals(origin, pattern, StringComparison.OrdinalIgnoreCase)) return true;

        var star = pattern.IndexOf("://*.", StringComparison.Ordinal);
        if (star <= 0) return false;
        // Only a bare scheme-and-authority origin reaches the wildcard compare, so origins with a
        // path, query, user info or trailing slash fail here.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var o)
            || !string.IsNullOrEmpty(o.UserInfo)
            || o.AbsolutePath != "/" || !string.IsNullOrEmpty(o.Query) || !string.IsNullOrEmpty(o.Fragment)
            || !string.Equals(o.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.Equals(o.Scheme, pattern[..star], StringComparison.OrdinalIgnoreCase))
            return false;
        var rest = "." + pattern[(star + 5)..];
        var authority = o.Authority;
        if (!authority.EndsWith(rest, StringComparison.OrdinalIgnoreCase)) return false;
        var label = authority[..^rest.Length];
        return label.Length > 0 && !label.Contains('.') && !label.Contains(':');
    }
}
