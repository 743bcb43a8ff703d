/*
 * Starts the agent: on Windows the web host runs on a background thread while the tray icon owns
 * the main thread; elsewhere the host runs alone. The host is built again whenever it stops for a
 * restart, so the LAN toggle can rebind the listener. Each build wires the data folder, the log
 * file, the durable queues, the gate in front of every endpoint, and the endpoints themselves.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace PrintAgent;

public static class Program
{
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    [STAThread]
    public static void Main(string[] args)
    {
#if WINDOWS
        new Thread(() => { Run(args); Tray.Exit(); }) { IsBackground = true }.Start();
        Tray.Run();
#else
        Run(args);
#endif
    }

    /// <summary>Runs the host until it stops for any reason other than a requested restart.</summary>
    public static void Run(string[] args)
    {
        do
        {
            using var app = Build(args);
            app.Run();
        } while (AgentControl.TakeRestart());
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var config = builder.Configuration;
        var data = AgentPaths.Data(config);
        LanAccess.StatePath = Path.Combine(data, "lan.json");
        LanDevices.StatePath = Path.Combine(data, "lan-devices.json");
        builder.Logging.AddProvider(new FileLoggerProvider(Path.Combine(data, "logs", "agent.log")));
        LanAccess.Port = LanAccess.PortOf(config["Urls"] ?? "http://127.0.0.1:8000");
        // The LAN setting decides the bind address: only this PC, or every interface.
        var lan = LanAccess.Current.Enabled;
        builder.WebHost.UseUrls($"http://{(lan ? "0.0.0.0" : "127.0.0.1")}:{LanAccess.Port}");
        builder.Services.AddSingleton<PrintQueue>();
        builder.Services.AddHostedService(s => s.GetRequiredService<PrintQueue>());
        builder.Services.AddSingleton(new LabelJobStore(Path.Combine(data, "labels")));
        builder.Services.AddSingleton<LabelWorker>();
        builder.Services.AddHostedService(s => s.GetRequiredService<LabelWorker>());
        var app = builder.Build();

        AgentControl.Current = app.Lifetime;
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            LanAccess.Listening = lan;
            if (lan) LanDiscovery.Start(LanAccess.Port, LanDevices.AgentId, LanAccess.LocalAddresses().FirstOrDefault());
        });
        app.Lifetime.ApplicationStopping.Register(LanDiscovery.Stop);

        var origins = config.GetSection("Agent:AllowedOrigins").Get<string[]>() ?? [];
        app.Use(async (ctx, next) =>
        {
            // Every peer but this PC itself goes through the pairing guard.
            if (!LanPairApi.IsLocal(ctx))
            {
                await LanPairApi.Guard(ctx, () => next(ctx), origins);
                return;
            }
            var origin = ctx.Request.Headers.Origin.ToString();
            if (origin.Length > 0)
            {
                if (!AgentOrigins.Allowed(origin, origins)) { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
                LanPairApi.Cors(ctx, origin);
            }
            if (HttpMethods.IsOptions(ctx.Request.Method)) { ctx.Response.StatusCode = StatusCodes.Status204NoContent; return; }
            await next(ctx);
        });

        LanPairApi.Map(app);
        LabelApi.Map(app);
        app.MapGet("/Agent/Info", () => Results.Json(new
        {
            version = typeof(Program).Assembly.GetName().Version?.ToString(3),
            machineName = Environment.MachineName,
            agentId = LanDevices.AgentId,
            pairApiVersion = LanPairApi.PairApiVersion,
            features = LabelRules.Features,
            labelSizes = LabelRenderer.Sizes,
        }));
        app.MapGet("/Agent/Paired", () => Results.Json(new { paired = true, agentId = LanDevices.AgentId, machineName = Environment.MachineName }));

        app.MapGet("/Agent/Lan", () => Results.Json(LanAccess.Status()));
        app.MapPost("/Agent/Lan", (LanRequest body) => Results.Json(AgentControl.Apply(body.Enabled, body.Elevate ?? true)));
        app.MapPost("/Agent/Lan/Code", () =>
        {
            LanAccess.RenewCode();
            return Results.Json(LanAccess.Status());
        });
        app.MapPost("/Agent/Lan/Firewall", (LanFirewallRequest body) =>
        {
            if (body.RefreshOnly) LanAccess.RefreshFirewall();
            else LanAccess.Error = LanAccess.AddFirewallRule(body.AllowPublic, body.PrivateNetwork);
            return Results.Json(LanAccess.Status());
        });
        app.MapGet("/pair", () => Results.File(Path.Combine(AppContext.BaseDirectory, "pair.html"), "text/html; charset=utf-8"));

        app.MapPost("/Printer/Jobs", (BillRequest bill, PrintQueue queue) => ContentBuilder.Validate(bill) is { } error
            ? Results.BadRequest(new { error })
            : queue.Add(new Job { Id = bill.JobId ?? Guid.NewGuid(), DocumentType = bill.DocumentType, PrinterName = bill.PrinterName, Bill = bill }));
        app.MapGet("/Printer/Jobs/{id:guid}", (Guid id, PrintQueue queue) => queue.Get(id) is { } state ? Results.Json(state) : Results.NotFound());
        app.MapPost("/Printer/Preview", (BillRequest bill) =>
        {
            if (ContentBuilder.Validate(bill) is { } error) return Results.BadRequest(new { error });
            try { return Results.File(LabelRenderer.Png(bill, config["Agent:Font"]), "image/png"); }
            catch (NotPrintedException ex) { return Results.BadRequest(new { code = ex.Code, error = ex.Message }); }
        });
        app.MapPost("/Printer/Legacy", Legacy);
        return app;
    }

    /// <summary>
    /// Forwards an older client's print call to the shop's server: the block job first where the
    /// route has one, else (or when the server answers that block printing is off) the image.
    /// </summary>
    static async Task<IResult> Legacy(LegacyRequest body, HttpContext ctx, PrintQueue queue)
    {
        if (!Uri.TryCreate(body.HostUrl, UriKind.Absolute, out var host) || host.Scheme is not ("http" or "https"))
            return Results.BadRequest(new { error = "hostUrl không hợp lệ" });
        var documentType = body.DocumentType ?? LegacyCompatibility.DocumentType(host);
        var authorization = ctx.Request.Headers.Authorization.ToString();
        async Task<HttpResponseMessage> Post(Uri uri, string json)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            if (authorization.Length > 0) request.Headers.TryAddWithoutValidation("Authorization", authorization);
            return await http.SendAsync(request, ctx.RequestAborted);
        }
        try
        {
            if (LegacyCompatibility.BlockJobUri(host) is { } blockUri)
            {
                using var answer = await Post(blockUri, LegacyCompatibility.BlockJobBody(body.JsonData ?? ""));
                if (answer.StatusCode == HttpStatusCode.OK
                    && JsonSerializer.Deserialize<BillRequest>(await answer.Content.ReadAsStringAsync(), JsonOptions.Value) is { } bill)
                {
                    if (ContentBuilder.Validate(bill) is { } error)
                        return Results.Json(new { error = "Máy chủ trả mẫu in không hợp lệ: " + error }, statusCode: StatusCodes.Status502BadGateway);
                    return queue.Add(new Job { Bill = bill, DocumentType = documentType, PrinterName = body.PrinterName ?? bill.PrinterName });
                }
            }
            using var image = await Post(LegacyCompatibility.ImageUri(host), body.JsonData ?? "{}");
            image.EnsureSuccessStatusCode();
            var bytes = LegacyCompatibility.ReadImage(await image.Content.ReadAsByteArrayAsync())
                ?? throw new FormatException("Máy chủ không trả ảnh phiếu");
            return queue.Add(new Job { Image = bytes, DocumentType = documentType, PrinterName = body.PrinterName });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or FormatException)
        {
            return Results.Json(new { error = "Không lấy được phiếu từ máy chủ: " + ex.Message }, statusCode: StatusCodes.Status502BadGateway);
        }
    }
}
