/*
 * Rewrites older print addresses into image or block-job addresses, builds the JSON body for a
 * block job, classifies a path by keyword, and unpacks returned images. ImageUri and BlockJobUri
 * both trim a trailing slash and then match a known path suffix. ReadImage accepts either a bare
 * string or an object with a data string. All members are static and keep no changing state.
 */
using System.Text.Json.Nodes;

namespace PrintAgent;

public static class LegacyCompatibility
{
    /// <summary>
    /// Entries are matched as path suffixes ignoring case, so any prefix before them, such as an
    /// API base path, is kept.
    /// </summary>
    private static readonly HashSet<string> ImageRoutes = new(StringComparer.OrdinalIgnoreCase)
    {
        "/orders/print-order", "/tables/print-order", "/tables/print-kitchen", "/tables/print-kitchen-label",
        "/setting/print-test", "/stockinputs/print-stock-input", "/payment/print-payment", "/receipt/print-receipt"
    };

    /// <summary>
    /// Only the first pair whose Legacy suffix matches is used, so order matters if suffixes ever
    /// overlap.
    /// </summary>
    private static readonly (string Legacy, string Block)[] BlockRoutes =
    {
        ("/orders/print-order", "/bill-html/print-job"),
        ("/tables/print-order", "/bill-html/print-job"),
        ("/receipt/print-receipt", "/bill-html/receipt-print-job"),
        ("/payment/print-payment", "/bill-html/payment-print-job")
    };

    /// <summary>
    /// Example: /api/orders/print-order/ trims to /api/orders/print-order and becomes
    /// /api/orders/print-order-image. Unlisted paths return the same Uri unchanged.
    /// </summary>
    public static Uri ImageUri(Uri uri)
    {
        var path = uri.AbsolutePath.TrimEnd('/');
        if (!ImageRoutes.Any(route => path.EndsWith(route, StringComparison.OrdinalIgnoreCase))) return uri;
        var builder = new UriBuilder(uri) { Path = path + "-image" };
        return builder.Uri;
    }

    public static Uri? BlockJobUri(Uri uri)
    {
        var path = uri.AbsolutePath.TrimEnd('/');
        foreach (var route in BlockRoutes)
        {
            if (!path.EndsWith(route.Legacy, StringComparison.OrdinalIgnoreCase)) continue;
            var builder = new UriBuilder(uri);
            // Only the matched suffix is replaced: /api/receipt/print-receipt becomes
            // /api/bill-html/receipt-print-job. When no route matches, the method returns null.
            builder.Path = path[..^route.Legacy.Length] + route.Block;
            return builder.Uri;
        }

        return null;
    }

    public static string BlockJobBody(string jsonData)
    {
        JsonObject body;
        try
        {
            // Blank, malformed or non-object JSON such as an array all fall back to an empty
            // object, so the method never throws on bad input.
            body = JsonNode.Parse(string.IsNullOrWhiteSpace(jsonData) ? "{}" : jsonData) as JsonObject ?? new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            body = new JsonObject();
        }

        // Every casing of onlyIfEnabled is removed so the output keeps a single spelling. ToList
        // is needed because the object cannot change while it is being enumerated.
        foreach (var existing in body.Select(p => p.Key).Where(k => k.Equals("onlyIfEnabled", StringComparison.OrdinalIgnoreCase)).ToList())
            body.Remove(existing);
        body["onlyIfEnabled"] = true;
        return body.ToJsonString();
    }

    /// <summary>
    /// Checks run in order and the first hit wins. For example, /tables/print-kitchen-label gives
    /// label, not kitchen, and /payment/print-payment gives receipt.
    /// </summary>
    public static string DocumentType(Uri uri)
    {
        var path = uri.AbsolutePath.ToLowerInvariant();
        if (path.Contains("label")) return "label";
        if (path.Contains("kitchen")) return "kitchen";
        if (path.Contains("stock")) return "stock";
        if (path.Contains("receipt") || path.Contains("payment")) return "receipt";
        if (path.Contains("test")) return "test";
        return "bill";
    }

    public static byte[]? ReadImage(byte[] json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // A success property of false, in any casing, throws even when data is present.
            foreach (var property in root.EnumerateObject())
                if (property.Name.Equals("success", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == System.Text.Json.JsonValueKind.False)
                    throw new System.Text.Json.JsonException("Image API returned failure");

            var found = false;
            var data = default(System.Text.Json.JsonElement);
            foreach (var property in root.EnumerateObject())
            {
                if (!property.Name.Equals("data", StringComparison.OrdinalIgnoreCase)) continue;
                data = property.Value;
                found = true;
                break;
            }

            // Returns null, not an exception, when data is missing or is not a string, and also
            // when the root is neither an object nor a string.
            if (!found || data.ValueKind != System.Text.Json.JsonValueKind.String) return null;
            root = data;
        }

        if (root.ValueKind != System.Text.Json.JsonValueKind.String) return null;
        var encoded = root.GetString() ?? "";
        // Drops a data-URL prefix up to the first comma. Invalid base64 then makes
        // Convert.FromBase64String throw FormatException.
        if (encoded.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            encoded = encoded[(encoded.IndexOf(',') + 1)..];
        var image = Convert.FromBase64String(encoded);
        // Decoded images shorter than 8 bytes, or starting with none of the three accepted byte
        // signatures, are rejected.
        if (image.Length < 8 ||
            !((image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E && image[3] == 0x47) ||
              (image[0] == 0xFF && image[1] == 0xD8) ||
              (image[0] == 0x42 && image[1] == 0x4D)))
            throw new FormatException("Unsupported image");
        return image;
    }
}
