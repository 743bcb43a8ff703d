/*
 * Shapes of the stored record of paired devices and of the views built from it. LanDeviceFile
 * holds agent-wide settings plus the device list, while LanDeviceView and LanPolicyView are
 * read-only projections for display.
 */
namespace PrintAgent
{
    public sealed class LanDevice
    {
        public string? DeviceKey { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public string? LastIp { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Platform { get; set; } = "";
        public string SecretHash { get; set; } = "";
    }

    public sealed class LanDeviceFile
    {
        public int Version { get; set; } = 1;
        public string AgentId { get; set; } = "";
        /// <summary>
        /// System.Text.Json keeps these initializer values for properties missing from the file, so
        /// an older file gets true and 30.
        /// </summary>
        public bool AllowLegacyCode { get; set; } = true;
        public int TokenDays { get; set; } = 30;
        public List<LanDevice> Devices { get; set; } = new();
    }

    /// <summary>
    /// Expired is carried as a precomputed flag, so a consumer of the view needs no clock.
    /// </summary>
    public sealed record LanDeviceView(
        string Id, string Name, string Platform,
        DateTime CreatedAt,
        DateTime ExpiresAt, DateTime? LastSeenAt, string? LastIp,
        bool Expired);

    /// <summary>
    /// MaxDevices exists only in this view; the stored file has no such field.
    /// </summary>
    public sealed record LanPolicyView(
        string AgentId,
        bool AllowLegacyCode,
        int TokenDays,
        int MaxDevices,
        LanDeviceView[] Devices);
}
