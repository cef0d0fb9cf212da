/*
 * Drives Store against fresh SQLite files from Fixture. The tests cover the single running timer,
 * entry validation, stale-edit checks with a snapshot, client and project rules with rate
 * inheritance, marking a report's entries invoiced, and backups. Most tests start from
 * WithProject, a USD 100/h client with one project that inherits that rate. Reopening the path
 * with a new Store shows that state is written to the file, not just held in one instance.
 */
using TorlaRa.Core;

namespace TorlaRa.Tests;

public class StoreTests
{
    [Fact]
    public void TimerStartsStopsAndRunsOneAtATime()
    {
        var (store, _, project) = Fixture.WithProject();
        var start = TimeFormat.Now.AddMinutes(-30);
        var id = store.Start(project, "Design review", start);

        // A second Store on the same file sees the running entry.
        Assert.Equal(id, Assert.Single(new Store(store.Path).Entries(runningOnly: true)).Id);
        Assert.Equal("Stop the active timer first.", Assert.Throws<ArgumentException>(() => store.Start(project, "Second", TimeFormat.Now)).Message);
        Assert.StartsWith("There is no matching active timer.", Assert.Throws<ArgumentException>(() => store.Stop(TimeFormat.Now, id + 1)).Message);
        // A stop time earlier than the start is refused with a clock message.
        Assert.StartsWith("The system clock is earlier", Assert.Throws<ArgumentException>(() => store.Stop(start.AddMinutes(-1), id)).Message);
        Assert.StartsWith("Stop the timer before editing it.", Assert.Throws<ArgumentException>(() =>
            store.SaveEntry(id, project, "Edit", start, start.AddMinutes(5), 100, true, false)).Message);
        // Deleting the running entry changes nothing here: the Stop below still finds it by id.
        store.DeleteEntry(id);

        // Stopping 20 minutes after the start gives 1200 s. The rate and currency come from the
        // client, whose "usd" was saved as "USD".
        store.Stop(start.AddMinutes(20), id);
        var entry = Assert.Single(store.Entries());
        Assert.Equal((1200L, 100m, "USD"), (entry.Seconds, entry.Rate, entry.Currency));
        Assert.Empty(store.Entries(runningOnly: true));
        // Without an id, Stop targets the active timer, and none is left.
        Assert.StartsWith("There is no matching active timer.", Assert.Throws<ArgumentException>(() => store.Stop(TimeFormat.Now)).Message);
        store.DeleteEntry(id);
        Assert.Empty(store.Entries());
    }

    [Fact]
    public void OverlappingOrReversedEntryIsRefused()
    {
        var (store, _, project) = Fixture.WithProject();
        store.SaveEntry(0, project, "Morning", Fixture.Utc(2, 9), Fixture.Utc(2, 11), 100, true, false);

        Assert.StartsWith("This time overlaps an existing entry.", Assert.Throws<ArgumentException>(() =>
            store.SaveEntry(0, project, "Overlap", Fixture.Utc(2, 10), Fixture.Utc(2, 12), 100, true, false)).Message);
        Assert.StartsWith("The end must be after the start.", Assert.Throws<ArgumentException>(() =>
            store.SaveEntry(0, project, "Reversed", Fixture.Utc(2, 14), Fixture.Utc(2, 13), 100, true, false)).Message);
        // An entry that starts exactly when another ends is not an overlap.
        store.SaveEntry(0, project, "Adjacent", Fixture.Utc(2, 11), Fixture.Utc(2, 12), 100, true, false);
        store.Start(project, "Running", Fixture.Utc(3, 9));
        // A new entry is refused even a day later, because it lies after the running timer's
        // start.
        Assert.Throws<ArgumentException>(() => store.SaveEntry(0, project, "After the timer started", Fixture.Utc(4, 9), Fixture.Utc(4, 10), 100, true, false));
        // The morning, adjacent and running entries make three, so Entries includes running ones.
        Assert.Equal(3, store.Entries().Count);
    }

    [Fact]
    public void StaleEditIsRefused()
    {
        var (store, _, project) = Fixture.WithProject();
        var id = store.SaveEntry(0, project, "Draft", Fixture.Utc(2, 9), Fixture.Utc(2, 10), 100, true, false);
        var snapshot = store.Entries().Single();

        // This save passes the snapshot it read, so it succeeds and changes the row.
        store.SaveEntry(id, project, "Corrected elsewhere", snapshot.Start, snapshot.End!.Value, 120, true, true, snapshot);
        // The same snapshot is now out of date, so this save is refused and the first edit stays
        // in place.
        Assert.StartsWith("This entry changed or was removed.", Assert.Throws<ArgumentException>(() =>
            store.SaveEntry(id, project, "Stale dialog", snapshot.Start, snapshot.End!.Value, 100, true, false, snapshot)).Message);
        var saved = store.Entries().Single();
        Assert.Equal(("Corrected elsewhere", 120m, true), (saved.Description, saved.Rate, saved.Invoiced));
        // Saved as non-billable with invoiced true, the entry still ends up not invoiced.
        store.SaveEntry(id, project, "Non-billable", snapshot.Start, snapshot.End!.Value, 120, false, true);
        Assert.False(store.Entries().Single().Invoiced);
    }

    [Fact]
    public void ClientsAndProjectsAreValidatedAndRatesInherited()
    {
        var (store, client, project) = Fixture.WithProject();
        Assert.Equal("Enter a client name.", Assert.Throws<ArgumentException>(() => store.SaveClient(0, "  ", "USD", 1)).Message);
        Assert.StartsWith("Enter a three-letter currency code", Assert.Throws<ArgumentException>(() => store.SaveClient(0, "A", "US1", 1)).Message);
        Assert.Equal("The hourly rate cannot be negative.", Assert.Throws<ArgumentException>(() => store.SaveClient(0, "A", "EUR", -1)).Message);
        Assert.Equal("Enter a project name.", Assert.Throws<ArgumentException>(() => store.SaveProject(0, client, " ", null)).Message);
        Assert.Equal("The hourly rate cannot be negative.", Assert.Throws<ArgumentException>(() => store.SaveProject(0, client, "P", -5)).Message);
        var other = store.SaveClient(0, "Contoso", "EUR", 80);
        // Moving an existing project to another client is refused.
        Assert.StartsWith("An existing project's client cannot be changed.", Assert.Throws<ArgumentException>(() => store.SaveProject(project, other, "Website", null)).Message);

        var design = store.SaveProject(0, client, "Design", 150, billable: false);
        // The project saved with a null rate follows the client's new rate of 110.
        store.SaveClient(client, "Northwind", "USD", 110);
        Assert.Equal((110m, true), store.Projects().Where(p => p.Id == project).Select(p => (p.EffectiveRate, p.Billable)).Single());
        store.Start(design, "Override", Fixture.Utc(2, 9));
        var entry = store.Entries().Single();
        // The project's own rate and billable flag override the client's, while the currency still
        // comes from the client.
        Assert.Equal((150m, "USD", false), (entry.Rate, entry.Currency, entry.Billable));
        // Stops the active timer so that the archive refusal below is not hidden by the one-timer
        // rule.
        store.Stop(Fixture.Utc(2, 10));

        store.SaveClient(client, "Northwind", "USD", 110, archived: true);
        // Archiving the client blocks starting timers on its projects.
        Assert.StartsWith("Unarchive the project and client", Assert.Throws<ArgumentException>(() => store.Start(project, "Archived", Fixture.Utc(3, 9))).Message);
        // Clients returns names in alphabetical order and still includes the archived client.
        Assert.Equal(new[] { "Contoso", "Northwind" }, store.Clients().Select(c => c.Name));
    }

    [Fact]
    public void MarkInvoicedRefusesARangeThatCutsAnEntry()
    {
        var (store, _, project) = Fixture.WithProject();
        var overnight = store.SaveEntry(0, project, "Release night", Fixture.Utc(2, 22), Fixture.Utc(3, 2), 100, true, false);
        var unpaid = store.SaveEntry(0, project, "Meeting", Fixture.Utc(2, 9), Fixture.Utc(2, 10), 100, false, false);
        // This report covers only 2 March, which cuts the 22:00–02:00 entry in two.
        var firstDay = ReportBuilder.Build(store.Entries(), new(2026, 3, 2), new(2026, 3, 2), "Day", zone: TimeZoneInfo.Utc);

        Assert.StartsWith("Some entries extend beyond this range.", Assert.Throws<ArgumentException>(() => store.MarkInvoiced(firstDay, true)).Message);
        // The refusal marks nothing, not even the meeting that lies wholly in range.
        Assert.DoesNotContain(store.Entries(), e => e.Invoiced);

        store.MarkInvoiced(ReportBuilder.Build(store.Entries(), new(2026, 3, 2), new(2026, 3, 3), "Both", zone: TimeZoneInfo.Utc), true);
        Assert.True(store.Entries().Single(e => e.Id == overnight).Invoiced);
        // The two-day range holds the whole overnight entry, so it is marked; the non-billable
        // meeting stays unmarked.
        Assert.False(store.Entries().Single(e => e.Id == unpaid).Invoiced);
    }

    [Fact]
    public void BackupCopiesTheDatabaseButNeverOverTheLiveFile()
    {
        var (store, _, project) = Fixture.WithProject();
        store.SaveEntry(0, project, "Kept", Fixture.Utc(2, 9), Fixture.Utc(2, 10), 100, true, false);
        var backup = Path.Combine(Fixture.NewFolder(), "backup.sqlite");

        store.Backup(backup);
        // The copy opens read-only and holds the saved entry.
        Assert.Equal("Kept", Assert.Single(new Store(backup, readOnly: true).Entries()).Description);
        // Backing up onto the live file itself is refused.
        Assert.StartsWith("Choose a backup file separate", Assert.Throws<ArgumentException>(() => store.Backup(store.Path)).Message);
    }
}
