/*
 * Defines the immutable records for clients, projects, time entries and reports, plus the time
 * formatting and parsing helpers they share. A ReportRow wraps a TimeEntry but carries its own
 * day, start and end, so its duration and amount come from that span rather than from the entry's.
 * Report totals are computed on each access from its rows, and every duration label goes through
 * TimeFormat.Duration.
 */
namespace TorlaRa.Core;

public sealed record Client(long Id, string Name, string Currency, decimal Rate, bool Archived);

public sealed record Project(long Id, long ClientId, string Name, string ClientName, string Currency,
    decimal ClientRate, decimal? RateOverride, bool Billable, bool Archived, bool ClientArchived)
{
    /// <summary>
    /// A project-level override wins over the client's rate, even when the override is zero.
    /// </summary>
    public decimal EffectiveRate => RateOverride ?? ClientRate;
    public string DisplayName => $"{Name} · {ClientName}";
}

public sealed record TimeEntry(
    long Id,
    long ProjectId,
    long ClientId,
    string ProjectName,
    string ClientName,
    string Description,
    DateTimeOffset Start,
    DateTimeOffset? End,
    decimal Rate,
    string Currency,
    bool Billable,
    bool Invoiced)
{
    /// <summary>
    /// An entry with no end counts as zero seconds, a negative span is clamped to zero, and partial
    /// seconds are dropped by integer division.
    /// </summary>
    public long Seconds => End is null ? 0 : Math.Max(0, (End.Value.UtcTicks - Start.UtcTicks) / TimeSpan.TicksPerSecond);
    public string Duration => TimeFormat.Duration(Seconds);
    public string ProjectLabel => $"{ProjectName} · {ClientName}";
    public string DateLabel => Start.LocalDateTime.ToString("ddd, MMM d, yyyy");
    public string StartLabel => Start.LocalDateTime.ToString("HH:mm:ss");
    public string EndLabel => End?.LocalDateTime.ToString("HH:mm:ss") ?? "Running";
    public string BillingLabel => Billable ? (Invoiced ? "Invoiced" : "Unbilled") : "Non-billable";
}

public sealed record ReportRow(TimeEntry Entry, DateOnly Day, DateTimeOffset Start, DateTimeOffset End)
{
    /// <summary>
    /// Unlike TimeEntry.Seconds, this is not clamped, so an end before the start gives a negative
    /// value.
    /// </summary>
    public long Seconds => (End.UtcTicks - Start.UtcTicks) / TimeSpan.TicksPerSecond;
    public decimal DecimalHours => Seconds / 3600m;
    /// <summary>
    /// Uses the entry's rate: 5400 seconds is 1.5 hours, so at rate 40 the amount is 60.
    /// Non-billable rows are always 0.
    /// </summary>
    public decimal Amount => Entry.Billable ? DecimalHours * Entry.Rate : 0;
    public string Duration => TimeFormat.Duration(Seconds);
    public string DateLabel => Day.ToString("yyyy-MM-dd");
    public string ProjectLabel => Entry.ProjectLabel;
    public string Description => Entry.Description;
    public string StartLabel => Start.LocalDateTime.ToString("HH:mm:ss");
    public string EndLabel => End.LocalDateTime.ToString("HH:mm:ss");
    public string RateLabel => $"{Entry.Currency} {Entry.Rate:0.00}";
    public string AmountLabel => $"{Entry.Currency} {Amount:0.00}";
    public string BillingLabel => Entry.BillingLabel;
}

public sealed record DailyHours(DateOnly Day, long Seconds)
{
    public decimal Hours => Seconds / 3600m;
}

public sealed record Report(DateOnly From, DateOnly To, string Title,
    IReadOnlyList<ReportRow> Rows, IReadOnlyList<DailyHours> Days)
{
    public long Seconds => Rows.Sum(r => r.Seconds);
    public string Duration => TimeFormat.Duration(Seconds);
    public string RangeLabel => $"{From:MMM d, yyyy} – {To:MMM d, yyyy}";
    /// <summary>
    /// Sums billable amounts per currency, for example "USD 60.00 · EUR 12.50". It is empty when
    /// there are no billable rows.
    /// </summary>
    public string AmountLabel => string.Join(" · ", Rows.Where(r => r.Entry.Billable).GroupBy(r => r.Entry.Currency).Select(g => $"{g.Key} {g.Sum(r => r.Amount):N2}"));
}

public static class TimeFormat
{
    /// <summary>
    /// Hours do not wrap at 24, so 90061 seconds gives "25:01:01".
    /// </summary>
    public static string Duration(long seconds) => $"{seconds / 3600:00}:{(seconds / 60) % 60:00}:{seconds % 60:00}";
    /// <summary>
    /// Truncated to whole seconds, matching the second-level precision of the labels and durations.
    /// </summary>
    public static DateTimeOffset Now => new(DateTimeOffset.UtcNow.UtcTicks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, TimeSpan.Zero);

    public static DateTimeOffset ParseLocal(DateTime date, string time, DateTimeOffset? original = null, TimeZoneInfo? zone = null)
    {
        if (!TimeOnly.TryParse(time, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            throw new ArgumentException("Enter a time such as 09:30 or 09:30:15.");
        var local = DateTime.SpecifyKind(date.Date + parsed.ToTimeSpan(), DateTimeKind.Unspecified);
        zone ??= TimeZoneInfo.Local;
        // If the original instant still shows the same wall-clock time in this zone, it is
        // returned unchanged, which keeps its offset and sub-second ticks.
        if (original is not null && TimeZoneInfo.ConvertTime(original.Value, zone).DateTime == local) return original.Value;
        // Times skipped or repeated by a daylight-saving change have no single offset, so they are
        // rejected instead of guessed.
        if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local)) throw new ArgumentException("This time falls within a daylight-saving clock change. Choose an unambiguous time.");
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }
}
