/*
 * Tests the MCP server's TimeTools methods directly on a Store and reads the JSON strings they
 * return. The constructor seeds three entries at 09:00 local. The fixture project gets 1 h today
 * and 2 h yesterday, and a second client's project gets 3 h forty days ago. So today sums to 3600
 * s, yesterday to 7200 s, and the whole span to 21600 s. The tests cover named periods, custom
 * ranges, paging, grouping, ID checks and the running timer.
 */
using System.Text.Json;
using TorlaRa.Core;
using TorlaRa.Mcp;

namespace TorlaRa.Tests;

public class TimeToolsTests
{
    static readonly DateOnly _today = DateOnly.FromDateTime(DateTime.Today);
    readonly Store _store;
    readonly TimeTools _tools;
    readonly long _client, _project, _contoso, _audit;

    public TimeToolsTests()
    {
        (_store, _client, _project) = Fixture.WithProject();
        _contoso = _store.SaveClient(0, "Contoso", "EUR", 80);
        _audit = _store.SaveProject(0, _contoso, "Audit", null);
        Save(_project, 0, 1);
        Save(_project, -1, 2);
        Save(_audit, -40, 3);
        _tools = new TimeTools(_store);
    }

    /// <summary>
    /// Saves a finished entry of the given hours, starting at 09:00 local, the given number of days
    /// from today.
    /// </summary>
    void Save(long project, int days, int hours)
    {
        var start = TimeFormat.ParseLocal(DateTime.Today.AddDays(days), "09:00");
        _store.SaveEntry(0, project, "Work", start, start.AddHours(hours), 100, true, false);
    }

    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
    static string Day(int days) => _today.AddDays(days).ToString("yyyy-MM-dd");
    static long Seconds(string json) => Json(json).GetProperty("total_seconds").GetInt64();
    /// <summary>
    /// Returns the message of the ArgumentException the call must throw.
    /// </summary>
    static string Refusal(Func<string> call) => Assert.Throws<ArgumentException>(call).Message;

    [Fact]
    public void PeriodsAndCustomRanges()
    {
        Assert.Equal((3600, 7200, 21600), (Seconds(_tools.GetHours("today")), Seconds(_tools.GetHours("yesterday")), Seconds(_tools.GetHours("custom", Day(-40), Day(0)))));
        (DateOnly From, DateOnly To) Range(string period) { var r = Json(_tools.GetHours(period)); return (DateOnly.Parse(r.GetProperty("from").GetString()!), DateOnly.Parse(r.GetProperty("to").GetString()!)); }
        foreach (var (unit, starts) in new (string, Func<DateOnly, bool>)[] { ("week", d => d.DayOfWeek == DayOfWeek.Monday), ("month", d => d.Day == 1),
            ("quarter", d => d.Day == 1 && d.Month % 3 == 1), ("year", d => d.DayOfYear == 1) })
        {
            var (from, to) = Range("this_" + unit);
            var (lastFrom, lastTo) = Range("last_" + unit);
            // For each unit, the current period contains today and starts on a unit boundary, and
            // the day after it ends starts a new unit. The previous period ends the day before the
            // current one starts.
            Assert.True(from <= _today && _today <= to && starts(from) && starts(lastFrom) && lastTo == from.AddDays(-1) && starts(to.AddDays(1)), unit);
        }

        Assert.Equal("Unknown period. Use get_hours' supported periods.", Refusal(() => _tools.GetHours("fortnight")));
        // Passing from/to with a named period is refused rather than ignored.
        Assert.Equal("Use period=custom when specifying from/to dates.", Refusal(() => _tools.ListEntries("this_month", Day(-1))));
        Assert.Equal("Custom ranges need both from/to in yyyy-MM-dd format.", Refusal(() => _tools.GetHours("custom", Day(-1))));
        // Dates must be yyyy-MM-dd, so 01/02/2026 is refused.
        Assert.Equal("Custom ranges need both from/to in yyyy-MM-dd format.", Refusal(() => _tools.GetHours("custom", "01/02/2026", Day(0))));
        Assert.Equal("Choose a range in order, up to ten years long.", Refusal(() => _tools.GetHours("custom", Day(0), Day(-1))));
    }

    [Fact]
    public void PagingAndGrouping()
    {
        var first = Json(_tools.ListEntries("custom", Day(-40), Day(0), limit: 2));
        // Three entries with limit 2 give total 3, next_offset 2 and two entries on this page.
        Assert.Equal((3, 2, 2), (first.GetProperty("total").GetInt32(), first.GetProperty("next_offset").GetInt32(), first.GetProperty("entries").GetArrayLength()));
        var last = Json(_tools.ListEntries("custom", Day(-40), Day(0), offset: 2, limit: 2));
        // The final page holds the third entry, and next_offset is null.
        Assert.Equal((JsonValueKind.Null, 1), (last.GetProperty("next_offset").ValueKind, last.GetProperty("entries").GetArrayLength()));
        // Two clients with limit 1 leave one more, so next_offset is 1.
        Assert.Equal(1, Json(_tools.ListClients(limit: 1)).GetProperty("next_offset").GetInt32());
        Assert.Equal("offset must be 0–10,000,000 and limit must be 1–100.", Refusal(() => _tools.ListProjects(limit: 101)));
        Assert.Equal("offset must be 0–10,000,000 and limit must be 1–100.", Refusal(() => _tools.GetHours(offset: -1)));

        var days = Json(_tools.GetHours("custom", Day(-40), Day(0), limit: 10));
        // Day grouping is the default: 40 days back to today makes 41 groups, paged 10 at a time,
        // while total_seconds counts the whole range.
        Assert.Equal((41, 10, 21600L), (days.GetProperty("total_groups").GetInt32(), days.GetProperty("next_offset").GetInt32(), days.GetProperty("total_seconds").GetInt64()));
        foreach (var (grouping, starts) in new (string, Func<DateOnly, bool>)[] { ("week", d => d.DayOfWeek == DayOfWeek.Monday), ("month", d => d.Day == 1) })
        {
            var groups = Json(_tools.GetHours("custom", Day(-40), Day(0), grouping: grouping)).GetProperty("breakdown").EnumerateArray().ToArray();
            // Labels are the groups' first dates. Only the first group may start mid-week or
            // mid-month, since the range begins on an arbitrary day.
            Assert.True(groups.Skip(1).All(g => starts(DateOnly.Parse(g.GetProperty("label").GetString()!))), grouping);
            // Regrouping keeps the 21600 s total.
            Assert.Equal(21600, groups.Sum(g => g.GetProperty("total_seconds").GetInt64()));
        }
        Assert.Equal("grouping must be day, week, or month.", Refusal(() => _tools.GetHours(grouping: "hour")));
    }

    [Fact]
    public void UnknownClientOrProjectIsRefused()
    {
        // The fixture client's two entries give 1 h + 2 h = 10800 s, and the audit project's
        // single 3 h entry also gives 10800 s.
        Assert.Equal(10800, Seconds(_tools.GetHours("custom", Day(-40), Day(0), clientId: _client)));
        Assert.Equal(10800, Seconds(_tools.GetHours("custom", Day(-40), Day(0), projectId: _audit)));
        Assert.Equal("Unknown client ID. Use list_clients.", Refusal(() => _tools.GetHours(clientId: 999)));
        // A project that belongs to a different client is refused.
        Assert.Equal("Unknown project or mismatched client. Use list_projects.", Refusal(() => _tools.ListEntries(clientId: _client, projectId: _audit)));
        Assert.Equal([_project], Json(_tools.ListProjects(_client)).GetProperty("projects").EnumerateArray().Select(p => p.GetProperty("id").GetInt64()));
        // Archiving with an explicit rate of 90 hides the project from the default listing,
        // leaving the fixture project as the only one.
        _store.SaveProject(_audit, _contoso, "Audit", 90, archived: true);
        Assert.Equal(1, Json(_tools.ListProjects()).GetProperty("total").GetInt32());
        var audit = Json(_tools.ListProjects(_contoso, includeArchived: true)).GetProperty("projects")[0];
        // The explicit rate is reported as not inherited.
        Assert.Equal((90m, false, true), (audit.GetProperty("hourly_rate").GetDecimal(), audit.GetProperty("rate_inherited").GetBoolean(), audit.GetProperty("archived").GetBoolean()));
    }

    [Fact]
    public void RunningTimerIsShownOnlyByGetContext()
    {
        var (store, _, project) = Fixture.WithProject();
        // Uses a separate store so the seeded entries do not affect the totals.
        var id = store.Start(project, "Running", TimeFormat.Now.AddMinutes(-2));
        var tools = new TimeTools(store);

        var active = Json(tools.GetContext()).GetProperty("active_entry");
        Assert.Equal(id, active.GetProperty("id").GetInt64());
        // Started two minutes ago, so at least 120 s, with headroom for slow runs.
        Assert.InRange(active.GetProperty("running_time_seconds").GetInt64(), 120, 600);
        Assert.Equal(0, Seconds(tools.GetHours("custom", Day(-1), Day(0))));
        // The running entry counts in neither the hours nor the entry list.
        Assert.Equal(0, Json(tools.ListEntries("custom", Day(-1), Day(0))).GetProperty("total").GetInt32());
        store.Stop(TimeFormat.Now, id);
        // Once the timer is stopped, active_entry is null.
        Assert.Equal(JsonValueKind.Null, Json(tools.GetContext()).GetProperty("active_entry").ValueKind);
    }
}
