/*
 * The legacy print path: POST /Printer/Legacy against the shop server stand-in. The block job names
 * its own printer (XP-80C) while the image path falls back to Agent:DefaultPrinter (XP-365B), so
 * the spool folder that receives the print tells which path was taken.
 */
using static PrintAgent.Tests.StandIns;

namespace PrintAgent.Tests;

public class LegacyTests
{
    /// <summary>
    /// The order is serialized to a string because the legacy endpoint takes jsonData as text. It
    /// names XP-80C, which the block job uses.
    /// </summary>
    static readonly string order = System.Text.Json.JsonSerializer.Serialize(new
    {
        table = "5",
        printerName = "XP-80C",
        items = new[] { new { name = "Phở bò", quantity = 1, price = 50000, amount = 50000 }, new { name = "Trà đá", quantity = 2, price = 5000, amount = 10000 } },
    });

    /// <summary>
    /// The helper posts hostUrl and jsonData and checks the expected status. Only for 202 does it
    /// wait for the job to settle and require completed. The body text is returned so error cases
    /// can be searched.
    /// </summary>
    static async Task<string> Print(Agent agent, string server, string route, string data, int expect = 202)
    {
        var answer = await agent.Post("/Printer/Legacy", new { hostUrl = server + route, jsonData = data });
        Assert.Equal(expect, (int)answer.StatusCode);
        var body = await agent.Json(answer);
        if (expect == 202) Assert.Equal("completed", (await agent.Settled(body.GetProperty("jobId").GetString()!)).GetProperty("status").GetString());
        return body.ToString();
    }

    /// <summary>
    /// XP-365B is the fallback for image prints. The kitchen mapping points at XP-80C.
    /// </summary>
    static Agent Start() => new("--Agent:DefaultPrinter=XP-365B", "--Agent:Printers:kitchen=XP-80C");

    [Fact]
    public async Task An_order_route_prints_the_servers_block_job()
    {
        await using var agent = Start();
        var files = await NewFiles(Spool("XP-80C"), () => Print(agent, Env("SHOP_SERVER"), "/api/orders/print-order", order));
        // The bytes start with the ESC/POS initialise command and then GS v 0, the raster image
        // command. So the server's block job reached the printer as an image.
        Assert.StartsWith("\u001b@\u001dv0", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Assert.Single(files))));
    }

    [Fact]
    public async Task With_block_printing_off_the_image_is_printed()
    {
        await using var agent = Start();
        var files = await NewFiles(Spool("XP-365B"), () => Print(agent, Env("SHOP_SERVER_NO_BLOCKS"), "/api/orders/print-order", order));
        Assert.StartsWith("\u001b@\u001dv0", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Assert.Single(files))));
    }

    [Fact]
    public async Task A_kitchen_route_has_no_block_job_and_prints_as_kitchen()
    {
        await using var agent = Start();
        // The kitchen route has no block job but still lands on XP-80C, which the kitchen mapping
        // names.
        var files = await NewFiles(Spool("XP-80C"), () => Print(agent, Env("SHOP_SERVER"), "/api/tables/print-kitchen", order));
        Assert.Single(files);
    }

    [Fact]
    public async Task A_refusing_server_or_a_bad_address_queues_nothing()
    {
        await using var agent = Start();
        // An empty item list makes the shop server refuse, which comes back as 502.
        Assert.Contains("error", await Print(agent, Env("SHOP_SERVER"), "/api/tables/print-kitchen", "{\"items\":[]}", 502));
        // A non-HTTP scheme is rejected with 400 before any request is made.
        Assert.Contains("error", await Print(agent, "ftp://shop", "/api/orders/print-order", order, 400));
        // Nothing listens on a freshly freed port, so the connection fails and the answer is 502.
        Assert.Contains("error", await Print(agent, "http://127.0.0.1:" + Agent.FreePort(), "/api/orders/print-order", order, 502));
        // None of the three failures leaves a job file in the data folder's queue.
        Assert.Empty(Directory.GetFiles(Path.Combine(agent.Data, "queue")));
    }
}
