/*
 * Bill printing from POST /Printer/Jobs through PrintQueue and Printer to the stand-in printers:
 * the LAN sink, the spool folder and CUPS.
 */
using System.Text.Json;
using static PrintAgent.Tests.StandIns;

namespace PrintAgent.Tests;

public class PrinterTests
{
    /// <summary>
    /// The paper size is a parameter so the label and error tests can reuse the same five-block
    /// layout.
    /// </summary>
    internal static object Blocks(string paper = "80mm") => new
    {
        paperSize = paper,
        blocks = new object[]
        {
            new { type = "title", align = "center", fontSize = 16, bold = true },
            new { type = "info-lines", content = "Bàn: {table}" },
            new { type = "items-table" },
            new { type = "divider" },
            new { type = "totals", align = "right" },
        },
    };

    /// <summary>
    /// This builds an 80mm bill for table 5. Each setting replaces or adds a key, and a later
    /// setting wins.
    /// </summary>
    static Dictionary<string, object?> Bill(params (string Key, object? Value)[] settings)
    {
        var bill = new Dictionary<string, object?>
        {
            ["blocksJson"] = Blocks(),
            ["fields"] = new { table = "5" },
            ["items"] = new[] { new { name = "Cà phê sữa", quantity = 2, price = 25000, amount = 50000 } },
            ["totals"] = new[] { new { label = "Tổng", amount = 50000 } },
        };
        foreach (var (key, value) in settings) bill[key] = value;
        return bill;
    }

    /// <summary>
    /// documentType and the 50x30mm blocks are placed before the caller's settings, so a caller can
    /// still override either of them.
    /// </summary>
    static Dictionary<string, object?> Label(params (string Key, object? Value)[] settings) =>
        Bill([("documentType", "label"), ("blocksJson", Blocks("50x30mm")), .. settings]);

    static string Status(JsonElement state) => state.GetProperty("status").GetString()!;

    [Fact]
    public async Task Receipt_image_reaches_the_LAN_printer_as_ESC_POS()
    {
        await using var agent = new Agent();
        var png = Png();
        // Sink collects the bytes sent to SinkIp while the print runs.
        var sent = await Sink(async () => Assert.Equal("completed", Status(await agent.PrintBill(Bill(("printerIp", SinkIp), ("rasterBase64", png))))));
        using var image = ReceiptRaster.Load(png);
        // The same PNG, encoded by ReceiptRaster.EscPos with 576, 0 and cut: true, must match the
        // sent bytes exactly.
        Assert.Equal(ReceiptRaster.EscPos(image, 576, 0, cut: true), sent);
    }

    [Fact]
    public async Task Receipt_image_to_a_thermal_queue_is_spooled_as_ESC_POS()
    {
        await using var agent = new Agent();
        var png = Png();
        var files = await NewFiles(Spool("XP-80C"), async () =>
            Assert.Equal("completed", Status(await agent.PrintBill(Bill(("printerName", "XP-80C"), ("rasterBase64", png))))));
        using var image = ReceiptRaster.Load(png);
        Assert.Equal(ReceiptRaster.EscPos(image, 576, 0, cut: true), File.ReadAllBytes(Assert.Single(files)));
    }

    [Fact]
    public async Task An_offline_queue_fails_the_job_and_spools_nothing()
    {
        await using var agent = new Agent();
        var status = Path.Combine(Spool("XP-80C"), "status");
        // With this status file in the spool folder, the job is expected to fail as offline. The
        // finally block deletes the file so later tests see the queue as before.
        File.WriteAllText(status, "0x80");
        try
        {
            JsonElement state = default;
            // wait is false because no spool file is expected to appear.
            var files = await NewFiles(Spool("XP-80C"), async () => state = await agent.PrintBill(Bill(("printerName", "XP-80C"), ("rasterBase64", Png()))), wait: false);
            Assert.Equal("failed", Status(state));
            Assert.Contains("ngoại tuyến", state.GetProperty("error").GetString());
            Assert.Empty(files);
        }
        finally { File.Delete(status); }
    }

    [Fact]
    public async Task A_blocks_only_bill_prints_through_the_driver()
    {
        // In gdi receipt mode a bill with blocks only goes through the CUPS driver and comes out
        // as a PDF.
        await using var agent = new Agent("--Agent:ReceiptMode=gdi");
        var files = await NewFiles(Env("CUPS_PDF_DIR"), async () => Assert.Equal("completed", Status(await agent.PrintBill(Bill(("printerName", "Office"))))));
        Assert.StartsWith("%PDF", File.ReadAllText(Assert.Single(files))[..4]);
    }

    [Fact]
    public async Task A_PDF_printer_writes_the_job_into_the_data_folder()
    {
        await using var agent = new Agent();
        // For Office-PDF, the job is written under the agent's data folder as pdf/{jobId}.pdf.
        var accepted = await agent.Json(await agent.Post("/Printer/Jobs", Bill(("printerName", "Office-PDF"))));
        var id = accepted.GetProperty("jobId").GetString()!;
        Assert.Equal("completed", Status(await agent.Settled(id)));
        Assert.True(new FileInfo(Path.Combine(agent.Data, "pdf", id + ".pdf")).Length > 0);
    }

    [Fact]
    public async Task A_bill_label_reaches_the_LAN_label_printer_as_TSPL()
    {
        await using var agent = new Agent();
        var sent = await Sink(async () => Assert.Equal("completed", Status(await agent.PrintBill(Label(("labelPrinterIp", SinkIp))))));
        // The label goes out as TSPL. It starts with a SIZE line for the 50x30mm paper and holds a
        // BITMAP and a PRINT command.
        Assert.StartsWith("SIZE 50 mm,30 mm\r\n", System.Text.Encoding.ASCII.GetString(sent));
        Assert.True(Contains(sent, "BITMAP 0,0,50,240,0,") && Contains(sent, "PRINT 1,1\r\n"));
    }

    [Fact]
    public async Task A_bill_label_to_a_TSPL_queue_is_spooled_as_TSPL()
    {
        await using var agent = new Agent();
        var files = await NewFiles(Spool("XP-365B"), async () => Assert.Equal("completed", Status(await agent.PrintBill(Label(("printerName", "XP-365B"))))));
        var data = File.ReadAllBytes(Assert.Single(files));
        Assert.True(Contains(data, "SIZE 50 mm,30 mm") && Contains(data, "PRINT 1,1"));
    }

    [Fact]
    public async Task A_bill_label_to_an_office_printer_prints_through_the_driver()
    {
        await using var agent = new Agent();
        var files = await NewFiles(Env("CUPS_PDF_DIR"), async () => Assert.Equal("completed", Status(await agent.PrintBill(Label(("printerName", "Office"))))));
        Assert.StartsWith("%PDF", File.ReadAllText(Assert.Single(files))[..4]);
    }

    [Fact]
    public async Task Preview_draws_a_label_and_refuses_receipt_paper()
    {
        await using var agent = new Agent();
        // A label preview is a 400x240 PNG. A receipt-size bill is refused with 400 and
        // PRINTER_UNAVAILABLE.
        var png = await (await agent.Post("/Printer/Preview", Label())).Content.ReadAsByteArrayAsync();
        using (var image = ReceiptRaster.Load(png))
            Assert.Equal((400, 240), (image.Width, image.Height));
        var refused = await agent.Post("/Printer/Preview", Bill());
        Assert.Equal(400, (int)refused.StatusCode);
        Assert.Equal("PRINTER_UNAVAILABLE", (await agent.Json(refused)).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Mistakes_are_reported_not_printed()
    {
        await using var agent = new Agent();
        // An unknown printer is accepted and fails later as a job. An unsupported paper size is
        // rejected at once with 400.
        var state = await agent.PrintBill(Bill(("printerName", "Không có máy này")));
        Assert.Equal("failed", Status(state));
        Assert.Contains("không tồn tại", state.GetProperty("error").GetString());
        var bad = await agent.Post("/Printer/Jobs", Bill(("blocksJson", Blocks("99mm"))));
        Assert.Equal(400, (int)bad.StatusCode);
        Assert.Equal("Unsupported paperSize", (await agent.Json(bad)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_status_the_disk_cannot_save_still_settles_and_the_queue_goes_on()
    {
        // Retries=1 allows one retry. The queue folder is broken during the pause before that
        // retry.
        await using var agent = new Agent("--Agent:Retries=1");
        var accepted = await agent.Json(await agent.Post("/Printer/Jobs", Bill(("printerName", "Không có máy này"))));
        // During the pause before the retry the queue folder turns into a file, so every save fails.
        await Task.Delay(500);
        var queue = Path.Combine(agent.Data, "queue");
        // The queue folder is replaced by a file of the same name.
        Directory.Delete(queue, true);
        File.WriteAllText(queue, "");
        Assert.Equal("failed", Status(await agent.Settled(accepted.GetProperty("jobId").GetString()!)));
        // The folder is restored, and the next job must still settle, which shows the queue kept
        // running.
        File.Delete(queue);
        Directory.CreateDirectory(queue);
        Assert.Equal("failed", Status(await agent.PrintBill(Bill(("printerName", "Không có máy này")))));
    }

    [Fact]
    public async Task A_retried_job_id_answers_its_state_and_other_content_conflicts()
    {
        await using var agent = new Agent();
        var id = Guid.NewGuid();
        // Sending the same id with the same content again answers 200 with its state. The same id
        // with a different printer answers 409, and an unknown id answers 404.
        Assert.Equal(202, (int)(await agent.Post("/Printer/Jobs", Bill(("jobId", id), ("printerName", "XP-80C")))).StatusCode);
        Assert.Equal(200, (int)(await agent.Post("/Printer/Jobs", Bill(("jobId", id), ("printerName", "XP-80C")))).StatusCode);
        Assert.Equal(409, (int)(await agent.Post("/Printer/Jobs", Bill(("jobId", id), ("printerName", "Office")))).StatusCode);
        Assert.Equal(404, (int)(await agent.Http.GetAsync($"/Printer/Jobs/{Guid.NewGuid()}")).StatusCode);
    }
}
