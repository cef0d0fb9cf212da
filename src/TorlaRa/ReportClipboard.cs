/*
 * Builds a clipboard object that holds report rows as both an HTML table and tab-separated text,
 * using only the columns whose keys were selected. Column order always follows the Columns array
 * rather than the order of the selection. A header row comes first, followed by one row per report
 * row. The HTML is wrapped in the clipboard HTML format, whose header records byte offsets into
 * the payload.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Windows;
using TorlaRa.Core;

namespace TorlaRa;

internal static class ReportClipboard
{
    /// <summary>
    /// Create matches each entry by its key. Decimal hours are written with six decimals in the
    /// current culture.
    /// </summary>
    internal static readonly (string Key, string Header, Func<ReportRow, string> Value)[] Columns =
    [
        ("Date", "Date", r => r.DateLabel),
        ("Description", "Description", r => r.Description),
        ("ProjectClient", "Project · Client", r => r.ProjectLabel),
        ("Duration", "Duration", r => r.Duration),
        ("DecimalHours", "Decimal h", r => r.DecimalHours.ToString("N6", CultureInfo.CurrentCulture)),
        ("Amount", "Amount", r => r.AmountLabel),
        ("Billing", "Billing", r => r.BillingLabel)
    ];

    internal static DataObject Create(IReadOnlyList<ReportRow> rows, IEnumerable<string> selected)
    {
        var keys = selected.ToHashSet(StringComparer.Ordinal);
        // Unknown or repeated keys are dropped, so the columns come out in the same order as
        // Columns.
        var columns = Columns.Where(c => keys.Contains(c.Key)).ToArray();
        if (columns.Length == 0) throw new ArgumentException("Select at least one column to copy.");
        if (rows.Count == 0) throw new ArgumentException("There are no detailed entries to copy.");

        IEnumerable<string[]> lines = [columns.Select(c => c.Header).ToArray()];
        lines = lines.Concat(rows.Select(r => columns.Select(c => c.Value(r)).ToArray()));
        var html = new StringBuilder("<table style=\"border-collapse:collapse;font-family:Calibri,sans-serif;font-size:11pt\">");
        var text = new StringBuilder();
        // Only the first row, the header, gets th cells; later rows get td.
        var header = true;
        foreach (var cells in lines)
        {
            html.Append("<tr>");
            for (var i = 0; i < cells.Length; i++)
            {
                var cell = cells[i];
                var tag = header ? "th" : "td";
                html.Append('<').Append(tag).Append(" style=\"border:1px solid #cdd9e0;padding:4pt 6pt;text-align:left;white-space:pre-wrap\">")
                    .Append(WebUtility.HtmlEncode(cell).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "<br>"))
                    .Append("</").Append(tag).Append('>');
                if (i > 0) text.Append('\t');
                // A cell that holds a tab, CR, LF or quote is wrapped in quotes with inner quotes
                // doubled, so a"b becomes "a""b" and stays in one cell when pasted.
                text.Append(cell.IndexOfAny(['\t', '\r', '\n', '"']) >= 0 ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell);
            }
            html.Append("</tr>");
            text.Append("\r\n");
            header = false;
        }
        html.Append("</table>");
        // The header length is measured with zero placeholders; D10 pads every offset to ten
        // digits, so the real offsets give the same length.
        var headerLength = string.Format(CultureInfo.InvariantCulture, "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n", 0, 0, 0, 0).Length;
        // Offsets are UTF-8 byte counts, not character counts; start points just past the
        // StartFragment marker.
        var start = headerLength + Encoding.UTF8.GetByteCount("<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->");
        var tableEnd = start + Encoding.UTF8.GetByteCount(html.ToString());
        var end = tableEnd + Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>");
        var clip = new DataObject();
        clip.SetData(DataFormats.Html, string.Format(CultureInfo.InvariantCulture, "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n", headerLength, end, start, tableEnd)
            + "<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->" + html + "<!--EndFragment--></body></html>", false);
        clip.SetData(DataFormats.UnicodeText, text.ToString(), false);
        return clip;
    }
}
