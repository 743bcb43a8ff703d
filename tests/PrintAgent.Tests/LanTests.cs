/*
 * LAN settings: /Agent/Lan and its code and firewall calls on the PowerShell stand-in, and the
 * LAN toggle seen from the test network namespace that scripts/standins.sh makes.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using static PrintAgent.Tests.StandIns;

namespace PrintAgent.Tests;

public class LanTests
{
    /// <summary>The stand-in starts on a Public network with no firewall rules.</summary>
    static void FreshWindows()
    {
        // Every state file is deleted before RefreshFirewall runs, so the refresh reads the
        // emptied folder and not rules or network settings that an earlier test left behind.
        foreach (var file in Directory.GetFiles(Env("POWERSHELL_STATE"))) File.Delete(file);
        LanAccess.RefreshFirewall();
    }

    /// <summary>
    /// With no body this sends a GET, and with a body it sends a POST. An empty `new { }` therefore
    /// still counts as a POST. Either answer is parsed by agent.Json.
    /// </summary>
    static async Task<JsonElement> Lan(Agent agent, string path = "/Agent/Lan", object? body = null) =>
        await agent.Json(body is null ? await agent.Http.GetAsync(path) : await agent.Post(path, body));

    [Fact]
    public async Task The_status_shows_the_code_port_and_an_unopened_firewall()
    {
        FreshWindows();
        await using var agent = new Agent();
        var status = await Lan(agent);
        Assert.False(status.GetProperty("enabled").GetBoolean());
        // The LAN pairing code is exactly six digits, so leading zeros count as part of it.
        Assert.Matches("^[0-9]{6}$", status.GetProperty("code").GetString());
        Assert.Equal(agent.Port, status.GetProperty("port").GetInt32());
        Assert.False(status.GetProperty("firewall").GetBoolean());
        Assert.True(status.GetProperty("publicNetwork").GetBoolean());
    }

    [Fact]
    public async Task The_firewall_call_opens_unblocks_and_goes_public_or_private()
    {
        FreshWindows();
        // This seeds a single tab-separated rule line for LanAccess.Program. The next call should
        // then report the program as blocked.
        File.WriteAllText(Path.Combine(Env("POWERSHELL_STATE"), "rules"), $"Chặn\tTrue\tTrue\tFalse\t6\tAny\t7\t{LanAccess.Program}\n");
        await using var agent = new Agent();
        // refreshOnly only reads the firewall back, so the seeded rule should show as
        // firewallBlocked without anything being opened.
        Assert.True((await Lan(agent, "/Agent/Lan/Firewall", new { refreshOnly = true })).GetProperty("firewallBlocked").GetBoolean());
        // An empty body opens the firewall. Afterwards the seeded block must be gone, and the
        // public profile must still be closed.
        var open = await Lan(agent, "/Agent/Lan/Firewall", new { });
        Assert.True(open.GetProperty("firewall").GetBoolean());
        Assert.False(open.GetProperty("firewallBlocked").GetBoolean() || open.GetProperty("firewallPublic").GetBoolean());
        // allowPublic extends the opened rule to public networks.
        Assert.True((await Lan(agent, "/Agent/Lan/Firewall", new { allowPublic = true })).GetProperty("firewallPublic").GetBoolean());
        // Switching the network to private leaves firewallPublic true from the call before, and no
        // error is reported.
        var home = await Lan(agent, "/Agent/Lan/Firewall", new { privateNetwork = true });
        Assert.False(home.GetProperty("publicNetwork").GetBoolean());
        Assert.True(home.GetProperty("firewallPublic").GetBoolean());
        Assert.Equal(JsonValueKind.Null, home.GetProperty("error").ValueKind);
    }

    [Fact]
    public async Task A_new_code_keeps_paired_devices_and_retires_the_old_code()
    {
        await using var agent = new Agent();
        // The code is read before pairing so it can be compared after the rotation.
        var old = LanAccess.Current.Code;
        var claim = await agent.Json(await agent.Post("/pair/claim", new { code = old, deviceName = "Máy bếp", platform = "android" }));
        // An empty POST to /Agent/Lan/Code issues a new code. The token from the earlier claim
        // must keep working with it.
        var fresh = (await Lan(agent, "/Agent/Lan/Code", new { })).GetProperty("code").GetString();
        Assert.NotEqual(old, fresh);
        var me = new HttpRequestMessage(HttpMethod.Get, "/pair/me") { Headers = { { LanDevices.TokenHeader, claim.GetProperty("token").GetString() } } };
        Assert.Equal("Máy bếp", (await agent.Json(await agent.Http.SendAsync(me))).GetProperty("deviceName").GetString());
        // The retired code must no longer unlock LAN requests; it gets PAIR_REQUIRED.
        Assert.Contains("PAIR_REQUIRED", (await AgentTests.FromLan("192.168.9.1", "GET", "/label/jobs", old)).Body);
        Assert.Null((await AgentTests.FromLan("192.168.9.1", "GET", "/label/jobs", fresh)).Status);
    }

    /// <summary>A request from the test host in the network namespace.</summary>
    static (int Status, string Body) FromNamespace(string url, params string[] curl)
    {
        // curl runs inside the printagent-lan namespace. -s hides progress, -m 5 caps each request
        // at five seconds, and -w appends a newline and the HTTP status after the body. Extra curl
        // arguments go before the URL.
        var start = new ProcessStartInfo("ip", ["netns", "exec", "printagent-lan", "curl", "-s", "-m", "5", "-w", "\n%{http_code}", .. curl, url])
        { RedirectStandardOutput = true };
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // The status is the text after the last newline and the body is everything before it. For
        // example, "{}\n200" gives cut 2, status 200 and body "{}". When curl cannot connect it
        // prints 000, which parses to 0; the final assertion relies on that.
        var cut = output.LastIndexOf('\n');
        return (int.Parse(output[(cut + 1)..]), output[..cut]);
    }

    [Fact]
    public async Task Switching_the_LAN_on_serves_paired_phones_and_off_again_only_this_PC()
    {
        FreshWindows();
        var port = Agent.FreePort();
        var data = Directory.CreateTempSubdirectory("printagent-").FullName;
        // Program.Run blocks until the agent quits, so it runs on its own thread. It uses a free
        // port, a fresh data folder and a loopback-only URL.
        var host = new Thread(() => Program.Run([$"--Urls=http://127.0.0.1:{port}", $"--Agent:DataDir={data}"]));
        host.Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        async Task<JsonElement> Status() => JsonDocument.Parse(await http.GetStringAsync("/Agent/Lan")).RootElement;
        try
        {
            // The loop polls until the host answers. An HttpRequestException only means it is not
            // listening yet.
            await Agent.Until(async () => { try { await http.GetAsync("/Agent/Info"); return true; } catch (HttpRequestException) { return false; } });
            await http.PostAsJsonAsync("/Agent/Lan", new { enabled = true });
            // The LAN listener starts after the POST returns, so the test polls the status until
            // it reports listening.
            await Agent.Until(async () => { try { return (await Status()).GetProperty("listening").GetBoolean(); } catch (HttpRequestException) { return false; } });
            Assert.True((await Status()).GetProperty("firewall").GetBoolean());
            // The host was started on loopback only, so any answer at PRINT_HOST_IP has to come
            // from the LAN listener that was just switched on.
            var agent = $"http://{Env("PRINT_HOST_IP")}:{port}";
            var code = (await Status()).GetProperty("code").GetString()!;
            Assert.Equal(200, FromNamespace(agent + "/Agent/Info").Status);
            // The LAN settings endpoint is refused with 403 from the LAN, while /Agent/Info stays
            // open.
            Assert.Equal(403, FromNamespace(agent + "/Agent/Lan").Status);
            Assert.Contains("<html", FromNamespace($"{agent}/pair?code={code}").Body);
            var claim = JsonDocument.Parse(FromNamespace(agent + "/pair/claim", "-H", "Content-Type: application/json",
                "-d", JsonSerializer.Serialize(new { code, deviceName = "Điện thoại", platform = "web" })).Body).RootElement;
            var me = FromNamespace(agent + "/pair/me", "-H", $"{LanDevices.TokenHeader}: {claim.GetProperty("token").GetString()}");
            Assert.Equal((200, claim.GetProperty("deviceId").GetString()), (me.Status, JsonDocument.Parse(me.Body).RootElement.GetProperty("deviceId").GetString()));
            // This picks a six-digit code that is certain to differ from the real one.
            var wrong = code == "000000" ? "000001" : "000000";
            Assert.Equal(401, FromNamespace($"{agent}/pair?code={wrong}").Status);
            // Without a token or code, a LAN request is refused with PAIR_REQUIRED.
            Assert.Contains("PAIR_REQUIRED", FromNamespace(agent + "/label/jobs").Body);
            // After eight wrong codes in the header, even the correct code gets PAIR_LOCKED.
            for (var i = 0; i < 8; i++) FromNamespace(agent + "/label/jobs", "-H", $"{LanAccess.Header}: {wrong}");
            Assert.Contains("PAIR_LOCKED", FromNamespace(agent + "/label/jobs", "-H", $"{LanAccess.Header}: {code}").Body);

            await http.PostAsJsonAsync("/Agent/Lan", new { enabled = false });
            await Task.Delay(500);
            await Agent.Until(async () => { try { return !(await Status()).GetProperty("listening").GetBoolean(); } catch (HttpRequestException) { return false; } });
            // A status of 0 is curl's 000, meaning no connection. So switching the LAN off closes
            // the listener and does not just refuse requests.
            Assert.Equal(0, FromNamespace(agent + "/Agent/Info").Status);
        }
        finally
        {
            // This runs in finally so a failed assertion still stops Program.Run. Join can then
            // return and leave no host thread running.
            AgentControl.Quit();
            host.Join();
        }
    }
}
