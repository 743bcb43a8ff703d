/*
 * The start and what it stands on: the host answers, the gate in front of the endpoints, the LAN
 * guard's route classes, and the rules of LabelAdjust, LanFirewall and Printer that need no device.
 */
using System.Net;
using Microsoft.AspNetCore.Http;

namespace PrintAgent.Tests;

public class AgentTests
{
    [Fact]
    public async Task The_start_answers_Agent_Info()
    {
        await using var agent = new Agent();
        var info = await agent.Json(await agent.Http.GetAsync("/Agent/Info"));
        // Program reports the version with ToString(3), so it is compared as three parts.
        Assert.Equal("1.0.0", info.GetProperty("version").GetString());
        Assert.Equal(LanDevices.AgentId, info.GetProperty("agentId").GetString());
        Assert.Contains("durable-queue", info.GetProperty("features").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal(LabelRenderer.Sizes.Length, info.GetProperty("labelSizes").GetArrayLength());
    }

    [Fact]
    public async Task The_gate_refuses_a_foreign_origin_and_answers_an_allowed_one()
    {
        // Array settings go on the command line by index; this one becomes the first entry of
        // Agent:AllowedOrigins.
        await using var agent = new Agent("--Agent:AllowedOrigins:0=https://pos.shop.example");
        var foreign = new HttpRequestMessage(HttpMethod.Get, "/Agent/Info") { Headers = { { "Origin", "https://evil.example" } } };
        // The HttpClient connects from loopback, so these requests take the gate's local branch,
        // not the LAN guard, and an unlisted Origin is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.Http.SendAsync(foreign)).StatusCode);
        // An OPTIONS preflight from an allowed origin stops in the gate with 204 and echoes that
        // origin in Access-Control-Allow-Origin.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/Printer/Jobs") { Headers = { { "Origin", "https://pos.shop.example" } } };
        var answer = await agent.Http.SendAsync(preflight);
        Assert.Equal(HttpStatusCode.NoContent, answer.StatusCode);
        Assert.Equal("https://pos.shop.example", answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    /// <summary>Runs the LAN guard for a request from a private address; null status means it passed.</summary>
    internal static async Task<(int? Status, string Body)> FromLan(string ip, string method, string path, string? code = null)
    {
        // A bare context with no server lets the guard run alone; the Host is set to a LAN
        // address, and no allowed origins are passed to Guard.
        var ctx = new DefaultHttpContext();
        ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        ctx.Request.Method = method;
        ctx.Request.Path = path;
        ctx.Request.Host = new HostString("192.168.1.10:8000");
        if (code != null) ctx.Request.Headers[LanAccess.Header] = code;
        // A MemoryStream body lets the error text that the guard writes be read back.
        ctx.Response.Body = new MemoryStream();
        var passed = false;
        // The next delegate only records that the guard let the request through.
        await LanPairApi.Guard(ctx, () => { passed = true; return Task.CompletedTask; }, []);
        return (passed ? null : ctx.Response.StatusCode, System.Text.Encoding.UTF8.GetString(((MemoryStream)ctx.Response.Body).ToArray()));
    }

    [Fact]
    public async Task The_LAN_guard_forbids_admin_and_unknown_routes_and_asks_for_the_code()
    {
        // Admin routes such as /Agent/Lan are forbidden from the LAN, deleting label jobs gets
        // LAN_FORBIDDEN, /Agent/Info passes without a code, listing label jobs asks for pairing
        // until the code is sent in LanAccess.Header, and a public address is refused even on an
        // open route.
        Assert.Equal(403, (await FromLan("192.168.7.1", "GET", "/Agent/Lan")).Status);
        Assert.Contains("LAN_FORBIDDEN", (await FromLan("192.168.7.1", "DELETE", "/label/jobs")).Body);
        Assert.Null((await FromLan("192.168.7.1", "GET", "/Agent/Info")).Status);
        Assert.Contains("PAIR_REQUIRED", (await FromLan("192.168.7.1", "GET", "/label/jobs")).Body);
        Assert.Null((await FromLan("192.168.7.1", "GET", "/label/jobs", LanAccess.Current.Code)).Status);
        Assert.Equal(403, (await FromLan("8.8.8.8", "GET", "/Agent/Info")).Status);
    }

    static MonoImage Image(int w, int h, params (int X, int Y)[] black)
    {
        // Rows are packed MSB first with (w + 7) / 8 bytes each: for w = 16 that is 2 bytes, and
        // pixel (15, 3) sets bit 0x01 of byte 3 * 2 + 1 = 7.
        var bpr = (w + 7) / 8;
        var data = new byte[bpr * h];
        foreach (var (x, y) in black) data[y * bpr + x / 8] |= (byte)(0x80 >> (x % 8));
        return new MonoImage(w, h, data);
    }

    [Fact]
    public void LabelAdjust_scales_within_the_same_size_and_keeps_an_unscaled_image()
    {
        var m = Image(16, 4, (1, 1), (15, 3));
        var r = new LabelPrintRequest { ScaleX = 2 };
        var scaled = LabelAdjust.Apply(m, r);
        Assert.Equal((16, 4), (scaled.Width, scaled.Height));
        // ScaleX = 2 keeps the 16 × 4 frame and doubles x: source column 1 lands on columns 2 and
        // 3, and nothing stays at column 1.
        Assert.True(scaled.Black(2, 1) && scaled.Black(3, 1) && !scaled.Black(1, 1));
        // Source column 15 maps to 30, outside the image, so it is gone.
        Assert.DoesNotContain(Enumerable.Range(0, 16), x => scaled.Black(x, 3));
        // Scale(m, 1, 2) doubles rows only, so source row 1 fills rows 2 and 3.
        var taller = LabelAdjust.Scale(m, 1, 2);
        Assert.True(taller.Black(1, 2) && taller.Black(1, 3) && !taller.Black(1, 1));
        // Factors of 1 with no ScaleY give back the same instance, not a copy.
        Assert.Same(m, LabelAdjust.Apply(m, new LabelPrintRequest { ScaleX = 1, ScaleY = null }));
    }

    [Fact]
    public void LanFirewall_reads_allow_public_and_block_rules()
    {
        const string program = "/opt/agent/PrintAgent";
        // Read parses tab-separated rule lines and judges them for port 8000 and this program
        // path.
        FirewallState Read(string lines) => LanFirewall.State(LanFirewall.Rules(lines), 8000, program);
        Assert.Equal(new(true, false, false, true), Read($"A\tTrue\tTrue\tTrue\t6\t8000\t3\t{program}\n"));
        Assert.Equal(new(true, true, false, true), Read("B\tTrue\tTrue\tTrue\t256\tAny\t0\tAny\n"));
        // UDP, another program, or only the Public profile does not open the port for a private network.
        Assert.False(Read("C\tTrue\tTrue\tTrue\t17\t8000\t2\t\nD\tTrue\tTrue\tTrue\t6\t8000\t2\t/other\nE\tTrue\tTrue\tTrue\t6\t8000\t4\t").Allowed);
        // A trailing line that does not parse does not keep the rule before it from being read.
        Assert.True(Read($"F\tTrue\tTrue\tFalse\t6\tAny\t7\t{program}\ngarbage line").Blocked);
    }

    [Fact]
    public void Printer_refuses_what_cannot_reach_a_printer()
    {
        // An empty configuration and a null logger are passed, since each case here must end in
        // NotPrintedException.
        var config = new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build();
        var log = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        var bill = new BillRequest { BlocksJson = new Template { PaperSize = "50x30mm" } };
        // A label job whose bill carries only blocks is refused.
        Assert.Throws<NotPrintedException>(() => Printer.Print(new Job { DocumentType = "label", Bill = bill }, null, config, log));
        // A blocks-only bill has no image for a LAN receipt printer.
        var receipt = new BillRequest { PrinterIp = "192.0.2.10", BlocksJson = new Template() };
        Assert.Contains("không có ảnh", Assert.Throws<NotPrintedException>(() => Printer.Print(new Job { Bill = receipt }, null, config, log)).Message);
        // A bill with a printer address but no content is refused as well.
        Assert.Throws<NotPrintedException>(() => Printer.Print(new Job { Bill = new BillRequest { PrinterIp = "127.0.0.1" } }, null, config, log));
    }
}
