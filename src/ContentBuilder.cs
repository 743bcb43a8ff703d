/*
 * Checks a bill print job for supported paper sizes, offsets and list sizes. It then walks the
 * visible blocks in order and turns each into text, image or divider lines, filling {field}
 * placeholders from the bill's fields. Build relies on Validate having returned null, because it
 * reads the lists without null checks. Unknown and hidden blocks are skipped.
 */
using System.Text.RegularExpressions;
namespace PrintAgent;

/// <summary>
/// Interprets blocks_json into printable lines.
/// </summary>
public static class ContentBuilder
{
    private static readonly HashSet<string> Types = new(StringComparer.OrdinalIgnoreCase)
        { "logo","store-info","title","info-lines","time-table","items-table","totals","free-text",
          "qr-transfer","barcode","divider","signature","footer" };

    public static string? Validate(BillRequest b)
    {
        if (b.Version is < 0 or > 1) return "Unsupported print job version";
        if (b.BlocksJson?.Blocks is null) return "blocksJson.blocks is required";
        if (b.Fields is null || b.Items is null || b.Times is null || b.Totals is null)
            return "fields and data lists cannot be null";
        var label = LabelRenderer.IsSize(b.BlocksJson.PaperSize);
        if (!label && !new[] { "58mm", "80mm", "A4", "A5" }.Contains(b.BlocksJson.PaperSize, StringComparer.OrdinalIgnoreCase))
            return "Unsupported paperSize";
        // A job typed label must use a label paper size; other jobs may use either kind.
        if (string.Equals(b.DocumentType, "label", StringComparison.OrdinalIgnoreCase) && !label)
            return "Unsupported label paperSize";
        // The IsFinite checks catch NaN, which the Abs comparisons let through.
        if (Math.Abs(b.LabelOffsetXMm) > 5 || Math.Abs(b.LabelOffsetYMm) > 5
            || !double.IsFinite(b.LabelOffsetXMm) || !double.IsFinite(b.LabelOffsetYMm))
            return "Label offset must be within ±5 mm";
        if (b.BlocksJson.Blocks.Count > 200 || b.Items.Count > 1000 || b.Times.Count > 1000 || b.Totals.Count > 200)
            return "Too many blocks or rows";
        if (b.BlocksJson.Blocks.Any(x => x is null || x.Type is null || x.Align is null || !float.IsFinite(x.FontSize)))
            return "Invalid block";
        return null;
    }

    public static List<Line> Build(BillRequest bill)
    {
        var result = new List<Line>();
        // A case-insensitive copy, so {Table} and {table} find the same field.
        var fields = new Dictionary<string, string>(bill.Fields, StringComparer.OrdinalIgnoreCase);
        foreach (var b in bill.BlocksJson.Blocks)
        {
            if (!b.Visible || !Types.Contains(b.Type)) continue;
            var t = b.Type.ToLowerInvariant();

            switch (t)
            {
                case "divider":
                    result.Add(new Line("divider", "", b)); continue;
                case "logo":
                    if (string.IsNullOrWhiteSpace(bill.LogoBase64)) continue;
                    result.Add(new Line("image", bill.LogoBase64, b)); continue;
                case "qr-transfer":
                    if (string.IsNullOrWhiteSpace(bill.QrBase64)) continue;
                    result.Add(new Line("image", bill.QrBase64, b));
                    continue;
                case "barcode":
                    if (string.IsNullOrWhiteSpace(bill.BarcodeBase64)) continue;
                    result.Add(new Line("image", bill.BarcodeBase64, b)); continue;
                case "items-table":
                    foreach (var i in bill.Items) AddItem(i, b, 0); continue;
                case "time-table":
                    foreach (var ti in bill.Times)
                        AddText($"{ti.Room} {ti.Start} - {ti.End} {ti.Duration}  {Money(ti.Price)}  {Money(ti.Amount)}", b);
                    continue;
                case "totals":
                    // In separate tax mode, a total labelled VAT is replaced by the SeparateTaxes
                    // rows when there are any. All other totals print as they are.
                    foreach (var tot in bill.Totals.SelectMany(t =>
                        b.TaxMode == "separate" && t.Label == "VAT" && bill.SeparateTaxes?.Count > 0
                            ? bill.SeparateTaxes : new List<Total> { t }))
                        AddText(tot.Label + ": " + Money(tot.Amount),
                            tot.Emphasis ? new Block { FontSize = b.FontSize, Align = b.Align, Bold = true, Italic = b.Italic, Underline = b.Underline } : b);
                    continue;
                case "title":
                    // With no content, the title falls back to one of two fixed texts, chosen by
                    // whether the bill is paid.
                    AddText(string.IsNullOrWhiteSpace(b.Content)
                        ? (bill.Paid ? "HOÁ ĐƠN BÁN HÀNG" : "PHIẾU TẠM TÍNH")
                        : Fill(b.Content), b); continue;
                case "info-lines":
                    AddText(FillLines(b.Content), b); continue;
                default:
                    AddText(Fill(b.Content), b); continue;
            }

            // vi-VN uses a dot for thousands and a comma for decimals. Trimming the zeros and then
            // the comma turns 12500.50 into "12.500,5" and 100 into "100".
            static string Money(decimal n) => n.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("vi-VN")).TrimEnd('0').TrimEnd(',');
            // Each {name} becomes its field value, or nothing when the field is missing.
            string Fill(string? s) => Regex.Replace(s ?? "", @"\{([^{}]+)\}",
                m => fields.TryGetValue(m.Groups[1].Value, out var v) ? v : "");
            // Drops a line when every placeholder in it is missing or blank, and keeps lines with
            // no placeholders. For example, "Table: {table}\nGuest: {guest}" with only table=5
            // prints "Table: 5".
            string FillLines(string? content) =>
                string.Join("\n", (content ?? "").Split('\n')
                    .Where(l =>
                    {
                        var tokens = Regex.Matches(l, @"\{([A-Za-z0-9_.]+)\}");
                        return tokens.Count == 0 || tokens.Cast<Match>().Any(m => fields.TryGetValue(m.Groups[1].Value, out var v) && !string.IsNullOrWhiteSpace(v));
                    })
                    .Select(Fill));
            void AddText(string text, Block b)
            {
                // Lines are kept unless the block hides empty text and this text is blank.
                if (!b.HideWhenEmpty || !string.IsNullOrWhiteSpace(text)) result.Add(new Line("text", text, b));
            }
            void AddItem(Item item, Block b, int depth)
            {
                // Items nested deeper than eight levels are dropped, which also bounds the
                // recursion.
                if (depth > 8) return;
                var indent = new string(' ', depth * 2);
                var q = item.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                // A child with zero quantity, price and amount prints as a "+ name" modifier line
                // without prices.
                if (depth > 0 && item.Quantity == 0 && item.Price == 0 && item.Amount == 0)
                {
                    AddText(indent + "+ " + item.Name, b);
                    return;
                }
                // For example, quantity 2, price 15000, 10% off and amount 27000 give "x2 × 15.000
                // (-10%) = 27.000".
                var priced = "x" + q + " × " + Money(item.Price)
                    + (item.DiscountPercent != 0 ? " (-" + item.DiscountPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%)" : "")
                    + " = " + Money(item.Amount);
                // kitchen prints only the name and quantity, twoLine moves the prices to a second
                // line, and any other layout keeps both on one line.
                if (b.Layout == "kitchen") AddText(indent + item.Name + "  x" + q, b);
                else if (b.Layout == "twoLine") { AddText(indent + item.Name, b); AddText(indent + "  " + priced, b); }
                else AddText(indent + item.Name + "  " + priced, b);
                if (!string.IsNullOrWhiteSpace(item.Note)) AddText(indent + "  " + item.Note, b);
                foreach (var child in item.Children ?? new List<Item>()) AddItem(child, b, depth + 1);
            }
        }
        return result;
    }

}
