/*
 * Writes a Report as an .xlsx workbook by building each OpenXML part with LINQ to XML and storing
 * it in a zip archive. Save writes the package to a uniquely named temporary file and then moves
 * it over the target path; the finally block deletes the temporary file if it is still there. The
 * workbook has an "Entries" sheet with one row per report row and an autofilter, and a "Daily
 * summary" sheet with one row per day. The summary sheet also shows one bar chart per calendar
 * month, all anchored through a single drawing part. The small helpers build cells, rows,
 * relationships, styles and chart XML, and Save chains them together.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace TorlaRa.Core;

public static class ExcelExport {
    /// <summary>
    /// These namespaces are, in order, SpreadsheetML main, relationship-id attributes, package
    /// relationship parts, DrawingML chart, DrawingML main and spreadsheet drawing anchors.
    /// </summary>
    private static readonly XNamespace _s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace _r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace _p = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace _c = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    private static readonly XNamespace _a = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace _d = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

    public static void Save(Report report, string path) {
        // The GUID suffix keeps concurrent saves from colliding, and the target file is only
        // replaced after the archive is fully written.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create)) {
            // GroupBy keeps first-occurrence order. The chart row ranges assume that the days of
            // each month are consecutive in report.Days, because the summary sheet lists the days
            // in that same order.
            var months = report.Days.GroupBy(d => (d.Day.Year, d.Day.Month)).ToArray();
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            var types = new XElement(ct + "Types",
                new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")));
            foreach (var (part, type) in new[]{("workbook.xml","sheet.main"),("worksheets/sheet1.xml","worksheet"),("worksheets/sheet2.xml","worksheet"),("styles.xml","styles")})
                types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/" + part), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml." + type + "+xml")));
            types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/drawings/drawing1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.drawing+xml")));
            // Each month group gets its own chart part, numbered from 1 to match the chart ids
            // used in the drawing loop.
            for (int i = 1; i <= months.Length; i++) types.Add(new XElement(ct + "Override", new XAttribute("PartName", $"/xl/charts/chart{i}.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.drawingml.chart+xml")));
            Write(zip, "[Content_Types].xml", types);
            Write(zip, "_rels/.rels", new XElement(_p + "Relationships", Rel("rId1", "officeDocument", "xl/workbook.xml")));
            Write(zip, "xl/workbook.xml", new XElement(_s + "workbook", new XAttribute(XNamespace.Xmlns + "r", _r), new XElement(_s + "sheets", Sheet("Entries", 1), Sheet("Daily summary", 2))));
            Write(zip, "xl/_rels/workbook.xml.rels", new XElement(_p + "Relationships", Rel("rId1","worksheet","worksheets/sheet1.xml"), Rel("rId2","worksheet","worksheets/sheet2.xml"), Rel("rId3","styles","styles.xml")));
            Write(zip, "xl/styles.xml", Styles());

            var entries = new XElement(_s + "sheetData");
            entries.Add(Row(1, Text(report.Title)));
            // Style 2 shows a fraction of a day as elapsed time, and style 3 shows six decimals.
            // For example, 5400 seconds is written as 0.0625 (shown as 1:30:00) and as 1.5 hours.
            entries.Add(Row(2, Text(report.RangeLabel), Text("Total"), Number(report.Seconds/86400m, 2), Number(report.Seconds/3600m, 3)));
            // The 13 headers fill columns A through M in bold (style 1). This matches the
            // autofilter range and the 13 column widths.
            entries.Add(Row(4, new[]{"Date","Client","Project","Description","Start","End","Duration (h:mm:ss)","Decimal hours","Currency","Hourly rate","Amount","Billable","Invoiced"}.Select(t => Text(t, 1)).ToArray()));
            int r = 5;
            // Data starts at row 5, directly under the header, so it sits below the frozen pane.
            // Start and end times are written as text with their UTC offset, not as date values.
            foreach (var row in report.Rows) entries.Add(Row(r++, Text(row.DateLabel), Text(row.Entry.ClientName), Text(row.Entry.ProjectName), Text(row.Description), Text(row.Start.ToString("yyyy-MM-dd HH:mm:ss zzz")), Text(row.End.ToString("yyyy-MM-dd HH:mm:ss zzz")), Number(row.Seconds/86400m, 2), Number(row.DecimalHours, 3), Text(row.Entry.Currency), Number(row.Entry.Rate, 4), Number(row.Amount, 4), Text(row.Entry.Billable?"Yes":"No"), Text(row.Entry.Invoiced?"Yes":"No")));
            Write(zip, "xl/worksheets/sheet1.xml", Worksheet(entries, [14,24,26,44,30,30,24,20,12,16,18,14,14], true));

            // Row 4 is left empty, and the header goes on row 5 so the day rows begin at row 6.
            // Worksheet freezes the pane at A6 and the chart loop starts firstRow at 6 to match.
            var summary = new XElement(_s + "sheetData", Row(1, Text(report.Title)), Row(2, Text(report.RangeLabel)), Row(3, Text("Total hours"), Number(report.Seconds/3600m, 3), Number(report.Seconds/86400m, 2)), Row(5, Text("Date", 1), Text("Decimal hours", 1), Text("Duration (h:mm:ss)", 1)));
            r = 6; foreach (var d in report.Days) summary.Add(Row(r++, Text(d.Day.ToString("yyyy-MM-dd")), Number(d.Hours,3), Number(d.Seconds/86400m,2)));
            var sheet2 = Worksheet(summary, [16,20,24], false);
            // The drawing element follows sheetData, as the worksheet schema order requires. Its
            // rId1 resolves through the sheet2 relationships part written just below.
            sheet2.Add(new XElement(_s + "drawing", new XAttribute(_r + "id", "rId1")));
            Write(zip, "xl/worksheets/sheet2.xml", sheet2);
            Write(zip, "xl/worksheets/_rels/sheet2.xml.rels", new XElement(_p + "Relationships", Rel("rId1", "drawing", "../drawings/drawing1.xml")));

            var drawing = new XElement(_d + "wsDr", new XAttribute(XNamespace.Xmlns + "a", _a));
            var rels = new XElement(_p + "Relationships");
            // firstRow tracks where each month's days begin on the summary sheet. It advances by
            // that month's day count after each chart.
            int firstRow = 6;
            for (int i = 0; i < months.Length; i++) {
                var ds = months[i].ToArray();
                int id = i + 1;
                Write(zip, $"xl/charts/chart{id}.xml", Chart(ds, firstRow, ds[0].Day.ToString("MMMM yyyy")));
                firstRow += ds.Length;
                rels.Add(Rel($"rId{id}", "chart", $"../charts/chart{id}.xml"));
                // The zero-based anchor spans columns 4 to 17 and a 16-row band per month. For
                // example, i = 1 covers rows 18 to 34, which leaves one row between charts. The
                // a:off and a:ext values are zero because the two-cell anchor sets the frame's
                // position.
                drawing.Add(new XElement(_d + "twoCellAnchor", Marker("from", 4, i * 17 + 1), Marker("to", 17, i * 17 + 17), new XElement(_d + "graphicFrame", new XAttribute("macro", ""), new XElement(_d + "nvGraphicFramePr", new XElement(_d + "cNvPr", new XAttribute("id", id), new XAttribute("name", $"Daily hours {id}")), new XElement(_d + "cNvGraphicFramePr")), new XElement(_d + "xfrm", new XElement(_a + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(_a + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0))), new XElement(_a + "graphic", new XElement(_a + "graphicData", new XAttribute("uri", _c.NamespaceName), new XElement(_c + "chart", new XAttribute(_r + "id", $"rId{id}"))))), new XElement(_d + "clientData")));
            }
            Write(zip, "xl/drawings/drawing1.xml", drawing);
            Write(zip, "xl/drawings/_rels/drawing1.xml.rels", rels);
        }
        // The using block has already disposed the archive, so the zip is complete before it
        // replaces any existing file at path.
        File.Move(temp, path, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// This is an inline string cell, so the workbook needs no shared-strings part. Runes outside
    /// the BMP are kept, and BMP runes are kept only if they are legal XML characters, so control
    /// characters are dropped instead of breaking the save. The xml:space="preserve" attribute
    /// keeps leading and trailing spaces.
    /// </summary>
    private static XElement Text(string value, int style = 0) => new XElement(_s + "c", new XAttribute("t", "inlineStr"), new XAttribute("s", style), new XElement(_s + "is", new XElement(_s + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), string.Concat(value.EnumerateRunes().Where(r => r.Value >= 0x10000 || XmlConvert.IsXmlChar((char)r.Value)).Select(r => r.ToString())))));
    /// <summary>
    /// The invariant culture always writes "." as the decimal separator, for example 1234.5m
    /// becomes "1234.5", whatever the current locale.
    /// </summary>
    private static XElement Number(decimal value, int style) => new XElement(_s + "c", new XAttribute("s", style), new XElement(_s + "v", value.ToString(CultureInfo.InvariantCulture)));
    /// <summary>
    /// The cells passed in are changed in place to receive their A1-style references, for example
    /// the third cell in row 5 becomes "C5".
    /// </summary>
    private static XElement Row(int index, params XElement[] cells) { for (int c = 0; c < cells.Length; c++) cells[c].SetAttributeValue("r", Column(c) + index); return new XElement(_s + "row", new XAttribute("r", index), cells); }
    /// <summary>
    /// Maps 0 to 25 onto A to Z and 26 onto AA, 27 onto AB, and so on, which covers indexes 0
    /// through 51.
    /// </summary>
    private static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : "A" + (char)('A' + index - 26);
    /// <summary>
    /// The sheetId and relationship id use the same number, so sheet 1 matches rId1 and sheet 2
    /// matches rId2 in the workbook relationships.
    /// </summary>
    private static XElement Sheet(string name, int id) => new XElement(_s + "sheet", new XAttribute("name", name), new XAttribute("sheetId", id), new XAttribute(_r + "id", "rId" + id));
    private static XElement Rel(string id, string type, string target) => new XElement(_p + "Relationship", new XAttribute("Id", id), new XAttribute("Type", _r.NamespaceName + "/" + type), new XAttribute("Target", target));
    private static void Write(ZipArchive zip, string name, XElement xml) { using var stream = zip.CreateEntry(name).Open(); new XDocument(new XDeclaration("1.0", "utf-8", "yes"), xml).Save(stream); }

    /// <summary>
    /// The entries sheet (filter true) freezes the four rows above A5, and the summary sheet
    /// freezes the five rows above A6. The autofilter ends at the last row's number: with 10 report
    /// rows the last row is 14, giving A4:M14, and with none it is A4:M4. A null filter element is
    /// simply not added.
    /// </summary>
    private static XElement Worksheet(XElement rows, double[] widths, bool filter) => new XElement(_s + "worksheet", new XAttribute(XNamespace.Xmlns + "r", _r), new XElement(_s + "sheetViews", new XElement(_s + "sheetView", new XAttribute("workbookViewId", 0), new XElement(_s + "pane", new XAttribute("ySplit", filter?4:5), new XAttribute("topLeftCell", filter?"A5":"A6"), new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")))), new XElement(_s + "cols", widths.Select((w, i) => new XElement(_s + "col", new XAttribute("min", i + 1), new XAttribute("max", i + 1), new XAttribute("width", w), new XAttribute("customWidth", 1)))), rows, filter ? new XElement(_s + "autoFilter", new XAttribute("ref", $"A4:M{Math.Max(4, rows.Elements().Last().Attribute("r") is { } last ? int.Parse(last.Value) : 4)}")) : null);

    /// <summary>
    /// The order of the cellXfs entries defines the style indexes used by Text and Number. 0 is
    /// default, 1 is bold, 2 is [h]:mm:ss, 3 is 0.000000 and 4 is #,##0.00. The custom number
    /// formats start at 164.
    /// </summary>
    private static XElement Styles() => new XElement(_s + "styleSheet", new XElement(_s + "numFmts", new XAttribute("count", 3), new XElement(_s + "numFmt", new XAttribute("numFmtId", 164), new XAttribute("formatCode", "[h]:mm:ss")), new XElement(_s + "numFmt", new XAttribute("numFmtId", 165), new XAttribute("formatCode", "0.000000")), new XElement(_s + "numFmt", new XAttribute("numFmtId", 166), new XAttribute("formatCode", "#,##0.00"))), new XElement(_s + "fonts", new XAttribute("count", 2), new XElement(_s + "font", new XElement(_s + "sz", new XAttribute("val", 11)), new XElement(_s + "name", new XAttribute("val", "Calibri"))), new XElement(_s + "font", new XElement(_s + "b"), new XElement(_s + "sz", new XAttribute("val", 11)), new XElement(_s + "name", new XAttribute("val", "Calibri")))), new XElement(_s + "fills", new XAttribute("count", 2), new XElement(_s + "fill", new XElement(_s + "patternFill", new XAttribute("patternType", "none"))), new XElement(_s + "fill", new XElement(_s + "patternFill", new XAttribute("patternType", "gray125")))), new XElement(_s + "borders", new XAttribute("count", 1), new XElement(_s + "border", new XElement(_s+"left"), new XElement(_s+"right"), new XElement(_s+"top"), new XElement(_s+"bottom"), new XElement(_s+"diagonal"))), new XElement(_s + "cellStyleXfs", new XAttribute("count", 1), Xf(0,0)), new XElement(_s + "cellXfs", new XAttribute("count", 5), Xf(0,0), Xf(0,1), Xf(164,0), Xf(165,0), Xf(166,0)), new XElement(_s + "cellStyles", new XAttribute("count", 1), new XElement(_s + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));
    private static XElement Xf(int number, int font) => new XElement(_s+"xf", new XAttribute("numFmtId", number), new XAttribute("fontId", font), new XAttribute("fillId", 0), new XAttribute("borderId", 0));
    private static XElement Marker(string name, int column, int row) => new XElement(_d+name, new XElement(_d+"col", column), new XElement(_d+"colOff", 0), new XElement(_d+"row", row), new XElement(_d+"rowOff", 0));
    private static XElement Val(string name, object value) => new XElement(_c + name, new XAttribute("val", value));
    /// <summary>
    /// The series reads day labels from column A and hours from column B of the summary sheet. For
    /// example, row 6 with 30 days gives $A$6:$A$35 and $B$6:$B$35. The cached points let the chart
    /// draw before the formulas are recalculated. Axis ids 100 and 200 link the category and value
    /// axes to each other.
    /// </summary>
    private static XElement Chart(DailyHours[] days, int row, string title) {
        var series = new XElement(_c+"ser", Val("idx",0), Val("order",0), new XElement(_c+"tx", new XElement(_c+"v","Hours worked")), new XElement(_c+"spPr", new XElement(_a+"solidFill", new XElement(_a+"srgbClr", new XAttribute("val","009F9A")))), new XElement(_c+"cat", new XElement(_c+"strRef", new XElement(_c+"f", $"'Daily summary'!$A${row}:$A${row+days.Length-1}"), new XElement(_c+"strCache", Val("ptCount",days.Length), days.Select((d,i)=>new XElement(_c+"pt", new XAttribute("idx",i), new XElement(_c+"v", d.Day.ToString("yyyy-MM-dd"))))))), new XElement(_c+"val", new XElement(_c+"numRef", new XElement(_c+"f", $"'Daily summary'!$B${row}:$B${row+days.Length-1}"), new XElement(_c+"numCache", new XElement(_c+"formatCode","0.00"), Val("ptCount",days.Length), days.Select((d,i)=>new XElement(_c+"pt", new XAttribute("idx",i), new XElement(_c+"v", d.Hours.ToString(CultureInfo.InvariantCulture))))))));
        return new XElement(_c+"chartSpace", new XAttribute(XNamespace.Xmlns+"c",_c), new XAttribute(XNamespace.Xmlns+"a",_a), Val("lang","en-US"), new XElement(_c+"chart", new XElement(_c+"title", new XElement(_c+"tx", new XElement(_c+"rich", new XElement(_a+"bodyPr"), new XElement(_a+"lstStyle"), new XElement(_a+"p", new XElement(_a+"r", new XElement(_a+"t", title+" — hours worked"))))), Val("overlay",0)), new XElement(_c+"plotArea", new XElement(_c+"layout"), new XElement(_c+"barChart", Val("barDir","col"), Val("grouping","clustered"), series, Val("gapWidth",45), Val("axId",100), Val("axId",200)), new XElement(_c+"catAx", Val("axId",100), new XElement(_c+"scaling", Val("orientation","minMax")), Val("axPos","b"), Val("tickLblPos","nextTo"), Val("crossAx",200), Val("crosses","autoZero"), Val("auto",1), Val("lblAlgn","ctr"), Val("lblOffset",100)), new XElement(_c+"valAx", Val("axId",200), new XElement(_c+"scaling", Val("orientation","minMax"), Val("min",0)), Val("axPos","l"), new XElement(_c+"majorGridlines"), new XElement(_c+"numFmt", new XAttribute("formatCode","0.0\" h\""), new XAttribute("sourceLinked","0")), Val("tickLblPos","nextTo"), Val("crossAx",100), Val("crosses","autoZero"), Val("crossBetween","between"))), Val("plotVisOnly",1), Val("dispBlanksAs","zero")));
    }
}
