/*
 * Turns a printer's attribute and status words into a NotPrintedException saying why printing
 * should not start, or null when nothing blocks it; the caller decides whether to throw.
 */
namespace PrintAgent;

/// <summary>Kiểm tra trạng thái máy in trước khi mở job để không đẩy lệnh vào hàng đợi Windows.</summary>
public static class PrinterPreflight
{
    public const uint Paused = 0x00000001;
    public const uint Error = 0x00000002;
    public const uint PendingDeletion = 0x00000004;
    public const uint PaperJam = 0x00000008;
    public const uint PaperOut = 0x00000010;
    public const uint PaperProblem = 0x00000040;
    public const uint Offline = 0x00000080;
    public const uint NotAvailable = 0x00001000;
    public const uint UserIntervention = 0x00100000;
    public const uint DoorOpen = 0x00400000;
    /// <summary>
    /// This bit belongs to the attributes word, not the status word.
    /// </summary>
    public const uint AttributeWorkOffline = 0x00000400;

    /// <summary>
    /// Checks run in a fixed order and the first hit wins: work-offline attribute, offline, paper,
    /// attention, paused, then error. Example: Paused together with PaperOut returns PAPER_OUT.
    /// </summary>
    public static NotPrintedException? Check(string printer, uint attributes, uint status)
    {
        if ((attributes & AttributeWorkOffline) != 0)
            return new NotPrintedException("Máy in \"" + printer + "\" đang bật \"Dùng máy in ngoại tuyến\" trong Windows", code: LabelItemCode.PrinterOffline);
        if ((status & (Offline | NotAvailable)) != 0)
            return new NotPrintedException("Máy in \"" + printer + "\" đang ngoại tuyến (cáp USB/nguồn?)", code: LabelItemCode.PrinterOffline);
        if ((status & (PaperOut | PaperProblem)) != 0)
            return new NotPrintedException("Máy in \"" + printer + "\" báo hết giấy/tem", code: LabelItemCode.PaperOut);
        if ((status & (UserIntervention | PaperJam | DoorOpen)) != 0)
            return new NotPrintedException("Máy in \"" + printer + "\" cần xử lý (kẹt giấy/mở nắp)", code: LabelItemCode.PrinterAttention);
        if ((status & Paused) != 0)
            return new NotPrintedException("Hàng đợi máy in \"" + printer + "\" đang tạm dừng trong Windows", code: LabelItemCode.SpoolPaused);
        if ((status & (Error | PendingDeletion)) != 0)
            return new NotPrintedException("Máy in \"" + printer + "\" đang báo lỗi", code: LabelItemCode.PrinterError);
        return null;
    }
}
