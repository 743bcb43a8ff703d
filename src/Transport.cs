/*
 * Holds the contracts shared by label printing: a transport that either sends raw command bytes or
 * prints rendered pages through the driver, plus the per-item error codes, request route kinds and
 * token-check outcomes.
 */
using Microsoft.Extensions.Configuration;
using System.Drawing.Printing;

namespace PrintAgent;

public interface ILabelTransport
{
    /// <summary>
    /// Takes command bytes already built, such as the output of TsplPrinter.Commands, and can be
    /// cancelled.
    /// </summary>
    void SendRaw(LabelPrinterTarget target, byte[] data, string documentName,
        CancellationToken cancel);

    /// <summary>
    /// Prints the rendered page images through the driver; the spooling callback is handed to the
    /// implementation.
    /// </summary>
    void PrintDriver(LabelPrinterTarget target, IReadOnlyList<byte[]> pages, LabelPrintRequest request,
        string documentName, Action spooling);
}

/// <summary>
/// Error code strings attached to label failures; TsplPrinter reports every connection or settings
/// failure as PrinterUnavailable.
/// </summary>
public static class LabelItemCode
{
    public const string NotSent = "NOT_SENT";
    public const string PrinterUnavailable = "PRINTER_UNAVAILABLE";
    public const string PrinterOffline = "PRINTER_OFFLINE";
    public const string PaperOut = "PAPER_OUT";
    public const string PrinterAttention = "PRINTER_ATTENTION";
    public const string PrinterError = "PRINTER_ERROR";
    public const string SpoolPaused = "SPOOL_PAUSED";
    public const string SpoolTimeout = "SPOOL_TIMEOUT";
    public const string ConnectionLost = "CONNECTION_LOST";
    public const string AgentRestart = "AGENT_RESTART";
    public const string HeldAfterRestart = "HELD_AFTER_RESTART";
    public const string Cancelled = "CANCELLED";
    public const string CancelledInFlight = "CANCELLED_IN_FLIGHT";
    public const string PageInvalid = "PAGE_INVALID";
    public const string Storage = "STORAGE";
}

public enum LanRoute
{
    Public, Claim, Device, TokenOnly, LegacyPairPage, Admin, Denied,
}

public enum TokenCheck { Ok, Missing, Malformed, Unknown, Expired }
