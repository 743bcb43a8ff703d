/*
 * Reads and changes the Windows firewall through powershell.exe. Check lists the enabled inbound
 * rules that name this program or open this TCP port, one tab-separated line each in the order of
 * the FirewallRuleInfo fields, and folds them into a FirewallState. Elevate runs one elevated
 * script that replaces the agent's own rule, removes the block rules Windows writes when its
 * firewall prompt is cancelled, and can switch Public network profiles to Private.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace PrintAgent;

public static class LanFirewall
{
    /// <summary>Protocol numbers as the rule listing prints them.</summary>
    public const int Tcp = 6, Any = 256;
    /// <summary>Profile bits as the rule listing prints them; 0 means any profile.</summary>
    public const int Domain = 1, Private = 2, Public = 4;

    /// <summary>Single quotes are doubled so a path cannot end a PowerShell string early.</summary>
    static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    public static FirewallState Check(int port, string program)
    {
        var script = "Get-NetFirewallRule -Direction Inbound -Enabled True | ForEach-Object { "
            + "$p = $_ | Get-NetFirewallPortFilter; $a = $_ | Get-NetFirewallApplicationFilter; "
            + $"if ($a.Program -eq {Quote(program)} -or ($p.Protocol -eq 'TCP' -and @($p.LocalPort) -contains '{port}')) {{ "
            + "$n = switch ($p.Protocol) { 'TCP' {6} 'UDP' {17} 'Any' {256} default {$p.Protocol} }; "
            + "($_.Name, $_.Enabled, 'True', ($_.Action -eq 'Allow'), $n, (@($p.LocalPort) -join ','), [int]$_.Profile, $a.Program) -join [char]9 } }";
        var (code, output) = LanAccess.Run("powershell.exe", "-NoProfile -NonInteractive -Command \"" + script + "\"");
        return code == 0 ? State(Rules(output), port, program) : new FirewallState(false, false, false, false);
    }

    static bool True(string s) => s.Equals("True", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lines that do not have the eight fields are skipped.</summary>
    public static List<FirewallRuleInfo> Rules(string output)
    {
        var rules = new List<FirewallRuleInfo>();
        foreach (var line in output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var f = line.Split('\t');
            if (f.Length != 8 || !int.TryParse(f[4], out var protocol) || !int.TryParse(f[6], out var profiles)) continue;
            rules.Add(new FirewallRuleInfo(f[0], True(f[1]), True(f[2]), True(f[3]), protocol, f[5], profiles, f[7]));
        }
        return rules;
    }

    /// <summary>
    /// An allow rule counts for TCP or any protocol, on any or a listed port, for any or this
    /// program; Allowed needs it on the Private profile and Public on the Public one. Any block
    /// rule for this program or port sets Blocked.
    /// </summary>
    public static FirewallState State(IEnumerable<FirewallRuleInfo> rules, int port, string program)
    {
        bool Port(FirewallRuleInfo r) => r.LocalPorts.Split(',').Any(p => p.Trim() == "Any" || p.Trim() == port.ToString());
        bool Program(FirewallRuleInfo r) => string.Equals(r.Program, program, StringComparison.OrdinalIgnoreCase);
        var allow = rules.Where(r => r.Enabled && r.Inbound && r.Allow && r.Protocol is Tcp or Any && Port(r)
            && (r.Program is "" or "Any" || Program(r))).ToList();
        return new FirewallState(
            allow.Any(r => r.Profiles == 0 || (r.Profiles & Private) != 0),
            allow.Any(r => r.Profiles == 0 || (r.Profiles & Public) != 0),
            rules.Any(r => r.Enabled && r.Inbound && !r.Allow && (Program(r) || Port(r))),
            true);
    }

    public static string? Elevate(int port, string program, bool allowPublic, bool privateNetwork, nint owner)
    {
        var name = Quote(LanAccess.FirewallRuleName);
        var script = $"Remove-NetFirewallRule -Name {name} -ErrorAction SilentlyContinue; "
            + $"Get-NetFirewallApplicationFilter -Program {Quote(program)} | Get-NetFirewallRule | Where-Object {{ $_.Direction -eq 'Inbound' -and $_.Action -eq 'Block' }} | Remove-NetFirewallRule; "
            + $"New-NetFirewallRule -Name {name} -DisplayName {name} -Direction Inbound -Action Allow -Protocol TCP -LocalPort {port} -Program {Quote(program)} -Profile {(allowPublic ? "Domain,Private,Public" : "Domain,Private")} | Out-Null"
            + (privateNetwork ? "; Get-NetConnectionProfile | Where-Object { $_.IPv4Connectivity -ne 'Disconnected' -and $_.NetworkCategory -eq 'Public' } | Set-NetConnectionProfile -NetworkCategory Private" : "");
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"" + script + "\"")
            {
                UseShellExecute = true,
                // Elsewhere there is nothing to elevate to, so the stand-in runs as it is.
                Verb = OperatingSystem.IsWindows() ? "runas" : "",
                WindowStyle = ProcessWindowStyle.Hidden,
                ErrorDialogParentHandle = owner,
            })!;
            p.WaitForExit();
            return p.ExitCode == 0 ? null : $"Không tạo được luật tường lửa (PowerShell trả mã {p.ExitCode}).";
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return "Bạn đã chọn \"Không\" khi Windows hỏi quyền quản trị nên chưa tạo được luật tường lửa.";
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return "Không chạy được PowerShell để tạo luật tường lửa: " + ex.Message;
        }
    }
}
