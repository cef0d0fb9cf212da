/*
 * Checks ReportBuilder on hand-made TimeEntry values: splitting at local midnight, filters, range
 * limits and totals. Also covers TimeFormat.ParseLocal around daylight-saving changes, the
 * workbook written by ExcelExport, and UserStorage.Validate on a database path. Entry bills USD
 * 100 an hour and builds the client, project and description names from its IDs.
 */
using System.IO.Compression;
using System.Xml.Linq;
using TorlaRa.Core;

namespace TorlaRa.Tests;

public class ReportTests
{
    static TimeEntry Entry(long id, long client, long project, DateTimeOffset start, DateTimeOffset? end, bool billable = true, bool invoiced = false) =>
        new(id, project, client, "Project " + project, "Client " + client, "Work " + id, start, end, 100, "USD", billable, invoiced);

    [Fact]
    public void OvernightEntryIsSplitAtMidnight()
    {
        var entries = new[] { Entry(1, 1, 1, Fixture.Utc(2, 22), Fixture.Utc(3, 2)), Entry(2, 1, 1, Fixture.Utc(3, 9), null) };
        // The range is 2 to 4 March in UTC. The 22:00–02:00 entry becomes two rows of 7200 s, and
        // the open entry (end null) adds no row.
        var report = ReportBuilder.Build(entries, new(2026, 3, 2), new(2026, 3, 4), "Week", zone: TimeZoneInfo.Utc);

        Assert.Equal(new[] { (new DateOnly(2026, 3, 2), 7200L), (new DateOnly(2026, 3, 3), 7200L) }, report.Rows.Select(r => (r.Day, r.Seconds)));
        // Days lists every date in the range, including 4 March with 0 s.
        Assert.Equal(new[] { 7200L, 7200L, 0L }, report.Days.Select(d => d.Seconds));
        // 4 h at USD 100 gives USD 400.00.
        Assert.Equal(("04:00:00", "USD 400.00"), (report.Duration, report.AmountLabel));
        // At UTC+1 the entry runs 23:00–03:00 local, so only one hour, 3600 s, falls on 2 March;
        // the open entry is again excluded.
        Assert.Equal(3600, ReportBuilder.Build(entries, new(2026, 3, 2), new(2026, 3, 2), "Edge", zone: TimeZoneInfo.CreateCustomTimeZone("UTC+1", TimeSpan.FromHours(1), "UTC+1", "UTC+1")).Seconds);
    }

    [Fact]
    public void FiltersPickClientProjectAndUnbilledWork()
    {
        var entries = new[]
        {
            Entry(1, 1, 1, Fixture.Utc(2, 9), Fixture.Utc(2, 10)),
            Entry(2, 1, 2, Fixture.Utc(2, 10), Fixture.Utc(2, 11), invoiced: true),
            Entry(3, 2, 3, Fixture.Utc(2, 11), Fixture.Utc(2, 12), billable: false),
        };
        // Builds a one-day UTC report with the given filters and returns the IDs of its rows.
        long[] Ids(long? client = null, long? project = null, bool unbilled = false) =>
            ReportBuilder.Build(entries, new(2026, 3, 2), new(2026, 3, 2), "Filter", client, project, unbilled, TimeZoneInfo.Utc).Rows.Select(r => r.Entry.Id).ToArray();

        Assert.Equal(new long[] { 1, 2, 3 }, Ids());
        Assert.Equal(new long[] { 1, 2 }, Ids(client: 1));
        Assert.Equal(new long[] { 2 }, Ids(project: 2));
        // Entry 2 is already invoiced and entry 3 is non-billable, so only entry 1 counts as
        // unbilled.
        Assert.Equal(new long[] { 1 }, Ids(unbilled: true));
        // Client 2 owns only project 3, so pairing it with project 1 matches nothing.
        Assert.Empty(Ids(client: 2, project: 1));
    }

    [Fact]
    public void ReversedOrTooLongRangeIsRefused()
    {
        Assert.Equal("Choose a range in order, up to ten years long.", Assert.Throws<ArgumentException>(() => ReportBuilder.Build([], new(2026, 3, 2), new(2026, 3, 1), "Reversed")).Message);
        // 1 January 2016 to 10 January 2026 is a few days over ten years.
        Assert.Throws<ArgumentException>(() => ReportBuilder.Build([], new(2016, 1, 1), new(2026, 1, 10), "Too long"));
    }

    [Fact]
    public void ParseLocalRefusesTimesInAClockChange()
    {
        // A zone at UTC with a one-hour summer shift that starts on the last Sunday of March at
        // 01:00 and ends on the last Sunday of October at 02:00.
        var zone = TimeZoneInfo.CreateCustomTimeZone("Test", TimeSpan.Zero, "Test", "Test", "Test Summer",
        [
            TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 1, 0, 0), 3, 5, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 10, 5, DayOfWeek.Sunday))
        ]);

        // On 29 March 2026 the clock jumps from 01:00 to 02:00, so 01:30 does not exist.
        Assert.StartsWith("This time falls within a daylight-saving clock change.", Assert.Throws<ArgumentException>(() => TimeFormat.ParseLocal(new DateTime(2026, 3, 29), "01:30", zone: zone)).Message);
        // On 25 October 2026 the hour 01:00–02:00 occurs twice, so 01:30 is ambiguous and is also
        // refused.
        Assert.Throws<ArgumentException>(() => TimeFormat.ParseLocal(new DateTime(2026, 10, 25), "01:30", zone: zone));
        var unchanged = new DateTimeOffset(2026, 10, 25, 1, 30, 0, TimeSpan.FromHours(1));
        // When the third argument is already 01:30 at +01:00 and the text names that same time,
        // the ambiguity is settled by returning that value.
        Assert.Equal(unchanged, TimeFormat.ParseLocal(new DateTime(2026, 10, 25), "01:30:00", unchanged, zone));
        // In July the summer offset +01:00 applies, and the seconds are kept.
        Assert.Equal(new DateTimeOffset(2026, 7, 1, 9, 30, 15, TimeSpan.FromHours(1)), TimeFormat.ParseLocal(new DateTime(2026, 7, 1), "09:30:15", zone: zone));
        Assert.StartsWith("Enter a time such as", Assert.Throws<ArgumentException>(() => TimeFormat.ParseLocal(new DateTime(2026, 7, 1), "half past", zone: zone)).Message);
    }

    [Fact]
    public void ExcelWorkbookHasItsPartsAndOneRowPerReportRow()
    {
        var entries = new[] { Entry(1, 1, 1, Fixture.Utc(2, 9), Fixture.Utc(2, 10)), Entry(2, 1, 1, Fixture.Utc(31, 22), new DateTimeOffset(2026, 4, 1, 1, 0, 0, TimeSpan.Zero)) };
        // The second entry crosses into April, so the report has three rows: 2 March, 31 March and
        // 1 April. The angle brackets in the title check that it survives XML escaping.
        var report = ReportBuilder.Build(entries, new(2026, 3, 1), new(2026, 4, 30), "Northwind <Q1>", zone: TimeZoneInfo.Utc);
        var path = Path.Combine(Fixture.NewFolder(), "report.xlsx");

        ExcelExport.Save(report, path);
        using var zip = ZipFile.OpenRead(path);
        Assert.Equal(new[] { "[Content_Types].xml", "_rels/.rels", "xl/_rels/workbook.xml.rels", "xl/charts/chart1.xml", "xl/charts/chart2.xml",
            "xl/drawings/_rels/drawing1.xml.rels", "xl/drawings/drawing1.xml", "xl/styles.xml", "xl/workbook.xml",
            "xl/worksheets/_rels/sheet2.xml.rels", "xl/worksheets/sheet1.xml", "xl/worksheets/sheet2.xml" }, zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        XElement Sheet(string name) { using var stream = zip.GetEntry(name)!.Open(); return XElement.Load(stream); }
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Rows numbered 5 and up in the first sheet hold the entry rows, one per report row.
        var rows = Sheet("xl/worksheets/sheet1.xml").Descendants(s + "row").Where(r => (int)r.Attribute("r")! >= 5).ToArray();
        Assert.Equal(report.Rows.Count, rows.Length);
        Assert.Equal("Northwind <Q1>", Sheet("xl/worksheets/sheet1.xml").Descendants(s + "t").First().Value);
        // After the 2 March row, the split entry's two rows each begin with their date.
        Assert.Equal(new[] { "2026-03-31", "2026-04-01" }, rows.Skip(1).Select(r => r.Descendants(s + "t").First().Value));
        // From row 6 on, the second sheet has one row per report day, 61 for March and April.
        Assert.Equal(report.Days.Count, Sheet("xl/worksheets/sheet2.xml").Descendants(s + "row").Count(r => (int)r.Attribute("r")! >= 6));
    }

    [Fact]
    public void ValidateChecksTheDatabasePath()
    {
        var folder = Path.Combine(Fixture.NewFolder(), "TorlaRa");
        var path = Path.Combine(folder, "torlara.sqlite");

        // Read-only validation fails when neither the folder nor the file exists.
        Assert.ThrowsAny<IOException>(() => UserStorage.Validate(path, readOnly: true));
        UserStorage.Validate(path);
        // Writable validation accepts the missing file and leaves the folder in place but empty,
        // so nothing is left behind.
        Assert.Empty(Directory.GetFileSystemEntries(folder));
        new Store(path);
        // Once Store has created the database, read-only validation passes.
        UserStorage.Validate(path, readOnly: true);
    }
}
