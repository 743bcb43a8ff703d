/*
 * Advertises the agent over mDNS through the Windows DnsService API. Start builds a service
 * instance with host name, IPv4 address, port and four TXT properties, registers it asynchronously
 * and tracks progress in State, and Stop deregisters it. All of this lives in static fields under
 * one lock, so only one registration exists at a time and Start does nothing while one is active.
 * State goes from off to pending, then to registered or failed, or to unsupported when the API is
 * absent.
 */
using System.Runtime.InteropServices;

namespace PrintAgent;

/// <summary>Quảng bá agent trên mạng nội bộ bằng mDNS/DNS-SD qua dnsapi</summary>
public static class LanDiscovery
{
    public const string ServiceType = "_velveria-print._tcp";
    public static string State { get; private set; } = "off";
    static readonly object gate = new();
    /// <summary>
    /// Nonzero while a registration is pending or active. Start, Stop and the completion callback
    /// all test it.
    /// </summary>
    static IntPtr instance = IntPtr.Zero;
    /// <summary>
    /// Pinned copy of the request struct. The same address is passed to both register and
    /// deregister.
    /// </summary>
    static GCHandle requestHandle;
    /// <summary>
    /// Kept in a static field so the delegate behind the native function pointer is not
    /// garbage-collected while the system can still call it.
    /// </summary>
    static DnsServiceRegisterComplete? callback;

    const uint DNS_REQUEST_PENDING = 9506;

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr DnsServiceConstructInstance(
        string pServiceName,
        string pHostName,
        ref uint pIp4,
        IntPtr pIp6,
        ushort wPort,
        ushort wPriority,
        ushort wWeight,
        uint dwPropertiesCount,
        string[]? keys,
        string[]? values);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceRegister(IntPtr pRequest, IntPtr pCancel);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceDeRegister(IntPtr pRequest, IntPtr pCancel);

    [DllImport("dnsapi.dll")]
    private static extern void DnsServiceFreeInstance(IntPtr pInstance);

    /// <summary>
    /// Field order and types must match the native register request layout, or marshalling passes
    /// wrong values.
    /// </summary>
    private struct DNS_SERVICE_REGISTER_REQUEST
    {
        public uint Version;
        public uint InterfaceIndex;
        public IntPtr pServiceInstance;
        public IntPtr pRegisterCompletionCallback;
        public IntPtr pQueryContext;
        public IntPtr hCredentials;
        [MarshalAs(UnmanagedType.Bool)]
        public bool unicastEnabled;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void DnsServiceRegisterComplete(
        uint status,
        IntPtr context,
        IntPtr instance);

    /// <summary>Tên instance: ký tự không phải chữ/số thành '-', tối đa 63 ký tự</summary>
    public static string InstanceLabel(string machineName)
    {
        // Example: "SHOP_PC 01" becomes "SHOP-PC-01", and a name made only of symbols becomes
        // "PC". Cutting at 63 keeps the label within a single DNS label.
        var s = new string(machineName.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? c : '-').ToArray()).Trim('-');
        if (s.Length == 0) s = "PC";
        var label = "VelveRia Print Agent " + s;
        return label.Length <= 63 ? label : label[..63];
    }

    /// <summary>
    /// The order must match the values array in Start: version string, the constant "1", agent id,
    /// then port.
    /// </summary>
    public static string[] TxtKeys => ["v", "api", "id", "port"];

    public static void Start(int port, string agentId, string? ipv4)
    {
        lock (gate)
        {
            if (instance != IntPtr.Zero) return;
            // Các API DnsService* chỉ có từ Windows 10 build 17763
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
            {
                State = "unsupported";
                return;
            }
            try
            {
                uint ipv4Host = 0;
                // An absent or unparsable address leaves 0. Otherwise the four address bytes are
                // read as one uint in the machine's byte order.
                if (ipv4 is not null && System.Net.IPAddress.TryParse(ipv4, out var ip)) ipv4Host = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
                var host = Environment.MachineName + ".local";
                var instanceName = InstanceLabel(Environment.MachineName) + "." + ServiceType + ".local";
                var version = typeof(LanDiscovery).Assembly.GetName().Version?.ToString(3) ?? "";
                // The property count of 4 must equal the length of both the key and the value
                // arrays.
                instance = DnsServiceConstructInstance(
                    instanceName, host, ref ipv4Host, IntPtr.Zero,
                    (ushort)port, 0, 0, 4, TxtKeys, [version, "1", agentId, port.ToString()]);
                if (instance == IntPtr.Zero) { State = "failed:construct"; return; }

                // Completion may arrive later. Once Stop has cleared instance, the result no
                // longer changes State.
                callback = (status, _, _) =>
                {
                    if (instance != IntPtr.Zero)
                        State = status == 0 ? "registered" : "failed:" + status;
                };
                var req = new DNS_SERVICE_REGISTER_REQUEST
                {
                    Version = 1,
                    InterfaceIndex = 0,
                    pServiceInstance = instance,
                    pRegisterCompletionCallback = Marshal.GetFunctionPointerForDelegate(callback),
                    pQueryContext = IntPtr.Zero,
                    hCredentials = IntPtr.Zero,
                    unicastEnabled = false
                };
                // Pinned so its address stays fixed from the register call through the later
                // deregister.
                requestHandle = GCHandle.Alloc(req, GCHandleType.Pinned);
                var rc = DnsServiceRegister(requestHandle.AddrOfPinnedObject(), IntPtr.Zero);
                State = rc == DNS_REQUEST_PENDING ? "pending" : "failed:" + rc;
                // Only the pending code means the request was accepted. Any other result frees the
                // pinned request and the instance, so Start can be tried again.
                if (rc != DNS_REQUEST_PENDING) { requestHandle.Free(); DnsServiceFreeInstance(instance); instance = IntPtr.Zero; }
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
            { State = "unsupported"; instance = IntPtr.Zero; }
        }
    }

    public static void Stop()
    {
        lock (gate)
        {
            if (instance == IntPtr.Zero)
            {
                State = "off";
                return;
            }

            try
            {
                // Deregistration reuses the pinned request, then the request and the instance are
                // freed. Its return code is not checked, and State becomes off either way.
                DnsServiceDeRegister(requestHandle.AddrOfPinnedObject(), IntPtr.Zero);
                DnsServiceFreeInstance(instance);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
            requestHandle.Free();

            instance = IntPtr.Zero;
            State = "off";
        }
    }
}
