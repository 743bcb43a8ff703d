/*
 * Joins the label queue to HTTP: the endpoints under /label validate and store label jobs, and
 * LabelWorker drains them one job at a time in the order they were queued. At start the worker
 * takes the jobs that Recover lets continue after a restart.
 */
using System.Text;
using System.Threading.Channels;

namespace PrintAgent;

/// <summary>The one label printer queue of this host.</summary>
public sealed class LabelWorker : BackgroundService
{
    /// <summary>
    /// The channel holds only job ids. SingleReader matches the one ExecuteAsync loop, so jobs are
    /// processed one at a time in the order they were written.
    /// </summary>
    private readonly Channel<Guid> queue = Channel.CreateUnbounded<Guid>(new() { SingleReader = true });
    private readonly LabelJobStore store;
    private readonly ILogger<LabelWorker> log;
    /// <summary>
    /// Read once from Agent:TsplDirection, defaulting to 1, and passed to every Process call; the
    /// preview endpoint reads the same key on its own.
    /// </summary>
    private readonly int direction;

    public LabelWorker(LabelJobStore store, IConfiguration config, ILogger<LabelWorker> log)
    {
        this.store = store;
        this.log = log;
        direction = config.GetValue("Agent:TsplDirection", 1);
        // Recovered before any endpoint can add a job, so idempotency keys are known first.
        foreach (var id in store.Recover(DateTime.UtcNow)) Enqueue(id);
    }

    /// <summary>
    /// Ids are not deduplicated here, so callers enqueue only jobs that Add reports as new or that
    /// Resume marks for enqueueing.
    /// </summary>
    public void Enqueue(Guid id) => queue.Writer.TryWrite(id);

    protected override async Task ExecuteAsync(CancellationToken token)
    {
        // One transport instance serves every job this worker runs.
        var transport = new LabelTransport();
        await foreach (var id in queue.Reader.ReadAllAsync(token))
        {
            // Process is synchronous, so it runs on the thread pool. Any failure other than
            // cancellation is logged and the loop moves on to the next id, so one failing job does
            // not stop the queue.
            try { await Task.Run(() => store.Process(id, transport, () => DateTime.UtcNow, direction), token); }
            catch (Exception ex) when (ex is not OperationCanceledException) { log.LogError(ex, "Label job {Id} stopped", id); }
        }
    }
}

public sealed record LabelResumeRequest(int? FromSeq, bool AcknowledgeUnknown);

public static class LabelApi
{
    /// <summary>
    /// Every error response has the same JSON shape, with code and error fields, and uses the
    /// error's own HTTP status.
    /// </summary>
    static IResult Fail(LabelError e) => Results.Json(new { code = e.Code, error = e.Message }, statusCode: e.Http);

    static IResult Act(LabelJobAction a, LabelJobStore store) =>
        a.Error is { } e ? Fail(e) : Results.Json(new { job = a.Job, position = store.Position(a.Job!.Id) });

    /// <summary>The path every label print takes: validate, store, then hand new jobs to the worker.</summary>
    static IResult Submit(LabelPrintRequest r, LabelJobStore store, LabelWorker worker)
    {
        // Validate returns an error, or null on success; on success it also fills pages, whose
        // count is stored with the job.
        if (LabelRules.Validate(r, out var pages) is { } bad) return Fail(bad);
        LabelJob? job; bool isNew; LabelError? error;
        // Add reports whether the job is new. A new job answers 202 and is enqueued, while an
        // existing one answers 200 and is not queued again.
        try { (job, isNew, error) = store.Add(r, pages.Count, DateTime.UtcNow); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-system failures become 503 LABEL_STORAGE; any other exception from Add
            // propagates.
            return Fail(new(503, "LABEL_STORAGE", "Không ghi được hàng đợi in trên máy này."));
        }
        if (error is not null) return Fail(error);
        if (isNew) worker.Enqueue(job!.Id);
        return Results.Json(new { job, position = store.Position(job!.Id) }, statusCode: isNew ? 202 : 200);
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/label/print_async", (LabelPrintRequest r, LabelJobStore store, LabelWorker worker) => Submit(r, store, worker));
        // Test-print and calibrate requests are turned into ordinary print requests and go through
        // Submit, so they are queued like any label.
        app.MapPost("/label/test-print", (LabelTestPrintRequest t, LabelJobStore store, LabelWorker worker) =>
        {
            var (r, error) = LabelCalibration.BuildTestPrint(t);
            return r is null ? Fail(error!) : Submit(r, store, worker);
        });
        app.MapPost("/label/calibrate", (LabelCalibrateRequest c, LabelJobStore store, LabelWorker worker) =>
        {
            var (r, error) = LabelCalibration.BuildCalibrate(c);
            return r is null ? Fail(error!) : Submit(r, store, worker);
        });
        app.MapGet("/label/jobs/{id:guid}", (Guid id, LabelJobStore store) =>
            store.Get(id) is { } job ? Results.Json(new { job, position = store.Position(id) }) : Fail(LabelJobStore.NotFound));
        app.MapGet("/label/jobs", (long? since, int? limit, bool? active, LabelJobStore store) =>
        {
            // Missing query values default to since 0, limit MaxList and active false.
            var (jobs, cursor) = store.List(since ?? 0, limit ?? LabelJobStore.MaxList, active ?? false);
            return Results.Json(new { jobs, cursor });
        });
        app.MapPost("/label/jobs/{id:guid}/cancel", (Guid id, LabelJobStore store) => Act(store.Cancel(id, DateTime.UtcNow), store));
        app.MapPost("/label/jobs/{id:guid}/resume", (Guid id, LabelResumeRequest? body, LabelJobStore store, LabelWorker worker) =>
        {
            // A missing body means no FromSeq and AcknowledgeUnknown false; the worker is told
            // only when the action sets Enqueue.
            var action = store.Resume(id, body?.FromSeq, body?.AcknowledgeUnknown ?? false, DateTime.UtcNow);
            if (action.Enqueue) worker.Enqueue(id);
            return Act(action, store);
        });
        app.MapPost("/label/preview", (LabelPrintRequest r, IConfiguration config) =>
        {
            if (LabelRules.Validate(r, out var pages) is { } bad) return Fail(bad);
            // Preview returns printer command bytes, so it accepts only image mode with a command
            // language and rejects the driver path.
            if (r.Mode != "image" || r.Language == "driver")
                return Fail(new(400, "LABEL_MODE", "Xem trước chỉ dùng cho mode image với TSPL, ZPL hoặc CPCL."));
            // Nothing is queued or printed here. The response is the header followed by the first
            // page only, encoded with that page's copies or else the request's copies.
            var header = LabelJobStore.Header(r, config.GetValue("Agent:TsplDirection", 1))!;
            return Results.File([.. Encoding.ASCII.GetBytes(header), .. LabelJobStore.EncodeImagePage(pages[0], r, r.Pages[0].Copies ?? r.Copies)],
                "application/octet-stream");
        });
    }
}
