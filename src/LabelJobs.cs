/*
 * Tracks a label print job as a list of per-item statuses and derives the job's overall status and
 * resumability from them on every read. LabelJob carries identity, idempotency and ordering
 * fields, the printer, the optional request and the items. LabelStatus holds the six status
 * strings, splits them into active (queued, sent) and final sets, and folds item statuses into one
 * job status.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrintAgent;

public sealed class LabelJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string IdempotencyKey { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public long QueueNo { get; set; }
    public long Rev { get; set; }
    public bool CancelRequested { get; set; }
    public LabelJobTag Tag { get; set; }
    public string? Printer { get; set; }
    public bool HasPages { get; set; }
    /// <summary>
    /// Request is omitted from JSON only while it is null, so a job stored without a request
    /// deserializes with Request left null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LabelPrintRequest? Request { get; set; }
    public List<LabelJobItem> Items { get; set; } = new();
    public string? Error { get; set; }

    /// <summary>
    /// Computed from Items on every read and never stored; for example, items [done, failed] give
    /// failed.
    /// </summary>
    public string Status => LabelStatus.Aggregate(Items);

    /// <summary>Có gì để resume: có pages & ≥1 item failed resumable & không có item active.</summary>
    public bool Resumable => HasPages
        && Items.Any(i => i.Status == LabelStatus.Failed && i.Resumable)
        && !Items.Any(i => LabelStatus.Active(i.Status));
}

public static class LabelStatus
{
    public const string Queued = "queued";
    public const string Sent = "sent";
    public const string Done = "done";
    public const string Failed = "failed";
    public const string Unknown = "unknown";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// A status outside the six constants is neither final nor active, and Aggregate then counts it
    /// as done.
    /// </summary>
    public static bool Final(string s) => s is Done or Failed or Unknown or Cancelled;
    public static bool Active(string s) => s is Queued or Sent;

    /// <summary>Gộp trạng thái: rỗng→failed; còn active→queued nếu tất cả queued, ngược lại sent; có unknown→unknown; có cancelled→cancelled; có failed→failed; còn lại done.</summary>
    public static string Aggregate(IReadOnlyCollection<LabelJobItem> items)
    {
        if (items.Count == 0) return Failed;
        if (items.Any(i => Active(i.Status)))
            return items.Any(i => i.Status != Queued) ? Sent : Queued;
        if (items.Any(i => i.Status == Unknown)) return Unknown;
        return !items.Any(i => i.Status == Cancelled) ? (!items.Any(i => i.Status == Failed) ? Done : Failed) : Cancelled;
    }
}
