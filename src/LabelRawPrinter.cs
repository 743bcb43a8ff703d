/*
 * Writes a byte buffer of printer commands to a named Windows print queue as one RAW document
 * through winspool, after reading the printer's level-2 info and passing its attributes and status
 * to PrinterPreflight.Check. The printer handle opened first stays open for the whole call. The
 * job id from StartDocPrinter is used to write the data and, if writing fails, to delete the job.
 * It is also used to poll job status through a closure handed to SpoolWatch.Wait, along with the
 * delete action, a UTC clock and Thread.Sleep. The Query helper reads variable-size structs for
 * both GetPrinter and GetJob.
 */
using System.Runtime.InteropServices;

namespace PrintAgent;

/// <summary>
/// Đẩy dữ liệu RAW tới hàng đợi máy in phiếu (tem) bằng Win32 winspool
/// (OpenPrinter/StartDocPrinter/WritePrinter, kiểu dữ liệu "RAW", có phản hồi lỗi).
/// </summary>
internal static class LabelRawPrinter
{
    /// <summary>
    /// Command code that deleteJob passes to SetJob to remove the job from the queue.
    /// </summary>
    private const uint JobControlDelete = 5u;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint handle, int level,
        ref DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint handle, byte[] bytes,
        int count, out int written);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetJob(nint handle, uint jobId, uint level,
        nint buffer, uint size, out uint needed);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetJob(nint handle, uint jobId, uint level,
        nint buffer, uint command);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(nint handle, uint level, nint buffer,
        uint size, out uint needed);

    /// <summary>
    /// Win32 hai vòng: gọi với buffer rỗng lấy cỡ, rồi đọc dữ liệu thật vào
    /// struct. Trả <c>null</c> khi không lấy được cỡ hoặc lần đọc thứ hai lỗi.
    /// </summary>
    private static T? Query<T>(Func<nint, uint, (bool ok, uint needed)> call)
        where T : struct
    {
        // The probe call passes a null buffer and size 0 only to learn the size, and its success
        // flag is ignored; for example needed = 240 allocates 240 bytes for the real call.
        var needed = call(nint.Zero, 0).needed;
        // Zero means the printer or job could not be queried, so callers get null rather than a
        // default struct.
        if (needed == 0) return null;
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            var (ok, _) = call(buffer, needed);
            // A failed second call also yields null, so callers only ever see a fully read struct
            // or nothing.
            return ok ? Marshal.PtrToStructure<T>(buffer) : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Gửi byte lệnh (ZPL/EPL2) vào hàng đợi máy in dưới dạng dữ liệu RAW rồi
    /// theo dõi spool. Ghi lỗi thì xoá job dở dang khỏi hàng đợi.
    /// </summary>
    public static void Send(string name, byte[] bytes, string documentName,
        SpoolWatchOptions options, CancellationToken cancel)
    {
        if (!OpenPrinter(name, out var h, nint.Zero))
            throw new NotPrintedException(
                $"Máy in \"{name}\" không tồn tại hoặc chưa cài driver",
                code: LabelItemCode.PrinterUnavailable);
        try
        {
            // When this snapshot cannot be read, the preflight check is skipped and printing goes
            // ahead.
            var snapshot = Query<PrinterInfo2>(
                (buffer, size) => (GetPrinter(h, 2, buffer, size, out var needed), needed));
            if (snapshot.HasValue)
            {
                var problem = PrinterPreflight.Check(name,
                    snapshot.Value.Attributes, snapshot.Value.Status);
                if (problem != null) throw problem;
            }
            // Cancellation is checked here only, before any job exists; after this point the token
            // is only handed on to SpoolWatch.Wait.
            if (cancel.IsCancellationRequested)
                throw new NotPrintedException("Đã huỷ trước khi gửi.", code: LabelItemCode.Cancelled);
            var doc = new DocInfo { Name = documentName, DataType = "RAW" };
            // StartDocPrinter returns the new job id, with 0 meaning failure; the id is needed
            // later to delete or poll the job.
            var job = (uint)StartDocPrinter(h, 1, ref doc);
            if (job == 0)
                throw new NotPrintedException(
                    $"Không mở được hàng đợi máy in \"{name}\"",
                    code: LabelItemCode.PrinterUnavailable);
            // Captures h and job, so the same delete action serves the write-failure path below
            // and is also handed to SpoolWatch.Wait.
            Action deleteJob = () => SetJob(h, job, 0, nint.Zero, JobControlDelete);
            // Only LabelUnknownException leads to job deletion, and by the time the catch runs the
            // finally blocks have already ended the page and document; any other exception leaves
            // the job in the queue.
            try
            {
                // The nested finally blocks close the page before the document, mirroring the
                // start order; if StartPagePrinter fails, EndPagePrinter is not called but
                // EndDocPrinter still is.
                try
                {
                    if (!StartPagePrinter(h))
                        throw new LabelUnknownException(LabelItemCode.PrinterError,
                            $"Không mở được trang in trên \"{name}\"");
                    try
                    {
                        // A partial write counts as failure: writing 90 of 100 bytes throws
                        // CONNECTION_LOST just as a false return does.
                        if (!WritePrinter(h, bytes, bytes.Length, out var written) ||
                            written != bytes.Length)
                            throw new LabelUnknownException(LabelItemCode.ConnectionLost,
                                "Ghi dữ liệu vào hàng đợi máy in bị lỗi");
                    }
                    finally
                    {
                        EndPagePrinter(h);
                    }
                }
                finally
                {
                    EndDocPrinter(h);
                }
            }
            catch (LabelUnknownException)
            {
                // Dọn job dở dang; lỗi khi dọn bị bỏ qua.
                try
                {
                    deleteJob();
                }
                catch (Exception)
                {
                }
                // Rethrows the original exception, so callers see the write error and never a
                // cleanup failure.
                throw;
            }
            // The status delegate reports (true, status) while GetJob can read the job and (false,
            // 0) once it cannot; the clock and sleep are passed in rather than called directly.
            SpoolWatch.Wait(
                () => Query<JobInfo1>(
                        (buffer, size) => (GetJob(h, job, 1, buffer, size, out var needed), needed))
                    is { } info
                    ? new SpoolJobState(true, info.Status)
                    : new SpoolJobState(false, 0),
                deleteJob,
                () => DateTime.UtcNow,
                Thread.Sleep,
                options,
                cancel);
        }
        finally
        {
            // The handle is closed only after the spool watch returns, because the status and
            // delete delegates use it.
            ClosePrinter(h);
        }
    }

    /// <summary>
    /// Field order and Unicode strings follow DOC_INFO_1; Output is left null, and the RAW data
    /// type sends the bytes to the printer without driver rendering.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public string Name;
        public string Output;
        public string DataType;
    }

    /// <summary>
    /// Laid out in JOB_INFO_1 order so PtrToStructure puts Status at the right offset; the string
    /// members stay raw pointers and are never read.
    /// </summary>
    private struct JobInfo1
    {
        public uint JobId;
        public nint PrinterName;
        public nint MachineName;
        public nint UserName;
        public nint Document;
        public nint Datatype;
        public nint StatusText;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SystemTime Submitted;
    }

    /// <summary>
    /// Follows PRINTER_INFO_2 field order; only Attributes and Status are read, for the preflight
    /// check.
    /// </summary>
    private struct PrinterInfo2
    {
        public nint ServerName;
        public nint PrinterName;
        public nint ShareName;
        public nint PortName;
        public nint DriverName;
        public nint Comment;
        public nint Location;
        public nint DevMode;
        public nint SepFile;
        public nint PrintProcessor;
        public nint Datatype;
        public nint Parameters;
        public nint SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }

    /// <summary>
    /// Has the same eight 16-bit fields as Win32 SYSTEMTIME, which gives JobInfo1 its full size.
    /// </summary>
    private struct SystemTime
    {
        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;
    }
}

/// <summary>
/// Cấu hình LAN: bật/tắt và mã ghép nối.
/// </summary>
public sealed class LanState
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults to an empty string, so a new state never holds a null code.
    /// </summary>
    public string Code { get; set; } = "";
}

/// <summary>Trạng thái LAN để hiển thị trong Agent và agent.status.</summary>
public sealed record LanStatus(
    bool Enabled,
    bool Listening,
    string Code,
    int Port,
    string[] Addresses,
    string[] PairUrls,
    bool Firewall,
    bool? PublicNetwork,
    string Error,
    bool FirewallPublic = false,
    bool FirewallBlocked = false,
    string? Program = null);
