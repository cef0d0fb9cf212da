using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaRa.Core;

/// <summary>
/// Builds a report from raw entries: fenced to the range (an entry cut at the edges
/// counts only the hours inside), ordered, totalled per calendar day.
/// </summary>
public static class ReportBuilder
{
    public static Report Build(
        IEnumerable<TimeEntry> entries,
        DateOnly from,
        DateOnly to,
        string title,
        long? clientId = null,
        long? projectId = null,
        bool unbilledOnly = false,
        TimeZoneInfo? zone = null)
    {
        if (to < from || (to.DayNumber - from.DayNumber) > 3660)
        {
            throw new ArgumentException("Choose a range in order, up to ten years long.");
        }

        zone ??= TimeZoneInfo.Local;
        List<ReportRow> rows = [];
        List<DailyHours> days = [];
        // Unfinished entries are dropped here, which lets End be read without a check below.
        // ToArray keeps the source from being enumerated once per day.
        var finished = entries.Where(e => e.End is not null
                                        && (clientId is null || e.ClientId == clientId)
                                        && (projectId is null || e.ProjectId == projectId)
                                        && (!unbilledOnly || (e.Billable && !e.Invoiced)))
                              .ToArray();

        for (var day = from; day <= to; day = day.AddDays(1))
        {
            DateTime fromUtc = DayBoundary(day, zone);
            // The next day's fence closes this one, so a 23- or 25-hour day keeps its real length.
            DateTime toUtc = DayBoundary(day.AddDays(1), zone);
            long daySeconds = 0;
            foreach (var e in finished)
            {
                // Clamp each entry to this day's fence, so an entry that crosses midnight yields
                // one row per day it touches.
                DateTimeOffset start = e.Start.UtcDateTime > fromUtc ? e.Start : new DateTimeOffset(fromUtc);
                DateTimeOffset end = e.End!.Value.UtcDateTime < toUtc ? e.End.Value : new DateTimeOffset(toUtc);
                // Entries wholly outside this day, or touching only its edge, add no row.
                if (end <= start)
                {
                    continue;
                }

                var row = new ReportRow(
                    e,
                    day,
                    TimeZoneInfo.ConvertTime(start, zone),
                    TimeZoneInfo.ConvertTime(end, zone));
                rows.Add(row);
                daySeconds += row.Seconds;
            }

            // A day with no hours still gets a zero total.
            days.Add(new DailyHours(day, daySeconds));
        }

        return new Report(
            from,
            to,
            title,
            rows.OrderBy(r => r.Start).ToArray(),
            days);
    }

    // The fence in UTC for the first instant of a local day -- DST handled.
    // On the far side of a skipped day there is no midnight, only the next real
    // moment: start fencing a minute at a time until one exists.
    private static DateTime DayBoundary(DateOnly day, TimeZoneInfo zone)
    {
        DateTime midnight = day.ToDateTime(TimeOnly.MinValue);
        while (zone.IsInvalidTime(midnight))
        {
            midnight = midnight.AddMinutes(1);
        }

        // At an ambiguous midnight, the larger offset picks the earlier UTC instant, which is the
        // first occurrence of that local time.
        TimeSpan offset = zone.IsAmbiguousTime(midnight)
            ? zone.GetAmbiguousTimeOffsets(midnight).Max()
            : zone.GetUtcOffset(midnight);
        return new DateTimeOffset(midnight, offset).UtcDateTime;
    }
}
