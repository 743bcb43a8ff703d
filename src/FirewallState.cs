/*
 * Immutable, value-compared, Windows-only record of four independent flags summarising the agent's
 * firewall state.
 */
#pragma warning disable CA1812

using System.Runtime.Versioning;

namespace PrintAgent;

[SupportedOSPlatform("windows")]
public sealed record FirewallState(bool Allowed, bool Public, bool Blocked, bool Known);
#pragma warning restore CA1812
