/*
 * Stops the host through the stored lifetime, recording whether the stop means restart or quit,
 * and applies the network-access toggle. The flag is set before StopApplication is called, and
 * TakeRestart reads and clears it once.
 */
namespace PrintAgent;

/// <summary>
/// Lets the agent restart or quit the host process.
/// </summary>
public static class AgentControl
{
    private static volatile bool restart;

    public static Microsoft.Extensions.Hosting.IHostApplicationLifetime? Current { get; set; }

    public static void Restart()
    {
        restart = true;
        Current?.StopApplication();
    }

    public static void Quit()
    {
        restart = false;
        Current?.StopApplication();
    }

    /// <summary>True (once) when the host stopped because of a requested restart.</summary>
    public static bool TakeRestart()
    {
        var r = restart;
        restart = false;
        return r;
    }

    /// <summary>
    /// Applies an Advanced toggle right away: adds the firewall rule when enabling, stores the setting,
    /// then restarts so the listener binds or releases. Returns the resulting status.
    /// </summary>
    public static LanStatus Apply(bool enabled, bool elevate = true)
    {
        LanAccess.Error = null;
        if (enabled && elevate)
            LanAccess.Error = LanAccess.AddFirewallRule();

        // A restart is needed when either the stored setting or the live listener state differs
        // from the request.
        var changed = LanAccess.Current.Enabled != enabled || LanAccess.Listening != enabled;
        LanAccess.SetEnabled(enabled);
        // The restart runs on a background task after 400 ms, so Apply returns its status before
        // the host stops.
        if (changed) _ = Task.Delay(400).ContinueWith(_ => Restart());
        return LanAccess.Status() with { Listening = enabled };
    }
}
