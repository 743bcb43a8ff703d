/*
 * Keeps a durable print queue with a single consumer. Add fingerprints each job and saves it as
 * one JSON file before handing it to an unbounded channel. ExecuteAsync is the only reader and
 * prints jobs one at a time, rewriting the file at each status change. The states map is what Get
 * reports, so every status change goes through Save except the cases where saving itself
 * failed. The constructor runs Recover before the host can start ExecuteAsync, so jobs left queued
 * on disk are re-enqueued and interrupted prints show up as unknown.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace PrintAgent;

public sealed class PrintQueue : BackgroundService
{
    private readonly IConfiguration config;
    private readonly ILogger<PrintQueue> log;
    /// <summary>
    /// SingleReader holds because ExecuteAsync is the only consumer; being unbounded, the channel
    /// never limits admission, so the count check in Add does.
    /// </summary>
    private readonly Channel<Job> jobs = Channel.CreateUnbounded<Job>(new() { SingleReader = true });
    private readonly string directory;
    private readonly ConcurrentDictionary<Guid, JobState> states = new();
    /// <summary>
    /// Content hash per job ID, kept apart from states so a retried submission can be matched
    /// against what was first admitted; Recover restores it from the saved job.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> fingerprints = new();
    /// <summary>
    /// Serializes Add so the duplicate check, capacity check and enqueue act as one step;
    /// ExecuteAsync writes states without taking it.
    /// </summary>
    private readonly object sync = new();

    public PrintQueue(IConfiguration config, ILogger<PrintQueue> log)
    {
        this.config = config;
        this.log = log;
        directory = Path.Combine(AgentPaths.Data(config), "queue");
        Directory.CreateDirectory(directory);
        Recover();
    }

    /// The queue is the durability boundary: a job is admitted only once
    /// persisted, and a retry with the same ID recovers its true status.
    public IResult Add(Job job)
    {
        lock (sync)
        {
            try
            {
                // Only document type, printer name, bill and image are hashed, so two submissions
                // under one ID count as the same job whenever those four match.
                job.Fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                    new { job.DocumentType, job.PrinterName, job.Bill, job.Image }, JsonOptions.Value)));

                if (states.TryGetValue(job.Id, out var existing))
                {
                    // A known ID with no stored fingerprint is treated as a conflict, not a match.
                    if (!fingerprints.TryGetValue(job.Id, out var fingerprint) || fingerprint != job.Fingerprint)
                        return Results.Conflict(new { error = "Job ID already belongs to different content" });
                    return Results.Ok(new { jobId = job.Id, status = existing.Status, error = existing.Error });
                }
                // Only live jobs count toward capacity; completed, failed and unknown entries stay
                // in states and on disk but never block admission. The 101st live job gets 503.
                if (states.Values.Count(s => s.Status is "queued" or "printing") >= 100)
                    return Results.StatusCode(503);

                var queued = new JobState(job.Id, "queued");
                // Saving comes before the enqueue, so a job is never printed without a file on
                // disk; an IOException here leaves states untouched and lands in the catch below.
                Save(job, queued);
                fingerprints[job.Id] = job.Fingerprint;
                if (!jobs.Writer.TryWrite(job))
                {
                    // Undoes everything Save and the fingerprint line recorded, so a job that was
                    // not enqueued leaves no file or status behind.
                    File.Delete(PathFor(job.Id));
                    states.TryRemove(job.Id, out _);
                    fingerprints.TryRemove(job.Id, out _);
                    return Results.StatusCode(503);
                }
                return Results.Accepted($"/Printer/Jobs/{job.Id}", new { jobId = job.Id, status = "queued" });
            }
            catch (IOException ex)
            {
                log.LogError(ex, "Cannot persist job {Id}", job.Id);
                return Results.StatusCode(503);
            }
        }
    }

    public JobState? Get(Guid id) => states.GetValueOrDefault(id);

    private string PathFor(Guid id) => Path.Combine(directory, $"{id}.json");

    private void Save(Job job, JobState state)
    {
        var path = PathFor(job.Id);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Saved { Job = job, State = state }, JsonOptions.Value));
        // Writing a temporary file and moving it over the target leaves either the previous or the
        // new complete file after a crash; memory changes only once the move succeeds.
        File.Move(temporary, path, true);
        states[job.Id] = state;
    }

    /// <summary>
    /// A save that fails after a failed attempt must not end the only consumer: memory takes the
    /// state, and the file keeps the last one saved (printing reads as unknown after a restart).
    /// </summary>
    private void SaveOrKeep(Job job, JobState state)
    {
        try { Save(job, state); }
        catch (IOException ex)
        {
            states[job.Id] = state;
            log.LogError(ex, "Job {Id}: status {Status} could not be saved", job.Id, state.Status);
        }
    }

    private void Recover()
    {
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(file), JsonOptions.Value);
                // Files that fail to parse, or whose job and state IDs disagree, are skipped: they
                // stay on disk but Get never sees them.
                if (saved is null || saved.Job.Id != saved.State.Id) continue;
                if (!string.IsNullOrEmpty(saved.Job.Fingerprint)) fingerprints[saved.Job.Id] = saved.Job.Fingerprint;

                // A job found mid-print may already be on paper, so it is not re-queued; it is
                // saved as unknown so later restarts report the same.
                if (saved.State.Status == "printing")
                    Save(saved.Job, new(saved.Job.Id, "unknown", "Agent stopped during printing; verify paper before resubmitting"));
                else
                {
                    states[saved.Job.Id] = saved.State;
                    if (saved.State.Status == "queued") jobs.Writer.TryWrite(saved.Job);
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException) { log.LogError(ex, "Cannot recover queued job"); }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken token)
    {
        await foreach (var job in jobs.Reader.ReadAllAsync(token))
        {
            var printer = job.PrinterName;
            // Printer choice falls back from the job's own printer to Agent:Printers:<type> to
            // Agent:DefaultPrinter; all three may be blank, and the value is passed on as is.
            if (string.IsNullOrWhiteSpace(printer))
                printer = config[$"Agent:Printers:{job.DocumentType}"];
            if (string.IsNullOrWhiteSpace(printer))
                printer = config["Agent:DefaultPrinter"];
            // Labels are never auto-retried: a failure can strike after part of the
            // label has fed out, and a blind retry would duplicate it.
            // Receipts/kitchen keep the retry.
            var attempts = job.DocumentType.Equals("label", StringComparison.OrdinalIgnoreCase)
                ? 1 : Math.Clamp(config.GetValue("Agent:Retries", 0), 0, 5) + 1;
            // Example: Agent:Retries = 3 gives 4 attempts with pauses of 2, 4 and 6 seconds
            // between them; values above 5 count as 5, and labels always get exactly 1.
            for (var i = 0; i < attempts; i++)
            {
                var submitted = false;
                try
                {
                    // Printing is persisted before the call, so a crash inside Printer.Print is
                    // later reported by Recover as unknown rather than re-run.
                    Save(job, new(job.Id, "printing"));
                    Printer.Print(job, printer, config, log);
                    submitted = true;
                    // The job can be large; release the bytes so restart recovery
                    // keeps only the compact end-state entry.
                    job.Bill = null;
                    job.Image = null;
                    Save(job, new(job.Id, "completed"));
                    log.LogInformation("Job {Id} submitted to printer", job.Id);
                    break;
                }
                catch (Exception ex)
                {
                    // Submitted to the printer but the status save failed: never
                    // retry or downgrade a possibly-printing job.
                    if (submitted)
                    {
                        // Only memory is updated, since Save just failed; the file still says
                        // printing, so after a restart Recover also reports unknown.
                        states[job.Id] = new(job.Id, "unknown", "Submitted but status could not be saved; verify paper");
                        log.LogError(ex, "Job {Id} submitted but status could not be saved", job.Id);
                        break;
                    }
                    log.LogWarning("Job {Id} attempt {Attempt}: {Error}", job.Id, i + 1, ex.Message);
                    // Only the last failed attempt records a final state; earlier ones go back to
                    // queued and wait.
                    if (i + 1 == attempts)
                        // An admitted label that may already have fed must never collapse
                        // to failed, which would invite a duplicate print.
                        SaveOrKeep(job, new(job.Id, job.DocumentType.Equals("label", StringComparison.OrdinalIgnoreCase)
                            && ex is not NotPrintedException ? "unknown" : "failed", ex.Message));
                    else
                    {
                        // Between attempts the job is saved as queued, so a restart during the
                        // pause re-enqueues it; cancelling the token here ends ExecuteAsync.
                        SaveOrKeep(job, new(job.Id, "queued"));
                        await Task.Delay(TimeSpan.FromSeconds(2 * (i + 1)), token);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Property defaults give a non-null job and state when the JSON omits them, which the ID
    /// comparison in Recover relies on.
    /// </summary>
    private sealed class Saved { public Job Job { get; set; } = new(); public JobState State { get; set; } = new(Guid.Empty, "queued"); }
}
