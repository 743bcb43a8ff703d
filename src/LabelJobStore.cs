/*
 * Keeps label print jobs in memory under one lock and mirrors each job to disk as a small JSON
 * state file plus a separate request file that holds the page data. Both files are written through
 * a temp file and a rename. Add creates a job from a request. Recover rebuilds every job at
 * startup and returns the ids that may continue on their own. Process drains one job's queued
 * items to an ILabelTransport: each item is persisted as sent before its bytes go out, then
 * settled as done, failed or unknown. Cancel and Resume change item statuses under the same lock,
 * and the sender re-checks status before every send. Every mutation bumps the shared rev counter,
 * which List uses as a change cursor.
 */
using System.Text;
using System.Text.Json;

namespace PrintAgent;

/// <summary>Queue side of print_async: durable job state keyed by idempotencyKey.</summary>
public sealed class LabelJobStore
{
    /// <summary>Terminal jobs kept this long for lookups after restart, then deleted.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    /// <summary>Page image data is kept this long past the last progress so intentional resumes don’t require re-sending.</summary>
    public static readonly TimeSpan ResumeRetention = TimeSpan.FromHours(24);
    /// <summary>
    /// MaxActive caps how many jobs may have any active item, and Add and Resume both check it.
    /// MaxList is the upper clamp on List's page size.
    /// </summary>
    public const int MaxActive = 50, MaxList = 200;

    /// <summary>
    /// One shared error that Cancel and Resume return for an id that is not in the jobs map.
    /// </summary>
    internal static readonly LabelError NotFound = new(404, "LABEL_JOB_NOT_FOUND",
        "Không có job này (agent chỉ giữ 7 ngày).");

    /// <summary>
    /// Guards the three maps, every LabelJob and LabelJobItem held in jobs, and the rev and queueNo
    /// counters. Callers only ever receive Copy results, so they never see these live objects
    /// change under them.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Map from job id to the live job object; all reads and writes of it happen under sync.
    /// </summary>
    private readonly Dictionary<Guid, LabelJob> jobs = new();
    /// <summary>
    /// Maps an idempotency key to its job id. The comparison is ordinal, so keys that differ only
    /// in case are separate jobs.
    /// </summary>
    private readonly Dictionary<string, Guid> keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the token source of each job currently inside Process, so Cancel can signal a sender
    /// that is mid-job.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> running = new();
    private readonly string directory;
    /// <summary>
    /// rev counts mutations across all jobs. queueNo orders jobs in the print queue, and Resume
    /// gives a job a fresh, higher number, which moves it to the back.
    /// </summary>
    private long rev, queueNo;

    /// <summary>Time after restart during which pending work is trusted to continue.</summary>
    public TimeSpan AutoResumeWindow { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Only creates the folder if it is missing. Nothing is loaded here; the maps stay empty until
    /// Recover runs.
    /// </summary>
    public LabelJobStore(string directory)
    {
        this.directory = directory;
        Directory.CreateDirectory(directory);
    }

    /// <summary>Monotonic version bumped on every job mutation; lets clients ask “what changed since X”.</summary>
    public long Rev
    {
        // Read under the lock because Touch and Recover increment the field while holding it.
        get { lock (sync) return rev; }
    }

    // ---- persistence ----------------------------------------------------

    private string StatePath(Guid id) => Path.Combine(directory, id.ToString("N") + ".json");
    /// <summary>
    /// The request file holds the full LabelPrintRequest with its page data. It shares the .json
    /// suffix with state files, which Recover must skip.
    /// </summary>
    private string RequestPath(Guid id) => Path.Combine(directory, id.ToString("N") + ".req.json");

    /// <summary>Write-to-temp then atomic rename, so a crash mid-write never leaves a torn file.</summary>
    private static void WriteDurable(string path, byte[] bytes)
    {
        // The temp file sits beside the target so the rename stays within one folder. Recover
        // deletes any leftover .tmp file at startup.
        var tmp = path + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                   bufferSize: 4096, FileOptions.WriteThrough))
        {
            stream.Write(bytes, 0, bytes.Length);
            // Forces the bytes out of OS buffers before the rename, so the renamed file never
            // points at data still in cache.
            stream.Flush(flushToDisk: true);
        }
        // Replaces any existing file in one step, so readers see either the old content or the new
        // content.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Copy leaves Request unset, so a state file never carries page data; pages live only in the
    /// request file.
    /// </summary>
    private void SaveState(LabelJob job) =>
        WriteDurable(StatePath(job.Id), JsonSerializer.SerializeToUtf8Bytes(Copy(job), JsonOptions.Value));

    /// <summary>Disk failure must not stop the printer loop; progress just isn’t persisted that time.</summary>
    private void TrySaveState(LabelJob job)
    {
        // The in-memory change stays in place when the save fails, so the file lags behind memory
        // until the next successful save.
        try { SaveState(job); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Clears the pages in memory and deletes the request file. The state file only reflects
    /// HasPages = false after the next save.
    /// </summary>
    private void DropPages(LabelJob job)
    {
        job.Request = null;
        job.HasPages = false;
        try { File.Delete(RequestPath(job.Id)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A hand-written field list: a new field on LabelJob or LabelJobItem that is not listed here
    /// is neither persisted nor returned to callers. Request is deliberately left out.
    /// </summary>
    private static LabelJob Copy(LabelJob j) => new()
    {
        Id = j.Id,
        IdempotencyKey = j.IdempotencyKey,
        Fingerprint = j.Fingerprint,
        CreatedAt = j.CreatedAt,
        FinishedAt = j.FinishedAt,
        UpdatedAt = j.UpdatedAt,
        QueueNo = j.QueueNo,
        Rev = j.Rev,
        CancelRequested = j.CancelRequested,
        Tag = j.Tag,
        Printer = j.Printer,
        HasPages = j.HasPages,
        Error = j.Error,
        Items = j.Items.Select(i => new LabelJobItem
        {
            Seq = i.Seq,
            Status = i.Status,
            Error = i.Error,
            At = i.At,
            Copies = i.Copies,
            Code = i.Code,
            Resumable = i.Resumable,
            SentAt = i.SentAt,
            Attempts = i.Attempts
        }).ToList()
    };

    // ---- state machine --------------------------------------------------

    private void Touch(LabelJob job, DateTime now)
    {
        // Every mutation passes through here, so each change gets a new, higher rev.
        job.Rev = ++rev;
        job.UpdatedAt = now;
        // While any item is still active the job is not finished. This also clears FinishedAt
        // again when Resume requeues items.
        if (job.Items.Any(i => LabelStatus.Active(i.Status)))
        {
            job.FinishedAt = null;
            return;
        }
        // FinishedAt is set only the first time a job ends. Pages are kept only while some failed
        // item is still resumable, because Resume needs them to reprint. For example, items done
        // and done leave nothing to resume, so the pages are dropped; done plus one held item
        // keeps them.
        job.FinishedAt ??= now;
        if (!job.Items.Any(i => i.Status == LabelStatus.Failed && i.Resumable)) DropPages(job);
    }

    /// <summary>
    /// Uses the printer name when one is given; otherwise the IP and port joined by a colon.
    /// </summary>
    private static string PrinterLabel(LabelPrintRequest r) =>
        string.IsNullOrEmpty(r.Printer?.Name) ? $"{r.Printer?.Ip}:{r.Printer?.Port}" : r.Printer.Name;

    /// <summary>
    /// Called once at startup. Rebuilds the queue from disk and settles the jobs that a restart interrupted, against
    /// this rule: never print a label that might already be printed.
    /// </summary>
    public List<Guid> Recover(DateTime now)
    {
        // Collects jobs left with queued items that may continue without asking the user. Their
        // ids are returned for the caller to run through Process.
        var resumable = new List<LabelJob>();
        lock (sync)
        {
            // Leftovers from a WriteDurable that never reached its rename. The target file from
            // before that write is still intact.
            foreach (var stale in Directory.EnumerateFiles(directory, "*.tmp"))
            {
                try { File.Delete(stale); }
                catch (IOException) { }
            }
            var loaded = new List<LabelJob>();
            foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
            {
                // Request files are read per job below, not as jobs.
                if (path.EndsWith(".req.json", StringComparison.OrdinalIgnoreCase)) continue;
                LabelJob? job;
                try { job = JsonSerializer.Deserialize<LabelJob>(File.ReadAllBytes(path), JsonOptions.Value); }
                catch (Exception ex) when (ex is IOException or JsonException) { continue; }
                // Unreadable state files and files with no items are ignored and left on disk.
                if (job is null || job.Items.Count == 0) continue;

                // Page images live in a separate file so the (small) state file can be checked often.
                var pagePath = RequestPath(job.Id);
                // A state file that carries the request inline has it copied out to the request
                // file. Later saves go through Copy, which omits Request, so the pages would
                // otherwise be lost.
                if (job.Request is not null)
                {
                    try { WriteDurable(pagePath, JsonSerializer.SerializeToUtf8Bytes(job.Request, JsonOptions.Value)); job.HasPages = true; }
                    catch (IOException) { job.HasPages = true; }
                }
                else if (File.Exists(pagePath))
                {
                    // A corrupt request file leaves Request null and HasPages false. An active job
                    // in that state gets its queued items held as non-resumable further down.
                    try { job.Request = JsonSerializer.Deserialize<LabelPrintRequest>(File.ReadAllBytes(pagePath), JsonOptions.Value); }
                    catch (Exception ex) when (ex is IOException or JsonException) { job.Request = null; }
                    job.HasPages = job.Request is not null;
                }
                else job.HasPages = false;

                var request = job.Request;
                if (request is not null)
                {
                    // Fills in Printer, Tag and zero copy counts from the request when the state
                    // file lacks them. A page's own Copies overrides the job-wide Copies.
                    job.Printer ??= PrinterLabel(request);
                    job.Tag ??= request.Tag;
                    for (int i = 0; i < job.Items.Count && i < request.Pages.Count; i++)
                        if (job.Items[i].Copies == 0) job.Items[i].Copies = request.Pages[i].Copies ?? request.Copies;
                }
                loaded.Add(job);
            }
            // Restores both counters to the highest persisted values, so new revs and queue
            // numbers keep rising across restarts.
            rev = Math.Max(rev, loaded.Count == 0 ? 0 : loaded.Max(j => j.Rev));
            queueNo = Math.Max(queueNo, loaded.Count == 0 ? 0 : loaded.Max(j => j.QueueNo));

            // Walking in queue order makes the returned resumable ids come back in the order the
            // jobs were queued.
            foreach (var job in loaded.OrderBy(j => j.QueueNo).ThenBy(j => j.CreatedAt))
            {
                // The last activity time: UpdatedAt, else FinishedAt, else CreatedAt.
                var last = job.UpdatedAt ?? job.FinishedAt ?? job.CreatedAt;
                bool active = job.Items.Any(i => LabelStatus.Active(i.Status));
                // A finished job older than Retention is deleted and never loaded, which frees its
                // idempotency key for reuse. For example, a job finished 8 days ago is removed;
                // one finished 6 days ago is kept.
                if (!active && now - (job.FinishedAt ?? last) > Retention)
                {
                    // expired: drop it so a shared key can be reused; agent lives 24/7 so this is what caps disk usage
                    foreach (var file in new[] { StatePath(job.Id), RequestPath(job.Id) })
                        try { File.Delete(file); }
                        catch (IOException) { }
                    continue;
                }
                // A finished job whose last activity is over ResumeRetention old loses every
                // resumable item, gets a note appended to each, and has its pages dropped. The rev
                // is bumped directly rather than through Touch, so UpdatedAt keeps its old value.
                if (!active && job.HasPages && now - last > ResumeRetention)
                {
                    // Too old to continue from: tell the client, free the disk.
                    foreach (var item in job.Items.Where(i => i.Resumable))
                    {
                        item.Resumable = false;
                        item.Error += " (Quá 24 giờ: ảnh tem đã xoá, tạo lệnh in mới.)";
                    }
                    DropPages(job);
                    job.Rev = ++rev;
                    TrySaveState(job);
                }
                else if (!active && job.HasPages)
                {
                    // The job is finished but still holds pages that nothing can use, so they are
                    // freed.
                    if (!job.Items.Any(i => i.Status == LabelStatus.Failed && i.Resumable))
                    {
                        DropPages(job);
                        TrySaveState(job);
                    }
                }
                else if (active)
                {
                    // Mid-item when we died: go back to the previous rule: unknown.
                    foreach (var item in job.Items.Where(i => i.Status == LabelStatus.Sent))
                    {
                        // An item still marked sent might already be on paper, so it becomes
                        // unknown and is never resumable. This is the rule that stops a reprint
                        // after a crash.
                        item.Status = LabelStatus.Unknown;
                        item.Code = LabelItemCode.AgentRestart;
                        item.Resumable = false;
                        item.At = now;
                        item.Error = "Công cụ in bị tắt (hoặc mất điện) khi đang gửi tem này — không rõ đã in chưa; kiểm tra giấy trước khi in lại.";
                    }
                    var queued = job.Items.Where(i => i.Status == LabelStatus.Queued).ToList();
                    bool anyUnknown = job.Items.Any(i => i.Status == LabelStatus.Unknown);
                    // A zero or negative window turns auto-resume off. For example, with a
                    // 10-minute window a job last touched 12 minutes ago is held, while one
                    // touched 5 minutes ago continues on its own.
                    bool late = AutoResumeWindow <= TimeSpan.Zero || now - last > AutoResumeWindow;
                    // A pending cancel wins over resuming: the queued items are cancelled.
                    if (job.CancelRequested)
                        foreach (var item in queued)
                        {
                            item.Status = LabelStatus.Cancelled;
                            item.Code = LabelItemCode.Cancelled;
                            item.Error = "Đã huỷ, chưa in.";
                            item.Resumable = false;
                            item.At = now;
                        }
                    else if (job.Request is null || anyUnknown || late)
                    {
                        // anyUnknown: a tem had entered the device’s buffer, so no resume is trustworthy.
                        // late: the restart was slow enough that the lunch break may have given way to real work since.
                        string reason = job.Request is null
                            ? "Chưa in: ảnh tem trên máy bị mất, tạo lệnh in mới."
                            : !anyUnknown
                                ? $"Chưa in: công cụ in khởi động lại sau {(int)(now - last).TotalMinutes} phút; bấm Tiếp tục nếu vẫn cần in."
                                : "Chưa in: công cụ in khởi động lại khi đang in dở; kiểm tra giấy rồi bấm Tiếp tục để in phần còn lại.";
                        // Held items become failed with HELD_AFTER_RESTART. They are resumable
                        // only when the pages survived, so Resume can requeue them once the user
                        // confirms.
                        foreach (var item in queued)
                        {
                            item.Status = LabelStatus.Failed;
                            item.Code = LabelItemCode.HeldAfterRestart;
                            item.Error = reason;
                            item.Resumable = job.Request is not null;
                            item.At = now;
                        }
                    }
                    else resumable.Add(job);
                    // Only jobs that changed are touched and saved. Auto-resumed jobs stay queued
                    // with their old rev.
                    if (!resumable.Contains(job))
                    {
                        Touch(job, now);
                        TrySaveState(job);
                    }
                }
                // Finished jobs are registered too, so lookups and idempotency checks still work
                // until retention ends.
                jobs[job.Id] = job;
                keys[job.IdempotencyKey] = job.Id;
            }
        }
        // Ids in queue order; each is expected to be passed to Process.
        return resumable.Select(j => j.Id).ToList();
    }

    /// <summary>Returns (job, newJob, error); a reused key with the same work is the same job.</summary>
    public (LabelJob? Job, bool New, LabelError? Error) Add(LabelPrintRequest request, int pageCount, DateTime now)
    {
        // The fingerprint is computed before taking the lock. A retried submission with the same
        // content matches an earlier job through it.
        string fingerprint = LabelRules.Fingerprint(request);
        lock (sync)
        {
            // The same key with the same content returns the existing job with New = false. The
            // same key with different content returns a 409. A key whose job expired in Recover is
            // no longer in keys, so it starts a new job.
            if (keys.TryGetValue(request.IdempotencyKey, out var existing) && jobs.TryGetValue(existing, out var found))
                return found.Fingerprint == fingerprint
                    ? (Copy(found), false, null)
                    : (null, false, new LabelError(409, "LABEL_IDEMPOTENCY_CONFLICT",
                        "idempotencyKey đã dùng cho nội dung in khác."));
            // Counts jobs that have any active item, not items. A full queue returns 503 and
            // changes nothing.
            if (jobs.Values.Count(j => j.Items.Any(i => LabelStatus.Active(i.Status))) >= MaxActive)
                return (null, false, new LabelError(503, "LABEL_QUEUE_FULL",
                    "Hàng đợi in tem đang đầy, thử lại sau."));

            // One item per page, numbered Seq 1..pageCount. Pages is indexed by seq - 1, so
            // pageCount must not exceed Pages.Count. For example, with page copies null, 2, null
            // and request Copies 1, the items get 1, 2 and 1 copies.
            var job = new LabelJob
            {
                IdempotencyKey = request.IdempotencyKey,
                Fingerprint = fingerprint,
                CreatedAt = now,
                Request = request,
                HasPages = true,
                Tag = request.Tag,
                Printer = PrinterLabel(request),
                Items = Enumerable.Range(1, pageCount)
                    .Select(seq => new LabelJobItem { Seq = seq, Copies = request.Pages[seq - 1].Copies ?? request.Copies })
                    .ToList()
            };
            // Both counters are bumped before any write. A failed add therefore leaves a gap,
            // which only matters to ordering comparisons, and those do not mind gaps.
            job.QueueNo = ++queueNo;
            job.Rev = ++rev;
            job.UpdatedAt = now;
            // The request file is written before the state file. If the state save fails, the
            // request file is removed and the exception propagates, so no half-created job exists
            // in memory or on disk.
            WriteDurable(RequestPath(job.Id), JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions.Value));
            try { SaveState(job); }
            catch
            {
                try { File.Delete(RequestPath(job.Id)); } catch (IOException) { }
                throw;
            }
            // The job is registered only after both files are on disk.
            jobs[job.Id] = job;
            keys[job.IdempotencyKey] = job.Id;
            return (Copy(job), true, null);
        }
    }

    public LabelJob? Get(Guid id)
    {
        // Returns a copy, or null for an unknown id.
        lock (sync) return jobs.TryGetValue(id, out var job) ? Copy(job) : null;
    }

    public (List<LabelJob> Jobs, long Cursor) List(long since, int limit, bool activeOnly)
    {
        lock (sync)
        {
            // Selects jobs changed after since, optionally only those with an active item or
            // marked Resumable, oldest change first. The limit is clamped to 1..MaxList.
            var page = jobs.Values
                .Where(j => j.Rev > since && (!activeOnly || j.Items.Any(i => LabelStatus.Active(i.Status)) || j.Resumable))
                .OrderBy(j => j.Rev)
                .Take(Math.Clamp(limit, 1, MaxList))
                .Select(Copy)
                .ToList();
            // Repeats the filter to find out whether matching jobs were left off this page.
            bool more = jobs.Values.Count(j => j.Rev > since && (!activeOnly || j.Items.Any(i => LabelStatus.Active(i.Status)) || j.Resumable)) > page.Count;
            // When more remain, the cursor is the last returned rev so the next call continues
            // from there; otherwise it is the global rev. For example, since 10 with matching revs
            // 11, 12 and 15 and limit 2 returns 11 and 12 with cursor 12; the next call returns 15
            // and the current rev.
            return (page, more ? page[^1].Rev : rev);
        }
    }

    /// <summary>1-based place in the print queue; 0 when the job is already printing or has nothing waiting.</summary>
    public int Position(Guid id)
    {
        // Every check below runs under the lock, so the count reflects one consistent moment.
        lock (sync)
        {
            if (!jobs.TryGetValue(id, out var job)) return 0;
            // Returns zero when an item is being sent or nothing is queued.
            if (job.Items.Any(i => i.Status == LabelStatus.Sent) || !job.Items.Any(i => i.Status == LabelStatus.Queued)) return 0;
            // Counts earlier-queued jobs that still have any active item. For example, two such
            // jobs ahead gives position 3.
            return jobs.Values.Count(j => j.QueueNo < job.QueueNo && j.Items.Any(i => LabelStatus.Active(i.Status))) + 1;
        }
    }

    public LabelJobAction Cancel(Guid id, DateTime now)
    {
        lock (sync)
        {
            if (!jobs.TryGetValue(id, out var job)) return new LabelJobAction(null, NotFound, false);
            // Held resumable items count as waiting too, so a cancel also gives up the chance to
            // Resume them.
            var waiting = job.Items.Where(i => i.Status == LabelStatus.Queued || (i.Status == LabelStatus.Failed && i.Resumable)).ToList();
            bool currentStillSending = job.Items.Any(i => i.Status == LabelStatus.Sent);
            // When nothing is waiting and nothing is sending, the job is returned unchanged with
            // no rev bump.
            if (waiting.Count == 0 && !currentStillSending)
                return new LabelJobAction(Copy(job), null, false);   // already terminal; unchanged
            // The flag makes BeginSend refuse later items and makes StopRest cancel rather than
            // hold. An item already marked sent is left alone and settles with its own outcome.
            job.CancelRequested = true;
            foreach (var item in waiting)
            {
                item.Status = LabelStatus.Cancelled;
                item.Code = LabelItemCode.Cancelled;
                item.Error = "Đã huỷ, chưa in.";
                item.Resumable = false;
                item.At = now;
            }
            // Wakes the running sender. Process checks this token between items and passes it to
            // SendRaw.
            if (running.TryGetValue(id, out var cts))
                try { cts.Cancel(); } catch (ObjectDisposedException) { }   // sender finished between the lookup and the cancel: nothing left to cancel
            Touch(job, now);
            TrySaveState(job);
            return new LabelJobAction(Copy(job), null, false);
        }
    }

    public LabelJobAction Resume(Guid id, int? fromSeq, bool acknowledgeUnknown, DateTime now)
    {
        lock (sync)
        {
            if (!jobs.TryGetValue(id, out var job)) return new LabelJobAction(null, NotFound, false);
            // Refused while any item is active, so one job never has two senders.
            if (job.Items.Any(i => LabelStatus.Active(i.Status)))
                return new LabelJobAction(null, new LabelError(409, "LABEL_JOB_STATE", "Job đang in, chưa thể tiếp tục."), false);
            // A null fromSeq means from the first page. Unknown items are never targets.
            var targets = job.Items.Where(i => i.Status == LabelStatus.Failed && i.Resumable && i.Seq >= (fromSeq ?? 1)).ToList();
            if (targets.Count == 0)
                return new LabelJobAction(null, new LabelError(409, "LABEL_NOTHING_TO_RESUME",
                    "Không còn tem nào chắc chắn chưa in để tiếp tục."), false);
            if (job.Request is null)
                return new LabelJobAction(null, new LabelError(409, "LABEL_JOB_EXPIRED",
                    "Ảnh tem của job đã bị xoá (quá 24 giờ); tạo lệnh in mới."), false);
            // Acknowledging only lets the certainly-unprinted items through; unknown items stay
            // unknown.
            if (job.Items.Any(i => i.Status == LabelStatus.Unknown) && !acknowledgeUnknown)
                return new LabelJobAction(null, new LabelError(409, "LABEL_UNKNOWN_UNCONFIRMED",
                    "Có tem không rõ đã in hay chưa. Kiểm tra giấy rồi xác nhận để in tiếp phần chắc chắn chưa in (tem không rõ sẽ KHÔNG được in lại)."), false);
            if (jobs.Values.Count(j => j.Items.Any(i => LabelStatus.Active(i.Status))) >= MaxActive)
                return new LabelJobAction(null, new LabelError(503, "LABEL_QUEUE_FULL",
                    "Hàng đợi in tem đang đầy, thử lại sau."), false);

            // Kept so the disk can veto the whole resume: memory and file must never disagree about a print.
            var before = targets.Select(i => (i.Error, i.Code, i.At)).ToList();
            foreach (var item in targets)
            {
                item.Status = LabelStatus.Queued;
                item.Error = null;
                item.Code = null;
                item.Resumable = false;
                item.At = now;
            }
            // Clears an earlier cancel flag, which would otherwise make BeginSend skip every
            // requeued item. The new queue number puts the job at the back.
            job.CancelRequested = false;
            job.QueueNo = ++queueNo;
            Touch(job, now);
            // A plain SaveState, not TrySaveState: a failed save must undo the resume instead of
            // being ignored.
            try { SaveState(job); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Restores each target to failed and resumable with its old message, code and
                // time. Touch bumps rev again so clients see the revert. Nothing is saved, and the
                // disk still holds the pre-resume state.
                for (int i = 0; i < targets.Count; i++)
                {
                    targets[i].Status = LabelStatus.Failed;
                    targets[i].Resumable = true;
                    targets[i].Error = before[i].Error;
                    targets[i].Code = before[i].Code;
                    targets[i].At = before[i].At;
                }
                Touch(job, now);
                return new LabelJobAction(null, new LabelError(503, "LABEL_STORAGE",
                    "Không ghi được hàng đợi in trên máy này."), false);
            }
            // The third value is true only on this successful path.
            return new LabelJobAction(Copy(job), null, true);
        }
    }

    // ---- sender ---------------------------------------------------------

    private enum Begin { Started, Skip, Storage }

    /// <summary>Flips a tem to “sent” only if still waiting. Skip means a cancel got there first and it must not be sent.</summary>
    private Begin BeginSend(LabelJob job, IReadOnlyList<LabelJobItem> items, DateTime now)
    {
        // Runs under the lock immediately before bytes go out, so a cancel either lands first,
        // making this return Skip, or sees the items as sent.
        lock (sync)
        {
            if (job.CancelRequested || items.Any(i => i.Status != LabelStatus.Queued)) return Begin.Skip;
            foreach (var item in items)
            {
                item.Status = LabelStatus.Sent;
                item.SentAt = now;
                item.At = now;
                // Attempts counts send starts and is taken back below if the start cannot be
                // persisted.
                item.Attempts++;
                item.Error = null;
                item.Code = null;
            }
            Touch(job, now);
            // The sent state reaches disk before any transmission, so after a power loss Recover
            // finds sent and marks the item unknown rather than printing it again.
            try { SaveState(job); return Begin.Started; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Not persisted => not sent: roll back so a restart can’t see it as in-flight and settle it wrong.
                foreach (var item in items)
                {
                    // The rollback is not saved, so the disk still shows these items as queued. A
                    // restart then handles them as queued, never as in-flight.
                    item.Status = LabelStatus.Failed;
                    item.Code = LabelItemCode.Storage;
                    item.Resumable = true;
                    item.Attempts--;
                    item.Error = "Chưa in: không ghi được hàng đợi trên ổ đĩa (đầy/không có quyền).";
                }
                Touch(job, now);
                return Begin.Storage;
            }
        }
    }

    /// <summary>
    /// Applies one outcome to every given item and resets code and resumable to the arguments, so
    /// earlier values are overwritten. The save is best effort.
    /// </summary>
    private void Set(LabelJob job, IEnumerable<LabelJobItem> items, string status, string? error, DateTime now,
        string? code = null, bool resumable = false)
    {
        lock (sync)
        {
            foreach (var item in items)
            {
                item.Status = status;
                item.Error = error;
                item.At = now;
                item.Code = code;
                item.Resumable = resumable;
            }
            Touch(job, now);
            TrySaveState(job);
        }
    }

    /// <summary>After a failure or a short batch, everything still “queued” is settled: cancelled if asked, else held for reprint.</summary>
    private void StopRest(LabelJob job, string reason, DateTime now)
    {
        // Holds the lock across the query and Set, so a Cancel cannot slip in between. Monitor
        // locks can be re-entered, so Set taking the same lock inside is allowed.
        lock (sync)
        {
            var rest = job.Items.Where(i => i.Status == LabelStatus.Queued).ToList();
            if (rest.Count == 0) return;
            // With a cancel flag the rest become cancelled; otherwise they are failed with
            // NOT_SENT and left resumable for the user.
            if (job.CancelRequested) Set(job, rest, LabelStatus.Cancelled, "Đã huỷ, chưa in.", now, LabelItemCode.Cancelled);
            else Set(job, rest, LabelStatus.Failed, reason, now, LabelItemCode.NotSent, resumable: true);
        }
    }

    /// <summary>
    /// Routes a send failure. The split is what makes “Tiếp tục” safe: a NotPrintedException means nothing reached
    /// the printer, so it can’t have printed anything; anything else is treated as “no confirmation”: the tem
    /// may or may not have come out and must be checked before any reprint.
    /// </summary>
    private void Fail(LabelJob job, IReadOnlyList<LabelJobItem> items, Exception e, DateTime now)
    {
        // A NotPrintedException leaves the items failed and resumable with its own code. Anything
        // else makes them unknown and not resumable, with the LabelUnknownException code or
        // CONNECTION_LOST.
        if (e is NotPrintedException np) Set(job, items, LabelStatus.Failed, e.Message, now, np.Code, resumable: true);
        else Set(job, items, LabelStatus.Unknown, "Không rõ đã in: " + e.Message + " — kiểm tra giấy trước khi in lại.", now,
            (e as LabelUnknownException)?.Code ?? LabelItemCode.ConnectionLost);
    }

    /// <summary>Deep copy by a JSON round trip, with a different copy count.</summary>
    private static LabelPrintRequest CloneWithCopies(LabelPrintRequest r, int copies)
    {
        // The round trip uses the same options as storage, and the stored request is left
        // unchanged.
        var copy = JsonSerializer.Deserialize<LabelPrintRequest>(
            JsonSerializer.SerializeToUtf8Bytes(r, JsonOptions.Value), JsonOptions.Value)!;
        copy.Copies = copies;
        return copy;
    }

    /// <summary>One image page → the bytes of one tem (its copies already included). Shared by printing and the preview: what you see is what is sent.</summary>
    public static byte[] EncodeImagePage(byte[] pbm, LabelPrintRequest request, int copies)
    {
        // Adjustments are applied before encoding. Any language other than zpl or cpcl is encoded
        // as TSPL.
        var mono = LabelAdjust.Apply(Pbm.Parse(pbm), request);
        return request.Language switch
        {
            "zpl" => LabelZpl.Page(mono, request, copies),
            "cpcl" => LabelCpcl.Page(mono, request, copies),
            _ => LabelTspl.Page(mono, request, copies)
        };
    }

    /// <summary>
    /// Only image mode gets a header; cpcl gets an empty one. Other modes send the stored page
    /// bytes unchanged, so they get null.
    /// </summary>
    public static string? Header(LabelPrintRequest request, int defaultDirection) => request.Mode == "image"
        ? request.Language switch
        {
            "zpl" => LabelZpl.Header(request),
            "cpcl" => "",
            _ => LabelTspl.Header(request, defaultDirection)
        }
        : null;

    /// <summary>
    /// Drains one job onto the printer. Cancellation is checked only BETWEEN tems: raw sends are synchronous,
    /// so there is no way to abort one mid-flight, and a request that stops queueing more is the honest promise.
    /// Each finished tem is persisted, so losing power loses at most the tem that was printing — and that tem is
    /// reported as unknown, the same rule as any other failure.
    /// </summary>
    public void Process(Guid id, ILabelTransport transport, Func<DateTime> clock, int defaultDirection = 1)
    {
        // Runs synchronously on the caller's thread until the job is drained or stopped.
        LabelJob job;
        LabelPrintRequest request;
        // Created before the lock and disposed on the early exit below.
        var cts = new CancellationTokenSource();
        lock (sync)
        {
            // Gone or nothing to print (settled if it restarted while cancelling): drop the token and stand down.
            if (!jobs.TryGetValue(id, out job!) || job.Request is null
                || !job.Items.Any(i => i.Status == LabelStatus.Queued))
            {
                cts.Dispose();
                return;
            }
            request = job.Request;
            // Registered so Cancel can reach it; the finally block removes it.
            running[id] = cts;
            if (job.CancelRequested) cts.Cancel();   // cancel raced the dispatch: skip everything still queued
        }
        // The finally unregisters and disposes even if ProcessCore throws. Cancel tolerates
        // ObjectDisposedException for the short gap between those two steps.
        try { ProcessCore(job, request, transport, clock, defaultDirection, cts.Token); }
        finally
        {
            lock (sync) running.Remove(id);
            cts.Dispose();
        }
    }

    private void ProcessCore(LabelJob job, LabelPrintRequest request, ILabelTransport transport,
        Func<DateTime> clock, int defaultDirection, CancellationToken cancel)
    {
        // Returns a snapshot taken under the lock. An item cancelled afterwards stays in the list,
        // but BeginSend refuses it.
        List<LabelJobItem> Waiting()
        {
            lock (sync) return job.Items.Where(i => i.Status == LabelStatus.Queued).ToList();
        }

        string document = string.IsNullOrWhiteSpace(request.DocumentName) ? "POS Mobile tem nhan" : request.DocumentName;

        // Parse every page up front so a corrupt page fails the job before a single label is printed.
        // Validate also yields the page bytes, indexed by Seq - 1. A failure marks every queued
        // item failed and not resumable.
        var validation = LabelRules.Validate(request, out var pages);
        if (validation is not null)
        {
            Set(job, Waiting(), LabelStatus.Failed, "Job lưu trên đĩa không hợp lệ.", clock(), LabelItemCode.PageInvalid);
            return;
        }
        var printer = request.Printer!;

        // The whole ticket in one request: the driver collates copies (PDF path) or repeats the command (raw
        // TSPL) — one dialog, one decision. A failed item here failed the dialog itself, so it is settled honestly:
        // either nothing was done (never sent) or it is unknown, exactly like any other failed job.
        if (request.Language == "driver")
        {
            // The driver path sends every waiting item in a single PrintDriver call, so they all
            // share one outcome.
            var waiting = Waiting();
            if (waiting.Count == 0) return;
            // Scaling changes pixels; old clients sent adjusted PBMs, so only do it when fields are set.
            var scaled = request.ScaleX is > 0 and not 1 || request.ScaleY is > 0 and not 1
                ? pages.Select(p => Pbm.IsPbm(p) ? Pbm.Encode(LabelAdjust.Scale(Pbm.Parse(p), request.ScaleX ?? 1, request.ScaleY ?? 1)) : p).ToList()
                : pages;
            // Expand by copies HERE, in the wire bytes the TSPL driver fills in, so the merged raw data stays valid:
            // each content appears as many times as its own copies, and the driver’s 1-D collation layout — computed
            // for one tem — never splits in the middle of a tem. Do not set collate either.
            var source = waiting.SelectMany(it =>
            {
                // Each waiting page is repeated once per copy, so a page with 3 copies adds three
                // entries to the source.
                var one = scaled[it.Seq - 1];
                // Falls back to a single copy when no page carries the item's Seq.
                int copies = it.Seq - 1 < request.Pages.Count ? request.Pages[it.Seq - 1].Copies ?? request.Copies : 1;
                return Enumerable.Repeat(one, copies);
            }).ToList();
            // The virtual printer already owns layout, so nothing extra runs on top of it: the copies
            // are in the source, and the driver is asked for one.
            var outgoing = request.Copies > 1 ? CloneWithCopies(request, 1) : request;
            bool started = false;
            try
            {
                // The callback runs BeginSend inside the driver call. Throwing from it aborts
                // before printing, and started records that the items were persisted as sent.
                transport.PrintDriver(printer, source, outgoing, document, () =>
                {
                    var began = BeginSend(job, waiting, clock());
                    if (began == Begin.Skip) throw new NotPrintedException("Đã huỷ trước khi in.", null, LabelItemCode.Cancelled);
                    if (began == Begin.Storage)
                        throw new NotPrintedException("Chưa in: không ghi được hàng đợi trên ổ đĩa.", null, LabelItemCode.Storage);
                    started = true;
                });
                // Items are marked done only when PrintDriver returns normally.
                Set(job, waiting, LabelStatus.Done, null, clock());
            }
            catch (Exception ex)
            {
                // When the print never started, only items still queued are settled: cancelled
                // when asked, otherwise failed and resumable. Items BeginSend already settled are
                // left untouched.
                if (!started)
                {
                    lock (sync)
                    {
                        var never = waiting.Where(i => i.Status == LabelStatus.Queued).ToList();
                        if (job.CancelRequested) Set(job, never, LabelStatus.Cancelled, "Đã huỷ, chưa in.", clock(), LabelItemCode.Cancelled);
                        else Set(job, never, LabelStatus.Failed, ex.Message, clock(), (ex as NotPrintedException)?.Code ?? LabelItemCode.PrinterUnavailable, resumable: true);
                    }
                }
                else if (ex is NotPrintedException bad)
                    Set(job, waiting, LabelStatus.Failed, ex.Message, clock(), bad.Code, resumable: true);
                else Set(job, waiting, LabelStatus.Unknown, "Không rõ đã in: " + ex.Message + " — kiểm tra giấy trước khi in lại.", clock(), (ex as LabelUnknownException)?.Code ?? LabelItemCode.ConnectionLost);
            }
            return;
        }

        string? header = Header(request, defaultDirection);

        foreach (var item in Waiting())
        {
            // Cancel is checked between items only. The rest become cancelled when the flag is
            // set, otherwise failed with an empty reason.
            if (cancel.IsCancellationRequested) { StopRest(job, "", clock()); return; }

            int index = item.Seq - 1;
            byte[] wire;
            // A page's own Copies overrides the job-wide Copies.
            int copies = request.Pages[index].Copies ?? request.Copies;
            try
            {
                // Each item's send starts with the header, followed by that page encoded with its
                // copies.
                wire = header is null ? pages[index] : [.. Encoding.ASCII.GetBytes(header), .. EncodeImagePage(pages[index], request, copies)];
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                // An encoding failure fails this item and every remaining queued item as not
                // resumable.
                Set(job, Waiting(), LabelStatus.Failed, "Trang hỏng: " + ex.Message, clock(), LabelItemCode.PageInvalid);
                return;
            }

            // The item is persisted as sent before its bytes go out.
            var began = BeginSend(job, new[] { item }, clock());
            if (began == Begin.Skip) { StopRest(job, "", clock()); return; }
            if (began == Begin.Storage)
            {
                StopRest(job, $"Chưa in: dừng vì không ghi được hàng đợi ở tem #{item.Seq}.", clock());
                return;
            }
            try
            {
                // On success only this item is marked done.
                transport.SendRaw(printer, wire, document, cancel);
                Set(job, new[] { item }, LabelStatus.Done, null, clock());
            }
            catch (Exception ex)
            {
                // For example, when item 3 of 5 throws a non-NotPrinted error, item 3 becomes
                // unknown and items 4 and 5 are held as failed, resumable NOT_SENT.
                Fail(job, new[] { item }, ex, clock());
                StopRest(job, $"Chưa in: dừng vì tem #{item.Seq} " + (ex is NotPrintedException ? "lỗi" : "không rõ đã in") + ".", clock());
                return;
            }
        }
    }
}
