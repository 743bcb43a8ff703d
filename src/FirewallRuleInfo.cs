/*
 * Immutable, value-compared record carrying one firewall rule's settings, marked as Windows-only.
 */
using System.Runtime.Versioning;

namespace PrintAgent;

[SupportedOSPlatform("windows")]
public sealed record FirewallRuleInfo(string Name, bool Enabled, bool Inbound, bool Allow, int Protocol, string LocalPorts, int Profiles, string Program);
