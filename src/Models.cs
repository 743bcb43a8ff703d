/*
 * Defines the request, template and job shapes that the agent exchanges as JSON, together with
 * shared serializer options. A BillRequest carries printer settings, an optional block Template,
 * and the bill data: fields, items, time entries, totals and optional base64 images. A Job wraps
 * either a bill or a ready image for one printer. A JobState reports a job's status.
 */
namespace PrintAgent;

public static class JsonOptions
{
    /// <summary>
    /// Web defaults use camelCase property names and match them ignoring case, so incoming keys
    /// such as printerName bind to these properties.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Value = new(System.Text.Json.JsonSerializerDefaults.Web);
}

public sealed class LegacyRequest
{
    public string? PrinterName { get; set; }
    public string? HostUrl { get; set; }
    public string? JsonData { get; set; }
    public string? DocumentType { get; set; }
}

/// <summary>
/// Defaults apply whenever a key is absent from the incoming JSON: both printers use port 9100,
/// label gap 2, density 8 and speed 4. Paid is true unless it is sent as false.
/// </summary>
public sealed class BillRequest
{
    public Guid? JobId { get; set; }
    public string DocumentType { get; set; } = "bill";
    public string? PrinterName { get; set; }
    public string? PrinterIp { get; set; }
    public int PrinterPort { get; set; } = 9100;
    public string? LabelPrinterIp { get; set; }
    public int LabelPrinterPort { get; set; } = 9100;
    public int LabelGapMm { get; set; } = 2;
    public int LabelDensity { get; set; } = 8;
    public int LabelSpeed { get; set; } = 4;
    public double LabelOffsetXMm { get; set; }
    public double LabelOffsetYMm { get; set; }
    public double BillOffsetXMm { get; set; }
    public string? LabelUsbMode { get; set; }
    public bool LabelFrame { get; set; }
    public int Version { get; set; }
    public Template? BlocksJson { get; set; }
    /// <summary>
    /// Built with a case-insensitive comparer, so a request created in code finds field keys
    /// regardless of case.
    /// </summary>
    public Dictionary<string, string> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Item> Items { get; set; } = [];
    public List<TimeItem> Times { get; set; } = [];
    public List<Total> Totals { get; set; } = [];
    public List<Total> SeparateTaxes { get; set; } = [];
    public string? LogoBase64 { get; set; }
    public string? QrBase64 { get; set; }
    public string? BarcodeBase64 { get; set; }
    public string? RasterBase64 { get; set; }
    public bool Paid { get; set; } = true;
}

public sealed class Template
{
    public string PaperSize { get; set; } = "80mm";
    public List<Block> Blocks { get; set; } = [];
}

/// <summary>
/// A new block starts visible, left-aligned, at size 12 with no styling.
/// </summary>
public sealed class Block
{
    public string Type { get; set; } = "";
    public bool Visible { get; set; } = true;
    public string Align { get; set; } = "left";
    public float FontSize { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool HideWhenEmpty { get; set; }
    public string? Layout { get; set; }
    public string? TaxMode { get; set; }
    public string Content { get; set; } = "";
}

/// <summary>
/// Children nests items of the same shape, so an item tree can be any depth.
/// </summary>
public sealed class Item
{
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public List<Item> Children { get; set; } = [];
}

public sealed class TimeItem
{
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    public string Room { get; set; } = "";
    public string Duration { get; set; } = "";
    public decimal Price { get; set; }
    public decimal Amount { get; set; }
}

public sealed class Total
{
    public string Label { get; set; } = "";
    public decimal Amount { get; set; }
    public bool Emphasis { get; set; }
}

/// <summary>
/// Carries either Bill or Image. Both are nullable and nothing here forces exactly one of them.
/// </summary>
public sealed class Job
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless the value is set or deserialized.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DocumentType { get; set; } = "bill";
    public string? PrinterName { get; set; }
    public BillRequest? Bill { get; set; }
    public byte[]? Image { get; set; }
    public string? Fingerprint { get; set; }
}

public sealed class LanRequest
{
    public bool Enabled { get; set; }
    public bool? Elevate { get; set; }
}

public sealed class LanFirewallRequest
{
    public bool AllowPublic { get; set; }
    public bool PrivateNetwork { get; set; }
    public bool RefreshOnly { get; set; }
}

/// <summary>
/// Error is optional and defaults to null.
/// </summary>
public sealed record JobState(Guid Id, string Status, string? Error = null);
