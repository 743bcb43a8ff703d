/*
 * Defines the JSON shapes of a label print job: the target printer, the pages, the job settings,
 * and optional tracking data. A page is carried either as a bare base64 string or as an object
 * with data and copies, and LabelPageConverter reads both forms. On writing, the converter picks
 * the bare string form whenever no per-page copy count is set, so simple pages round-trip in their
 * compact form. The print request leaves out the scale, printer-dpi and tag fields when they are
 * null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrintAgent;

public sealed class LabelPrinterTarget
{
    public string? Name { get; set; }
    public string? Ip { get; set; }
    /// <summary>
    /// The port defaults to 9100 when the JSON leaves it out.
    /// </summary>
    public int Port { get; set; } = 9100;
}

/// <summary>Một trang: chuỗi base64 hoặc {data, copies}.</summary>
[JsonConverter(typeof(LabelPageConverter))]
public sealed class LabelPage
{
    public string? Data { get; set; }
    public int? Copies { get; set; }

    /// <summary>
    /// This lets code put plain base64 strings straight into a page list, as the calibration
    /// builders do.
    /// </summary>
    public static implicit operator LabelPage(string data) => new() { Data = data };

    public override string ToString() => Data ?? "";
}

public sealed class LabelPageConverter : JsonConverter<LabelPage>
{
    public override LabelPage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return new LabelPage { Data = reader.GetString() };
            case JsonTokenType.StartObject:
                var page = new LabelPage();
                // Property names match without regard to case. Unknown properties are skipped
                // whole, including nested values, and a non-property token inside the object is
                // rejected.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    if (reader.TokenType != JsonTokenType.PropertyName)
                        throw new JsonException("Trang không hợp lệ");
                    string? name = reader.GetString();
                    reader.Read();
                    if (string.Equals(name, "data", StringComparison.OrdinalIgnoreCase))
                        page.Data = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
                    else if (string.Equals(name, "copies", StringComparison.OrdinalIgnoreCase))
                    {
                        if (reader.TokenType == JsonTokenType.Null) page.Copies = null;
                        else if (reader.TryGetInt32(out int n)) page.Copies = n;
                        else throw new JsonException("copies phải là số nguyên");
                    }
                    else reader.Skip();
                }
                return page;
            // A JSON null page becomes an empty LabelPage instead of null, so list entries are
            // never null after reading.
            case JsonTokenType.Null:
                return new LabelPage();
            default:
                throw new JsonException("Trang phải là chuỗi base64 hoặc {data, copies}");
        }
    }

    public override void Write(Utf8JsonWriter writer, LabelPage value, JsonSerializerOptions options)
    {
        // With no copy count the page is written as a bare string, and a null Data is written as
        // JSON null.
        if (!value.Copies.HasValue)
        {
            writer.WriteStringValue(value.Data);
            return;
        }
        writer.WriteStartObject();
        writer.WriteString("data", value.Data);
        writer.WriteNumber("copies", value.Copies.Value);
        writer.WriteEndObject();
    }
}

public sealed class LabelPrintRequest
{
    public string? IdempotencyKey { get; set; }
    public LabelPrinterTarget? Printer { get; set; }
    public string Mode { get; set; } = "image";
    public string Language { get; set; } = "tspl";
    public int Dpi { get; set; } = 203;
    public int WidthDots { get; set; }
    public int HeightDots { get; set; }
    public double? WidthMm { get; set; }
    public double? HeightMm { get; set; }
    public double GapMm { get; set; } = 2.0;
    public double? GapOffsetMm { get; set; }
    public string? MediaType { get; set; }
    public int? Darkness { get; set; }
    public double? Speed { get; set; }
    public double? OffsetXmm { get; set; }
    public double? OffsetYmm { get; set; }
    public int? Direction { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ScaleX { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ScaleY { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PrinterDpi { get; set; }

    /// <summary>
    /// Pages starts as an empty list, so it is never null even when the JSON leaves it out.
    /// </summary>
    public List<LabelPage> Pages { get; set; } = new();
    public int Copies { get; set; } = 1;
    public string? DocumentName { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LabelJobTag? Tag { get; set; }
}

public sealed class LabelJobTag
{
    public long? ServerJobId { get; set; }
    public int? SubJob { get; set; }
    /// <summary>
    /// Each inner list holds integers grouped per entry; the shown code does not read this field.
    /// </summary>
    public List<List<int>>? ItemSeqs { get; set; }
    public string? Origin { get; set; }
}

public sealed class LabelJobItem
{
    public int Seq { get; set; }
    /// <summary>
    /// New items start as "queued" with zero attempts and no timestamps.
    /// </summary>
    public string Status { get; set; } = LabelStatus.Queued;
    public string? Error { get; set; }
    public string? Code { get; set; }
    public bool Resumable { get; set; }
    public DateTime? At { get; set; }
    public DateTime? SentAt { get; set; }
    public int Copies { get; set; }
    public int Attempts { get; set; }
}
