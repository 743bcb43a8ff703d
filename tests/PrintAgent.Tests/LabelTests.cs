/*
 * The label queue: the /label endpoints, the worker and restart recovery through the program as
 * joined, on the stand-in printers; then the rules of LabelJobStore that the worker runs.
 */
using System.Text;
using System.Text.Json;
using static PrintAgent.Tests.StandIns;

namespace PrintAgent.Tests;

public class LabelTests
{
    /// <summary>
    /// A 400 × 240 page at 50 bytes per row, all zero except row mark, which is filled with 0xFF,
    /// encoded as PBM and then base64. Different marks give pages with different bytes, which the
    /// driver test uses to tell pages apart.
    /// </summary>
    static string Page(int mark = 10)
    {
        var data = new byte[50 * 240];
        Array.Fill(data, (byte)0xFF, mark * 50, 50);
        return Convert.ToBase64String(Pbm.Encode(new MonoImage(400, 240, data)));
    }

    /// <summary>
    /// The base job has two pages for the LAN sink, the second asking for 2 copies; each setting
    /// tuple replaces or adds a key.
    /// </summary>
    static Dictionary<string, object?> Job(string key, params (string Key, object? Value)[] settings)
    {
        var job = new Dictionary<string, object?>
        {
            ["idempotencyKey"] = key,
            ["printer"] = new { ip = SinkIp },
            ["widthDots"] = 400, ["heightDots"] = 240, ["widthMm"] = 50, ["heightMm"] = 30,
            ["pages"] = new object[] { Page(), new { data = Page(20), copies = 2 } },
        };
        foreach (var (k, v) in settings) job[k] = v;
        return job;
    }

    /// <summary>
    /// A fresh idempotency key per call, so jobs from different tests never match.
    /// </summary>
    static string Key() => "test-" + Guid.NewGuid().ToString("N");

    static string[] Statuses(JsonElement job) =>
        job.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("status").GetString()!).ToArray();

    /// <summary>
    /// Asserts the status (202 for a new job by default) and returns the job property of the
    /// answer.
    /// </summary>
    static async Task<JsonElement> Submit(Agent agent, string path, object body, int expect = 202)
    {
        var response = await agent.Post(path, body);
        Assert.Equal(expect, (int)response.StatusCode);
        return (await agent.Json(response)).GetProperty("job");
    }

    /// <summary>
    /// Counts non-overlapping occurrences: text found n times splits into n + 1 pieces.
    /// </summary>
    static int Count(byte[] data, string ascii) =>
        Encoding.ASCII.GetString(data).Split(ascii).Length - 1;

    [Fact]
    public async Task A_two_page_TSPL_job_prints_each_page_with_its_copies()
    {
        await using var agent = new Agent();
        JsonElement job = default;
        // Each page is 50 × 240 = 12000 raster bytes, so the sink waits for two pages' worth. The
        // second page's two copies travel as a single PRINT 1,2, not as a second raster.
        var sent = await Sink(async () => job = await agent.LabelSettled((await Submit(agent, "/label/print_async", Job(Key()))).GetProperty("id").GetString()!), 2 * 12000);
        Assert.Equal(["done", "done"], Statuses(job));
        // One SIZE line is sent per page, so two pages give two.
        Assert.Equal(2, Count(sent, "SIZE 50 mm,30 mm"));
        Assert.True(Contains(sent, "PRINT 1,1\r\n") && Contains(sent, "PRINT 1,2\r\n"));
    }

    /// <summary>
    /// ^GFA carries 12000 bytes at 50 bytes per row, and CPCL's EG names 50 bytes by 240 rows; each
    /// appears once per page, and each language puts the second page's 2 copies in its own quantity
    /// field.
    /// </summary>
    [Theory]
    [InlineData("zpl", "^GFA,12000,12000,50,", "^PQ2")]
    [InlineData("cpcl", "EG 50 240 0 0 ", "! 0 200 200 240 2")]
    public async Task ZPL_and_CPCL_jobs_print_their_own_commands(string language, string graphic, string copies)
    {
        await using var agent = new Agent();
        var sent = await Sink(async () => await agent.LabelSettled((await Submit(agent, "/label/print_async", Job(Key(), ("language", language)))).GetProperty("id").GetString()!));
        Assert.Equal(2, Count(sent, graphic));
        Assert.True(Contains(sent, copies));
    }

    [Fact]
    public async Task A_ruler_test_print_and_calibration_commands_reach_the_printer()
    {
        await using var agent = new Agent();
        // The ruler print is one 12000-byte page, while calibration sends exactly the commands
        // asserted and nothing more.
        var ruler = await Sink(async () => await agent.LabelSettled((await Submit(agent, "/label/test-print", new { printer = new { ip = SinkIp } })).GetProperty("id").GetString()!), 12000);
        Assert.True(Contains(ruler, "SIZE 50 mm,30 mm") && Contains(ruler, "BITMAP"));
        var detect = await Sink(async () => await agent.LabelSettled((await Submit(agent, "/label/calibrate", new { printer = new { ip = SinkIp }, widthMm = 40, heightMm = 30 })).GetProperty("id").GetString()!));
        Assert.Equal("SIZE 40 mm,30 mm\r\nGAP 2 mm,0 mm\r\nGAPDETECT\r\n", Encoding.ASCII.GetString(detect));
        var feed = await Sink(async () => await agent.LabelSettled((await Submit(agent, "/label/calibrate", new { printer = new { ip = SinkIp }, language = "zpl", command = "feed" })).GetProperty("id").GetString()!));
        Assert.Equal("~PH\n", Encoding.ASCII.GetString(feed));
        // The driver language has no calibration, so the request is refused with a code instead of
        // being queued.
        var refused = await agent.Post("/label/calibrate", new { printer = new { ip = SinkIp }, language = "driver" });
        Assert.Equal("LABEL_CALIBRATE_UNSUPPORTED", (await agent.Json(refused)).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Paper_out_holds_the_job_and_resume_prints_the_rest()
    {
        await using var agent = new Agent();
        // The status file in the printer's spool folder sets the state it reports; with this
        // content both items fail with PAPER_OUT and the job stays resumable. The file is deleted
        // in finally, so a failed assertion does not leave that state behind for later tests.
        var status = Path.Combine(Spool("XP-365B"), "status");
        File.WriteAllText(status, "0x10");
        string id;
        try
        {
            id = (await Submit(agent, "/label/print_async", Job(Key(), ("printer", new { name = "XP-365B" })))).GetProperty("id").GetString()!;
            var held = await agent.LabelSettled(id);
            Assert.Equal(["failed", "failed"], Statuses(held));
            Assert.Equal("PAPER_OUT", held.GetProperty("items")[0].GetProperty("code").GetString());
            Assert.True(held.GetProperty("resumable").GetBoolean());
        }
        finally { File.Delete(status); }
        // Once the state is cleared, resume sends both items, each arriving as its own spooled
        // file.
        var files = await NewFiles(Spool("XP-365B"), async () =>
        {
            Assert.Equal(200, (int)(await agent.Post($"/label/jobs/{id}/resume", new { })).StatusCode);
            Assert.Equal(["done", "done"], Statuses(await agent.LabelSettled(id)));
        });
        Assert.Equal(2, files.Length);
    }

    [Fact]
    public async Task A_driver_job_with_a_PNG_page_prints_through_the_driver()
    {
        await using var agent = new Agent();
        var files = await NewFiles(Env("CUPS_PDF_DIR"), async () =>
        {
            // The job's output is read from the folder named by CUPS_PDF_DIR, where it must start
            // with %PDF.
            var job = await Submit(agent, "/label/print_async", Job(Key(), ("language", "driver"), ("printer", new { name = "Office" }), ("pages", new[] { Png() })));
            Assert.Equal(["done"], Statuses(await agent.LabelSettled(job.GetProperty("id").GetString()!)));
        });
        Assert.StartsWith("%PDF", File.ReadAllText(Assert.Single(files))[..4]);
        // Ghostscript's bbox device measures the drawn label: the whole 50 × 30 mm page.
        using var gs = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gs", ["-q", "-dBATCH", "-dNOPAUSE", "-sDEVICE=bbox", files[0]]) { RedirectStandardError = true })!;
        // 50 × 30 mm at 72 points per inch is about 141.7 × 85.0 points, which the bbox device
        // reports as 141 × 85.
        Assert.Contains("%%BoundingBox: 0 0 141 85", gs.StandardError.ReadToEnd());
    }

    [Fact]
    public async Task Keys_pages_and_unknown_jobs_are_refused_with_their_codes()
    {
        await using var agent = new Agent();
        var key = Key();
        var job = await Submit(agent, "/label/print_async", Job(key));
        // The same key with the same body answers 200 with the original job; the same key with a
        // different copies value is a 409 conflict.
        Assert.Equal(job.GetProperty("id").GetString(), (await Submit(agent, "/label/print_async", Job(key), 200)).GetProperty("id").GetString());
        var conflict = await agent.Post("/label/print_async", Job(key, ("copies", 3)));
        Assert.Equal((409, "LABEL_IDEMPOTENCY_CONFLICT"), ((int)conflict.StatusCode, (await agent.Json(conflict)).GetProperty("code").GetString()));
        // 408 dots no longer matches the 400-dot pages, and widthMm is dropped, so the request is
        // refused as LABEL_PAGES.
        var wrongSize = await agent.Post("/label/print_async", Job(Key(), ("widthDots", 408), ("widthMm", null)));
        Assert.Equal((400, "LABEL_PAGES"), ((int)wrongSize.StatusCode, (await agent.Json(wrongSize)).GetProperty("code").GetString()));
        var unknown = await agent.Post($"/label/jobs/{Guid.NewGuid()}/cancel", new { });
        Assert.Equal((404, "LABEL_JOB_NOT_FOUND"), ((int)unknown.StatusCode, (await agent.Json(unknown)).GetProperty("code").GetString()));
        await agent.LabelSettled(job.GetProperty("id").GetString()!);
        // With since=0 and limit=1, one job comes back along with a positive cursor for the next
        // read.
        var list = await agent.Json(await agent.Http.GetAsync("/label/jobs?since=0&limit=1"));
        Assert.Equal(1, list.GetProperty("jobs").GetArrayLength());
        Assert.True(list.GetProperty("cursor").GetInt64() > 0);
    }

    [Fact]
    public async Task Preview_answers_the_bytes_a_page_is_sent_as()
    {
        await using var agent = new Agent();
        // Preview answers the TSPL header followed by the first page only, encoded as
        // LabelJobStore encodes it for sending.
        var bytes = await (await agent.Post("/label/preview", Job(Key()))).Content.ReadAsByteArrayAsync();
        var request = new LabelPrintRequest { WidthDots = 400, HeightDots = 240, WidthMm = 50, HeightMm = 30 };
        Assert.Equal([.. Encoding.ASCII.GetBytes(LabelTspl.Header(request)), .. LabelJobStore.EncodeImagePage(Convert.FromBase64String(Page()), request, 1)], bytes);
    }

    [Fact]
    public async Task A_restart_continues_recent_jobs_and_holds_late_ones()
    {
        // Two jobs are written to a data folder before any agent exists; the agent started on that
        // folder then recovers them.
        var data = Directory.CreateTempSubdirectory("printagent-").FullName;
        var store = new LabelJobStore(Path.Combine(data, "labels"));
        var recent = Request(SinkIp, 1);
        var late = Request(SinkIp, 1);
        var recentId = store.Add(recent, 1, DateTime.UtcNow).Job!.Id;
        // Added 20 minutes in the past, this job is held on recovery with HELD_AFTER_RESTART and
        // left resumable, while the job added now prints.
        var lateId = store.Add(late, 1, DateTime.UtcNow.AddMinutes(-20)).Job!.Id;
        await using var agent = new Agent($"--Agent:DataDir={data}");
        Assert.Equal(["done"], Statuses(await agent.LabelSettled(recentId.ToString())));
        var held = await agent.LabelSettled(lateId.ToString());
        Assert.Equal("HELD_AFTER_RESTART", held.GetProperty("items")[0].GetProperty("code").GetString());
        Assert.True(held.GetProperty("resumable").GetBoolean());
    }

    // ---- rules of the store ----------------------------------------------

    static LabelPrintRequest Request(string? ip, int pages, string language = "tspl") => new()
    {
        IdempotencyKey = Key(),
        Printer = ip is null ? new LabelPrinterTarget { Name = "Office" } : new LabelPrinterTarget { Ip = ip },
        Language = language, WidthDots = 400, HeightDots = 240,
        Pages = Enumerable.Range(0, pages).Select(i => (LabelPage)Page(i)).ToList(),
    };

    /// <summary>
    /// Records raw sends instead of writing to a printer. OnSend gets the 1-based number of the
    /// send before the bytes are stored, so a throw at n leaves that send out of Sent. PrintDriver
    /// calls spooling first, then keeps the pages and the request's copies.
    /// </summary>
    sealed class Recorder : ILabelTransport
    {
        public readonly List<byte[]> Sent = [];
        public IReadOnlyList<byte[]>? DriverPages;
        public int DriverCopies;
        public Action<int> OnSend = _ => { };

        public void SendRaw(LabelPrinterTarget target, byte[] data, string documentName, CancellationToken cancel)
        {
            OnSend(Sent.Count + 1);
            Sent.Add(data);
        }

        public void PrintDriver(LabelPrinterTarget target, IReadOnlyList<byte[]> pages, LabelPrintRequest request, string documentName, Action spooling)
        {
            spooling();
            DriverPages = pages;
            DriverCopies = request.Copies;
        }
    }

    /// <summary>
    /// Each store gets its own temporary folder.
    /// </summary>
    static LabelJobStore Store() => new(Directory.CreateTempSubdirectory("labels-").FullName);

    [Fact]
    public void A_cancelled_queued_job_sends_nothing()
    {
        var store = Store();
        // Cancelling a job that is still queued makes Process send nothing, and a cancelled job
        // cannot be resumed.
        var id = store.Add(Request("192.0.2.1", 2), 2, DateTime.UtcNow).Job!.Id;
        Assert.Equal("cancelled", store.Cancel(id, DateTime.UtcNow).Job!.Status);
        var recorder = new Recorder();
        store.Process(id, recorder, () => DateTime.UtcNow);
        Assert.Empty(recorder.Sent);
        Assert.False(store.Resume(id, null, false, DateTime.UtcNow).Enqueue);
    }

    [Fact]
    public void A_failure_after_sending_is_unknown_and_holds_the_rest()
    {
        var store = Store();
        var id = store.Add(Request("192.0.2.1", 3), 3, DateTime.UtcNow).Job!.Id;
        // The second send throws after the first succeeded, so that item becomes unknown with
        // CONNECTION_LOST and the third is never tried, ending failed with NOT_SENT.
        var recorder = new Recorder { OnSend = n => { if (n == 2) throw new IOException("cắt mạng"); } };
        store.Process(id, recorder, () => DateTime.UtcNow);
        var job = store.Get(id)!;
        Assert.Equal(["done", "unknown", "failed"], job.Items.Select(i => i.Status));
        Assert.Equal(("CONNECTION_LOST", "NOT_SENT"), (job.Items[1].Code, job.Items[2].Code));
        // Resume refuses while an unknown item is unconfirmed; passing true as the third argument
        // lets it enqueue, and the next Process sends only the failed item, leaving the unknown
        // one as it was.
        Assert.Equal("LABEL_UNKNOWN_UNCONFIRMED", store.Resume(id, null, false, DateTime.UtcNow).Error!.Code);
        Assert.True(store.Resume(id, null, true, DateTime.UtcNow).Enqueue);
        var again = new Recorder();
        store.Process(id, again, () => DateTime.UtcNow);
        Assert.Single(again.Sent);
        Assert.Equal(["done", "unknown", "done"], store.Get(id)!.Items.Select(i => i.Status));
    }

    [Fact]
    public void Recover_marks_an_item_in_flight_unknown_and_holds_the_queue()
    {
        var directory = Directory.CreateTempSubdirectory("labels-").FullName;
        var store = new LabelJobStore(directory);
        var id = store.Add(Request("192.0.2.1", 3), 3, DateTime.UtcNow).Job!.Id;
        LabelJobStore? restarted = null;
        List<Guid>? continued = null;
        // The agent "dies" while the second label is on its way: a new store reads the disk then.
        var recorder = new Recorder
        {
            OnSend = n =>
            {
                // At the second send a new store opens the same folder and recovers, as if the
                // agent had restarted while that label was in flight.
                if (n != 2) return;
                restarted = new LabelJobStore(directory);
                continued = restarted.Recover(DateTime.UtcNow);
            }
        };
        store.Process(id, recorder, () => DateTime.UtcNow);
        // Recover lists no job to continue: the in-flight item becomes unknown with AGENT_RESTART,
        // the rest are held, and the job stays resumable.
        Assert.Empty(continued!);
        var job = restarted!.Get(id)!;
        Assert.Equal(["done", "unknown", "failed"], job.Items.Select(i => i.Status));
        Assert.Equal(("AGENT_RESTART", "HELD_AFTER_RESTART"), (job.Items[1].Code, job.Items[2].Code));
        Assert.True(job.Resumable);
    }

    [Fact]
    public void The_driver_path_repeats_each_page_by_its_own_copies()
    {
        var store = Store();
        // Driver pages are expanded by their own copies: page 0 at its default single copy plus
        // page 1 twice gives 3 pages, and the repeat has the same bytes.
        var request = Request(null, 2, "driver");
        request.Pages[1].Copies = 2;
        var id = store.Add(request, 2, DateTime.UtcNow).Job!.Id;
        var recorder = new Recorder();
        store.Process(id, recorder, () => DateTime.UtcNow);
        Assert.Equal(3, recorder.DriverPages!.Count);
        Assert.Equal(recorder.DriverPages[1], recorder.DriverPages[2]);
        Assert.NotEqual(recorder.DriverPages[0], recorder.DriverPages[1]);
        Assert.Equal("done", store.Get(id)!.Status);
        // Pages that each ask for one copy print once: the driver is not asked for the job's copies.
        request = Request(null, 2, "driver");
        // The recorder is reused, so DriverPages and DriverCopies now show only this second job: 2
        // pages and a copy count of 1 despite Copies = 3.
        request.Copies = 3;
        request.Pages.ForEach(p => p.Copies = 1);
        store.Process(store.Add(request, 2, DateTime.UtcNow).Job!.Id, recorder, () => DateTime.UtcNow);
        Assert.Equal((2, 1), (recorder.DriverPages.Count, recorder.DriverCopies));
    }
}
