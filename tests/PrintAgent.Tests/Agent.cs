/*
 * Test helpers: an agent started through Program.Build on a free loopback port with its own data
 * folder, and the stand-ins that scripts/standins.sh prepares (named by environment variables).
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PrintAgent;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintAgent.Tests;

/// <summary>
/// Each instance is a whole agent built by Program.Build inside the test process. Build writes
/// static state (the LanAccess and LanDevices state paths, AgentControl.Current), so agents alive
/// at the same time would share it, and the assembly-wide setting above turns off parallel test
/// runs.
/// </summary>
public sealed class Agent : IAsyncDisposable
{
    /// <summary>
    /// A fresh temporary folder per agent, passed as Agent:DataDir, keeps one test's queues, logs
    /// and LAN files apart from another's.
    /// </summary>
    public readonly string Data = Directory.CreateTempSubdirectory("printagent-").FullName;
    public readonly int Port = FreePort();
    public readonly HttpClient Http;
    readonly WebApplication app;

    public Agent(params string[] settings)
    {
        // Extra settings come after the defaults, and a command-line key given twice keeps its
        // last value, so a caller can replace Agent:DataDir, as the restart test in LabelTests
        // does.
        app = Program.Build([$"--Urls=http://127.0.0.1:{Port}", $"--Agent:DataDir={Data}", .. settings]);
        // The constructor blocks until the host listens, so a request can follow at once;
        // Program.Run and its restart loop are not used here.
        app.StartAsync().GetAwaiter().GetResult();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
    }

    public T Service<T>() where T : notnull => app.Services.GetRequiredService<T>();

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port; the listener is disposed on return,
    /// which releases the port for Build to bind through the Urls argument.
    /// </summary>
    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>
    /// Serialises with the agent's own JsonOptions, so property names match what the endpoints
    /// read.
    /// </summary>
    public Task<HttpResponseMessage> Post(string path, object body) => Http.PostAsJsonAsync(path, body, JsonOptions.Value);

    public async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>Posts a bill job and waits until the queue has settled it.</summary>
    public async Task<JsonElement> PrintBill(object bill)
    {
        // The job endpoint answers the accepted job with a jobId property, which is then polled by
        // id.
        var accepted = await Json(await Post("/Printer/Jobs", bill));
        return await Settled(accepted.GetProperty("jobId").GetString()!);
    }

    public async Task<JsonElement> Settled(string jobId)
    {
        JsonElement state = default;
        // The last body read is kept in state, so the caller gets the response that first showed
        // completed, failed or unknown.
        await Until(async () => (state = await Json(await Http.GetAsync($"/Printer/Jobs/{jobId}")))
            .GetProperty("status").GetString() is "completed" or "failed" or "unknown");
        return state;
    }

    /// <summary>Waits until a label job has no active item.</summary>
    public async Task<JsonElement> LabelSettled(string id)
    {
        JsonElement job = default;
        // The label endpoint wraps the job in a job property; any status other than queued or sent
        // counts as settled.
        await Until(async () => (job = (await Json(await Http.GetAsync($"/label/jobs/{id}"))).GetProperty("job"))
            .GetProperty("status").GetString() is not ("queued" or "sent"));
        return job;
    }

    /// <summary>
    /// The condition is checked before the clock, so a condition already true returns without
    /// delay; otherwise it retries every 100 ms and throws TimeoutException once the given seconds
    /// (30 by default) have passed.
    /// </summary>
    public static async Task Until(Func<Task<bool>> done, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!await done())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException();
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed first, then the host is stopped so its hosted services end before
        // the container is disposed.
        Http.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

/// <summary>The stand-ins prepared by scripts/standins.sh.</summary>
public static class StandIns
{
    /// <summary>
    /// A missing variable fails with its name instead of passing null on into a path.
    /// </summary>
    public static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests through scripts/test.sh");

    public static string SinkIp => Env("PRINT_SINK_IP");
    public static string Spool(string printer) => Path.Combine(Env("WINSPOOL_DIR"), printer);

    /// <summary>Runs an action and returns what the LAN sink received meanwhile.</summary>
    public static async Task<byte[]> Sink(Func<Task> action, int expectAtLeast = 1)
    {
        var file = Env("PRINT_SINK_FILE");
        // Only bytes appended after this length count; a sink file that does not exist yet counts
        // as empty.
        long before = File.Exists(file) ? new FileInfo(file).Length : 0;
        await action();
        // With before = 100 and expectAtLeast = 24000 this waits until the file holds 24100 bytes;
        // the extra 200 ms lets trailing bytes arrive, and the slice from offset 100 is returned.
        await Agent.Until(() => Task.FromResult(File.Exists(file) && new FileInfo(file).Length >= before + expectAtLeast));
        await Task.Delay(200);
        return File.ReadAllBytes(file)[(int)before..];
    }

    /// <summary>Runs an action and returns the files it added to a folder, waiting for at least one.</summary>
    public static async Task<string[]> NewFiles(string folder, Func<Task> action, bool wait = true)
    {
        Directory.CreateDirectory(folder);
        var before = Directory.GetFiles(folder).ToHashSet();
        await action();
        // Waits for a new file with content, not just a created one, unless wait is false.
        if (wait) await Agent.Until(() => Task.FromResult(Directory.GetFiles(folder).Any(f => !before.Contains(f) && new FileInfo(f).Length > 0)));
        await Task.Delay(300);
        // After a settle delay, files whose names end in status are left out, since the tests
        // write those to set the printer's state.
        return Directory.GetFiles(folder).Where(f => !before.Contains(f) && !f.EndsWith("status")).ToArray();
    }

    /// <summary>A PNG with a black square, as a data-less base64 string.</summary>
    public static string Png()
    {
        // A 200 × 100 white image with a black 60 × 60 square at (20, 20), saved as PNG and
        // returned as bare base64 with no data: prefix.
        using var bitmap = new System.Drawing.Bitmap(200, 100);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.Clear(System.Drawing.Color.White);
            g.FillRectangle(System.Drawing.Brushes.Black, 20, 20, 60, 60);
        }
        using var ms = new MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Searches for the ASCII bytes of the text anywhere in the received data.
    /// </summary>
    public static bool Contains(byte[] data, string ascii) =>
        data.AsSpan().IndexOf(System.Text.Encoding.ASCII.GetBytes(ascii)) >= 0;

    public static bool Contains(byte[] data, byte[] part) => data.AsSpan().IndexOf(part) >= 0;
}
