/*
 * Polls one print job until it leaves the queue or is flagged Printed or Complete. Otherwise it
 * deletes the job and throws LabelUnknownException. Query, delete, clock and sleep are passed in,
 * so the loop keeps only its start time and when the current problem began. These job-status bits
 * are separate from PrinterPreflight's printer-status bits, so the same name can have a different
 * value.
 */
namespace PrintAgent;

public readonly record struct SpoolJobState(bool Exists, uint Status);
public sealed record SpoolWatchOptions(TimeSpan Timeout, TimeSpan ProblemGrace, TimeSpan Poll)
{
    /// <summary>
    /// Defaults: give up after 90 s, tolerate a problem for 8 s, poll every 250 ms.
    /// </summary>
    public static readonly SpoolWatchOptions Default = new(TimeSpan.FromSeconds(90), TimeSpan.FromSeconds(8), TimeSpan.FromMilliseconds(250));
}

/// <summary>Theo dõi lệnh đang rời hàng đợi Windows để server biết phân biệt XOÁ CHẮC CHẮN và KHÔNG RÕ.</summary>
public static class SpoolWatch
{
    public const uint Paused = 0x00000001, Error = 0x00000002, Deleting = 0x00000004, Spooling = 0x00000008, Printing = 0x00000010, Offline = 0x00000020;
    public const uint PaperOut = 0x00000040, Printed = 0x00000080, Deleted = 0x00000100, BlockedDevq = 0x00000200, UserIntervention = 0x00000400, Restart = 0x00000800, Complete = 0x00001000;
    /// <summary>
    /// Only these bits count as a problem; Spooling, Printing, Deleting and the rest just keep the
    /// loop polling.
    /// </summary>
    public const uint Problem = Paused | Error | Offline | PaperOut | BlockedDevq | UserIntervention;

    public static void Wait(Func<SpoolJobState> query, Action delete, Func<DateTime> clock, Action<TimeSpan> sleep, SpoolWatchOptions options, CancellationToken cancel)
    {
        var started = clock();
        // Set on the first poll that shows a problem and reset by any clean poll, so ProblemGrace
        // must pass without a break. Example: Offline at 10 s and still at 18 s deletes the job.
        DateTime? problemSince = null;
        while (true)
        {
            var state = query();
            // This check comes before the problem, cancel and timeout checks, so a finished job
            // always returns normally.
            if (!state.Exists || (state.Status & (Printed | Complete)) != 0) return;
            var now = clock();
            uint problem = state.Status & Problem;
            if (problem != 0)
            {
                problemSince ??= now; // lỗi tạm thời được chờ thêm ProblemGrace trước khi xoá lệnh
                if (now - problemSince.Value >= options.ProblemGrace) { TryDelete(delete); throw Unknown(problem); }
            }
            else problemSince = null;
            if (cancel.IsCancellationRequested) { TryDelete(delete); throw new LabelUnknownException(LabelItemCode.CancelledInFlight, "Đã huỷ khi tem đang ở hàng đợi máy in (đã xoá lệnh khỏi hàng đợi Windows); không rõ máy đã in tem này chưa"); }
            if (now - started >= options.Timeout)
            {
                TryDelete(delete);
                throw new LabelUnknownException(LabelItemCode.SpoolTimeout, $"Máy in không nhận lệnh sau {(int)options.Timeout.TotalSeconds} giây (đã xoá lệnh khỏi hàng đợi Windows để không tự in khi cắm lại)");
            }
            sleep(options.Poll);
        }
    }
    /// <summary>
    /// Delete errors are swallowed, so the caller always sees the LabelUnknownException.
    /// </summary>
    private static void TryDelete(Action delete) { try { delete(); } catch (Exception) { } }

    /// <summary>
    /// When several bits are set, the first match wins in this order: PaperOut, Offline,
    /// UserIntervention, Paused; Error or BlockedDevq alone gives PRINTER_ERROR.
    /// </summary>
    private static LabelUnknownException Unknown(uint problem)
    {
        const string del = "Máy in mất kết nối giữa chừng (rút cáp USB/tắt máy?) — đã xoá lệnh khỏi hàng đợi Windows để máy không tự in khi cắm lại";
        if ((problem & PaperOut) != 0) return new(LabelItemCode.PaperOut, "Máy in báo hết giấy/tem giữa chừng — đã xoá lệnh khỏi hàng đợi Windows để máy không tự in khi cắm lại");
        if ((problem & Offline) != 0) return new(LabelItemCode.PrinterOffline, del);
        if ((problem & UserIntervention) != 0) return new(LabelItemCode.PrinterAttention, "Máy in cần xử lý (kẹt giấy, mở nắp?) — đã xoá lệnh khỏi hàng đợi Windows để máy không tự in khi cắm lại");
        if ((problem & Paused) != 0) return new(LabelItemCode.SpoolPaused, "Lệnh in bị tạm dừng trong hàng đợi Windows — đã xoá lệnh khỏi hàng đợi Windows để máy không tự in khi cắm lại");
        return new(LabelItemCode.PrinterError, "Máy in báo lỗi khi đang in (rút cáp/tắt máy?) — đã xoá lệnh khỏi hàng đợi Windows để máy không tự in khi cắm lại");
    }
}
