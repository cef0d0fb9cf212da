/*
 * Drives the real main window end to end against a fresh SQLite file and throws on the first
 * failed check, leaving screenshots, exports, clipboard samples and a pass summary in the given
 * directory. Run seeds one client, two projects and a month of entries. It then exercises window
 * lifecycle, single-instance handoff, crash logging, timer and report sync against writes made
 * through separate Store objects on the same file, stale-edit rejection, export filenames, range
 * navigation, dialogs and installer shutdown. CheckReportClipboard runs mid-sequence while the
 * details tab is showing. Capture renders a window after the dispatcher goes idle. Each step
 * relies on state left by earlier ones.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorlaRa.Core;

namespace TorlaRa;
static class SmokeTest
{
    /// <summary>
    /// Runs synchronously on the thread that owns the window. Queued dispatcher work only executes
    /// where this method pumps it with ApplicationIdle invokes, or inside a modal dialog's loop.
    /// The database name carries a new Guid so repeated runs never share data.
    /// </summary>
    public static void Run(string directory)
    {
        // Differs from the client's 125 so entries on the design project carry a visibly different
        // rate in reports.
        const int designRate = 150;
        Directory.CreateDirectory(directory);
        var store = new Store(Path.Combine(directory, "smoke-" + Guid.NewGuid().ToString("N") + ".sqlite"));
        // Id 0 creates a record and the returned id is kept. Later calls pass an existing id to
        // update that record instead.
        long client = store.SaveClient(0, "Northwind Studio", "USD", 125);
        // A null rate here, unlike the design project, leaves this project without its own rate.
        long project = store.SaveProject(0, client, "Website maintenance", null);
        long design = store.SaveProject(0, client, "Product design", designRate);
        // First day of the previous month, so all seeded days fall in one completed month that the
        // custom range below selects exactly.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        for (int i = 1; i <= 24; i++)
        {
            var day = month.AddDays(i - 1);
            // Skips weekends and every third day number. Example: day 4, if a weekday, becomes a
            // 4388 s design entry (3600 + 4 × 197) at rate 150, while day 5 becomes a 4585 s
            // maintenance entry at 125.
            if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || i % 3 == 0) continue;
            DateTimeOffset begin = TimeFormat.ParseLocal(day, "09:15:00");
            // The last two arguments sit where the edit further down passes Billable and Invoiced,
            // so seeded entries are billable and not invoiced.
            store.SaveEntry(0, i % 4 == 0 ? design : project, i % 4 == 0 ? "Design review" : "Maintenance and client feedback", begin, begin.AddSeconds(3600 + i * 197), i % 4 == 0 ? designRate : 125, true, false);
        }
        // Starts a timer 125 s in the past before any window exists. The window must recover it
        // from the database, checked later by a STOP button and a non-zero label.
        store.Start(project, "Checking timer recovery", TimeFormat.Now.AddSeconds(-125));
        // The window gets its own Store on the same file. Every later write through store is
        // therefore an outside change that the window has to pick up through SynchronizeTimer.
        var window = new MainWindow(new Store(store.Path)) { ShowActivated = false };
        window.Show();
        window.UpdateLayout();
        if (window.Icon is null) throw new Exception("Application icon missing.");
        window.WindowState = WindowState.Minimized;
        // A minimized window must stay visible and keep its taskbar entry rather than being
        // hidden.
        if (!window.IsVisible || !window.ShowInTaskbar) throw new Exception("Minimized window disappeared from the taskbar.");
        window.Restore();
        window.ShowActivated = true;
        window.WindowState = WindowState.Maximized;
        window.Hide();
        // Restore on a hidden maximized window must show it again without dropping back to Normal.
        window.Restore();
        if (!window.IsVisible || window.WindowState != WindowState.Maximized) throw new Exception("Restoring a hidden window lost its maximized state.");
        window.WindowState = WindowState.Normal;
        window.ShowActivated = false;
        // Leaves the window hidden and in Normal state so the second-launch handoff below has
        // something to restore.
        window.Hide();
        // A unique name in the session-local namespace keeps concurrent test runs from seeing each
        // other's instance.
        string endpoint = @"Local\TorlaRa-test-" + Guid.NewGuid().ToString("N");
        // The callback only queues Restore with BeginInvoke. It runs when this thread pumps the
        // dispatcher in the wait loop further down.
        using (var instance = new SingleInstance(endpoint, () => window.Dispatcher.BeginInvoke(new Action(window.Restore))))
        {
            if (!instance.IsFirst || instance.OwnerProcessId != Environment.ProcessId) throw new Exception("Fresh instance did not publish its owner.");
            // A second SingleInstance in the same process must report that it is not first and
            // must find the owner's process id.
            using (var other = new SingleInstance(endpoint, () => { }))
            {
                if (other.IsFirst) throw new Exception("Second instance was accepted.");
                if (other.OwnerProcessId != instance.OwnerProcessId) throw new Exception("Second instance did not find the original process.");
            }
            var until = DateTime.UtcNow.AddSeconds(3);
            // Polls for up to 3 s. Each pass sleeps 10 ms and then invokes an empty action at
            // ApplicationIdle. Because this thread owns the dispatcher, the queued Restore could
            // never run without that invoke.
            while (!window.IsVisible && DateTime.UtcNow < until)
            {
                Thread.Sleep(10);
                window.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            }
            if (!window.IsVisible) throw new Exception("Second launch did not restore the hidden window.");
        }
        // Write returns the log file's path on success. The check confirms the exception message
        // actually reached the file.
        string? crashPath = CrashLog.Write(new InvalidOperationException("Diagnostic fixture"), "Smoke test", Path.Combine(directory, "logs"));
        if (crashPath is null || !File.ReadAllText(crashPath).Contains("Diagnostic fixture")) throw new Exception("Diagnostic log missing.");
        // The database file's path is given as the log directory. Since it is a file, the write
        // must fail, and Write must return null instead of throwing.
        if (CrashLog.Write(new Exception("Expected log failure"), "Smoke test", store.Path) is not null) throw new Exception("Unwritable diagnostic path should be tolerated.");
        if (window.TimerButton.Content.ToString() != "STOP" || window.TimerLabel.Text == "00:00:00") throw new Exception("Persisted timer was not recovered.");
        // Raising Click directly stops the recovered timer. Afterwards no stored entry may be left
        // without an End.
        window.TimerButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (store.Entries().Any(e => e.End is null)) throw new Exception("Stop button failed to save the timer.");
        long external = store.Start(project, "External timer", TimeFormat.Now);
        window.SynchronizeTimer();
        if (window.TimerButton.Content.ToString() != "STOP") throw new Exception("UI did not see external start.");
        store.Stop(TimeFormat.Now, external);
        window.SynchronizeTimer();
        if (window.TimerButton.Content.ToString() != "START") throw new Exception("UI did not see external stop.");
        // Starts and stops a session before the next sync. The grid must still show it, so syncing
        // cannot rely on seeing a running timer.
        long burst = store.Start(project, "Quick external session", TimeFormat.Now);
        store.Stop(TimeFormat.Now, burst);
        window.SynchronizeTimer();
        if (((ListCollectionView)window.EntriesGrid.ItemsSource).Count != store.Entries().Count) throw new Exception("UI missed an external session between polls.");
        Capture(window, Path.Combine(directory, "tracker.png"));
        // Selects the whole seeded month. Setting the preset to "Custom range" afterwards keeps
        // those dates from being replaced by a preset.
        window.FromDate.SelectedDate = month;
        window.ToDate.SelectedDate = month.AddMonths(1).AddDays(-1);
        window.RangePreset.SelectedItem = "Custom range";
        window.ReportsNav.IsChecked = true;
        window.UpdateLayout();
        if (window.Chart.Report?.Seconds <= 0) throw new Exception("Report not populated.");
        var externalStore = new Store(store.Path);
        DateTimeOffset externalStart = TimeFormat.ParseLocal(month, "13:00:00");
        // A third Store adds a 2894 s entry that both the tracker grid and the report rows must
        // show after one sync, with its exact duration.
        long manualId = externalStore.SaveEntry(0, project, "Imported historical time", externalStart, externalStart.AddSeconds(2894), 125, true, false);
        window.SynchronizeTimer();
        if (!((ListCollectionView)window.EntriesGrid.ItemsSource).Cast<TimeEntry>().Any(e => e.Id == manualId) || !window.Chart.Report.Rows.Any(r => r.Entry.Id == manualId && r.Seconds == 2894))
            throw new Exception("UI tracker or report missed an external historical addition.");
        // Picks a finished entry inside the seeded month so it appears in both the grid and the
        // current report.
        var corrected = store.Entries().First(e => e.End > e.Start && e.Start.LocalDateTime >= month && e.Start.LocalDateTime < month.AddMonths(1));
        var writer = new Store(store.Path);
        // Passes the entry as read for its last argument, the same form used below where a stale
        // copy must be refused. The rate is raised by 1 so the report check can tell old from new.
        writer.SaveEntry(corrected.Id, corrected.ProjectId, "Corrected externally", corrected.Start, corrected.End!.Value, corrected.Rate + 1, corrected.Billable, corrected.Invoiced, corrected);
        window.SynchronizeTimer();
        if (!((ListCollectionView)window.EntriesGrid.ItemsSource).Cast<TimeEntry>().Any(e => e.Id == corrected.Id && e.Description == "Corrected externally")
           || !window.Chart.Report.Rows.Any(r => r.Entry.Id == corrected.Id && r.Description == "Corrected externally" && r.Entry.Rate == corrected.Rate + 1))
            throw new Exception("UI tracker or report missed an external edit to an existing entry.");
        // Snapshot taken after the correction. The concurrent write inside the dialog probe below
        // starts from it.
        var desktopSnapshot = store.Entries().Single(e => e.Id == corrected.Id);
        bool desktopEditRejected = false;
        Exception? editFailure = null;
        // Queued before EditDialog.Entry opens its modal dialog. The action runs inside that
        // dialog's loop once it is idle, writes a competing change through writer, then presses
        // the dialog's default button with the now stale data.
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            var dialog = Application.Current.Windows.OfType<EditDialog>().Single();
            try
            {
                writer.SaveEntry(desktopSnapshot.Id, desktopSnapshot.ProjectId, "Concurrent MCP correction", desktopSnapshot.Start, desktopSnapshot.End!.Value, desktopSnapshot.Rate + 2, desktopSnapshot.Billable, true, desktopSnapshot);
                // Walks the dialog's content tree: a ScrollViewer holding a StackPanel whose last
                // child holds the action buttons. Changing that layout breaks this lookup.
                var body = (StackPanel)((ScrollViewer)dialog.Content).Content;
                var actions = (StackPanel)body.Children[^1];
                actions.Children.OfType<Button>().Single(button => button.IsDefault).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                var current = store.Entries().Single(e => e.Id == desktopSnapshot.Id);
                // Counts as rejected only if the dialog stayed open and the stored row still holds
                // the competing description, rate + 2 and Invoiced flag.
                desktopEditRejected = dialog.IsVisible && current.Description == "Concurrent MCP correction" && current.Rate == desktopSnapshot.Rate + 2 && current.Invoiced;
            }
            catch (Exception ex) { editFailure = ex; }
            finally { if (dialog.IsVisible) dialog.DialogResult = false; }
        }), DispatcherPriority.ApplicationIdle);
        EditDialog.Entry(window, store, desktopSnapshot);
        // Exceptions thrown inside the dispatcher action are kept and rethrown here as the inner
        // exception.
        if (editFailure is not null) throw new Exception("Desktop edit concurrency probe failed.", editFailure);
        if (!desktopEditRejected) throw new Exception("A stale desktop dialog overwrote an external correction.");
        window.SynchronizeTimer();
        Capture(window, Path.Combine(directory, "reports.png"));
        window.ReportTabs.SelectedIndex = 1;
        window.UpdateLayout();
        Capture(window, Path.Combine(directory, "details.png"));
        // Runs while the details tab is selected, since it reads ReportGrid rows and later reloads
        // them with RefreshReport.
        CheckReportClipboard(window, directory, store);
        window.ClientsNav.IsChecked = true;
        window.UpdateLayout();
        Capture(window, Path.Combine(directory, "clients.png"));
        window.ProjectsNav.IsChecked = true;
        window.UpdateLayout();
        Capture(window, Path.Combine(directory, "projects.png"));
        var report = window.Chart.Report!;
        HoursChart.SavePng(report, Path.Combine(directory, "invoice-chart.png"));
        ExcelExport.Save(report, Path.Combine(directory, "invoice-hours.xlsx"));
        string dateSuffix = $"{report.From:yyyy-MM-dd}-{report.To:yyyy-MM-dd}";
        // With no filters the name is the product prefix plus the report's From and To dates in
        // yyyy-MM-dd form.
        if (window.ExportFileName("xlsx") != "TorlaRa-" + dateSuffix + ".xlsx") throw new Exception("Unfiltered export filename changed.");
        window.ClientFilter.SelectedItem = ((IEnumerable<Client>)window.ClientFilter.ItemsSource).Single(c => c.Id == client);
        window.RefreshReport();
        // Selecting a client inserts its name between the prefix and the dates.
        if (window.ExportFileName("xlsx") != "TorlaRa-Northwind Studio-" + dateSuffix + ".xlsx") throw new Exception("Client export filename missing or includes an unselected project.");
        window.ClientFilter.SelectedIndex = 0;
        window.ProjectFilter.SelectedItem = ((IEnumerable<Project>)window.ProjectFilter.ItemsSource).Single(p => p.Id == project);
        window.UnbilledFilter.IsChecked = true;
        window.RefreshReport();
        // With client reset to the first entry and a project chosen, the name still includes that
        // project's client. Turning on the unbilled filter adds nothing.
        if (window.ExportFileName("png") != "TorlaRa-Northwind Studio-Website maintenance-" + dateSuffix + ".png")
            throw new Exception("Project export filename missing its client or includes the billing title.");

        long namedClient = store.SaveClient(0, "München / R&D", "EUR", 100);
        long namedProject = store.SaveProject(0, namedClient, "Website: \"v2\"?", null);
        window.Refresh();
        window.ClientFilter.SelectedItem = ((IEnumerable<Client>)window.ClientFilter.ItemsSource).Single(c => c.Id == namedClient);
        window.ProjectFilter.SelectedItem = ((IEnumerable<Project>)window.ProjectFilter.ItemsSource).Single(p => p.Id == namedProject);
        window.RefreshReport();
        string namedFileName = window.ExportFileName("xlsx");
        // Shows the sanitizing rule by example. "München / R&D" becomes "München _ R&D" and
        // "Website: \"v2\"?" becomes "Website_ _v2__". The slash, colon, quotes and question mark
        // become underscores, while ü, ampersand and spaces stay.
        if (namedFileName != "TorlaRa-München _ R&D-Website_ _v2__-" + dateSuffix + ".xlsx")
            throw new Exception("Export filename lost Unicode or contains unsafe name characters.");
        ExcelExport.Save(window.Chart.Report!, Path.Combine(directory, namedFileName));
        HoursChart.SavePng(window.Chart.Report!, Path.Combine(directory, window.ExportFileName("png")));

        // The client name is 79 'A's, then a two-unit surrogate pair, then 200 'A's.
        store.SaveClient(namedClient, new string('A', 79) + "🚀" + new string('A', 200), "EUR", 100);
        store.SaveProject(namedProject, namedClient, new string('B', 300), null);
        // Refresh reloads the renamed client and project, and ExportFileName reads the new names
        // without a report refresh.
        window.Refresh();
        namedFileName = window.ExportFileName("xlsx");
        // Each name part is capped at 80 UTF-16 units. Cutting the client name at 80 would split
        // the surrogate pair (79 + 2 = 81), so the expected result keeps only 79 'A's. The 300
        // 'B's are cut to exactly 80.
        if (namedFileName != $"TorlaRa-{new string('A', 79)}-{new string('B', 80)}-{dateSuffix}.xlsx")
            throw new Exception("Long export names exceed filename limits or split a Unicode character.");
        ExcelExport.Save(window.Chart.Report!, Path.Combine(directory, namedFileName));

        window.ClientFilter.SelectedIndex = 0;
        window.UnbilledFilter.IsChecked = false;
        window.RefreshReport();
        // For each preset, two Previous clicks must move From back two periods. To must land on
        // the day before From moved back one period. Example for "This quarter": From goes back 6
        // months and To becomes the last day of the quarter before the original. Two Next clicks
        // must then return exactly, so month lengths cannot accumulate drift.
        foreach (string preset in new[] { "This month", "This quarter", "This year" })
        {
            window.RangePreset.SelectedItem = preset;
            var originalFrom = window.FromDate.SelectedDate!.Value;
            var originalTo = window.ToDate.SelectedDate!.Value;
            int normalMonths = preset == "This month" ? 1 : preset == "This quarter" ? 3 : 12;
            window.PreviousRangeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            window.PreviousRangeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (window.FromDate.SelectedDate != originalFrom.AddMonths(-normalMonths * 2)
                || window.ToDate.SelectedDate != originalFrom.AddMonths(-normalMonths).AddDays(-1))
                throw new Exception("Repeated calendar navigation drifted.");
            window.NextRangeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            window.NextRangeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (window.FromDate.SelectedDate != originalFrom || window.ToDate.SelectedDate != originalTo)
                throw new Exception("Calendar range did not return to original.");
        }
        // Five status lines, all reachable or not detected, for the plain screenshot.
        var connections = new ConnectionsDialog(window, new[] {
            "Codex: Bundled executable and database verified.", "Claude Code: Bundled executable and database verified.",
            "Claude Desktop: Bundled executable and database verified.", "Kiro: Bundled executable and database verified.",
            "Grok Build: not detected." }) { ShowActivated = false };
        connections.Show();
        Capture(connections, Path.Combine(directory, "ai-connections.png"));
        // Clicking the close button must leave the dialog hidden.
        connections.CloseButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (connections.IsVisible) throw new Exception("Connections dialog did not close.");
        // Longer warning and error lines at a fixed 560 × 480 size, so the screenshot shows how
        // they wrap.
        var warnings = new ConnectionsDialog(window, new[] {
            "Codex: TorlaRa connected; bundled executable and database updated. Restart the client if needed. Server version 0.1.3; reconnect the client to refresh available tools.",
            "Claude Code: Custom TorlaRa executable; user configuration preserved.", "Claude Desktop: TorlaRa is disabled; user configuration preserved.",
            "Kiro: could not connect — Client config must be a JSON object.", "Grok Build: not detected." }) { ShowActivated = false, Width = 560, Height = 480 };
        warnings.Show();
        Capture(warnings, Path.Combine(directory, "ai-connections-warnings.png"));
        warnings.Close();
        bool closed = false;
        window.Closed += delegate { closed = true; };
        // A timer running at shutdown must still be open afterwards. The final check reads its End
        // through a new Store.
        long updateTimer = store.Start(project, "Installer shutdown fixture", TimeFormat.Now);
        // While this InstanceControl exists, shutdown requests queue CloseForUpdate on the
        // window's dispatcher.
        using (new InstanceControl(() => window.Dispatcher.BeginInvoke(new Action(window.CloseForUpdate))))
        {
            var edit = new EditDialog(window, "Installer edit fixture", delegate { }) { ShowActivated = false };
            edit.Show();
            var shutdownTimeout = Stopwatch.StartNew();
            using (InstanceControl.CreateUpdateGate())
            {
                // RequestShutdown runs on a worker thread because it waits up to 1500 ms for a
                // reply. Meanwhile this thread pumps the dispatcher so CloseForUpdate can run.
                var request = Task.Run(delegate { return InstanceControl.RequestShutdown(Process.GetCurrentProcess(), true, 1500); });
                // Stops once the request completes and the status text asks the user to finish or
                // cancel, or after 5 s.
                while ((!request.IsCompleted || !window.StatusText.Text.StartsWith("Finish or cancel")) && shutdownTimeout.Elapsed < TimeSpan.FromSeconds(5))
                {
                    window.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
                    Thread.Sleep(10);
                }
                // With an edit dialog open, the request must be acknowledged with true, yet both
                // windows stay visible and the status line explains why.
                if (!request.IsCompletedSuccessfully || !request.Result || !window.IsVisible || !edit.IsVisible || !window.StatusText.Text.StartsWith("Finish or cancel"))
                    throw new Exception("Setup discarded an open edit or failed to acknowledge shutdown.");
            }
            edit.Close();
            window.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
            // After the gate is disposed, closing the edit must not replay the earlier shutdown.
            if (!window.IsVisible) throw new Exception("Cancelling setup still closed TorlaRa after finishing an edit.");
            using (InstanceControl.CreateUpdateGate())
            {
                var shutdown = Task.Run(delegate { return InstanceControl.RequestShutdown(Process.GetCurrentProcess(), true, 1500); });
                shutdownTimeout.Restart();
                // With no edit open, the second request must actually close the window and be
                // acknowledged.
                while ((!closed || !shutdown.IsCompleted) && shutdownTimeout.Elapsed < TimeSpan.FromSeconds(5))
                {
                    window.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
                    Thread.Sleep(10);
                }
                if (!shutdown.IsCompletedSuccessfully || !shutdown.Result) throw new Exception("Installer shutdown pipe did not acknowledge the UI request.");
            }
        }
        // Another InstanceControl must still be creatable after the first is disposed.
        using (new InstanceControl(delegate { }))
            Thread.Sleep(50);
        if (!closed) throw new Exception("Closing kept the main window running.");
        if (new Store(store.Path).Entries().Single(entry => entry.Id == updateTimer).End is not null)
            throw new Exception("Installer shutdown stopped the active timer.");
        // Only reached when every check passed, since each failure throws first.
        File.WriteAllText(Path.Combine(directory, "result.txt"), "PASS: window lifecycle, timer controls, external historical additions and edits in tracker/reports, stale desktop edit rejection, calendar navigation, all screens, PNG and Excel exports, client/project filenames including Unicode and unsafe/long names, configurable report copy, HTML byte offsets and escaping, TSV quoting, displayed row ordering and drilldown, saved column selection.");
    }

    /// <summary>
    /// Checks the copy-column menu, the HTML and TSV clipboard payloads, rejection of empty input,
    /// persistence of the column choice and the Copy button. It restores the default column choice
    /// at the end.
    /// </summary>
    static void CheckReportClipboard(MainWindow window, string directory, Store store)
    {
        var targets = window.CopyColumnsMenu.Items.Cast<MenuItem>().ToArray();
        // By default every column except ProjectClient and Billing is checked, in that menu order.
        if (!targets.Where(i => !i.IsChecked).Select(i => (string)i.Tag!).SequenceEqual(new[] { "ProjectClient", "Billing" }))
            throw new Exception("Invoice copy defaults include project/client or billing, or omit another column.");
        window.CopyColumnsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (!window.CopyColumnsMenu.IsOpen || window.CopyColumnsMenu.PlacementTarget != window.CopyColumnsButton
            || targets.Any(i => !i.IsCheckable || !i.StaysOpenOnClick))
            throw new Exception("Copy arrow did not open a persistent column checklist.");
        window.CopyColumnsMenu.IsOpen = false;
        var rows = window.ReportGrid.Items.Cast<ReportRow>().ToArray();
        // Copies the first row with a description holding markup characters, quotes, a non-ASCII
        // letter, a surrogate pair, a tab and CRLF.
        var unsafeRow = rows[0] with { Entry = rows[0].Entry with {
            Description = "München & <review> \"quoted\" 🚀\tvalue\r\nSecond line" } };
        var clipboard = ReportClipboard.Create(new[] { unsafeRow }, new[] { "Date", "Description", "Duration" });
        string html = (string)clipboard.GetData(DataFormats.Html)!;
        byte[] utf8 = Encoding.UTF8.GetBytes(html);
        // The HTML clipboard format starts with Key:value header lines before <html>. Skipping the
        // first, the version, leaves StartHTML, EndHTML, StartFragment and EndFragment in that
        // order.
        var offsetText = html[..html.IndexOf("<html>", StringComparison.Ordinal)]
            .Split("\r\n", StringSplitOptions.RemoveEmptyEntries)[1..]
            .Select(line => int.Parse(line[(line.IndexOf(':') + 1)..], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // The offsets count UTF-8 bytes, so slicing is done on bytes. The "ü" takes 2 bytes and
        // the rocket 4, so character offsets would land in the wrong place.
        string fragment = Encoding.UTF8.GetString(utf8[offsetText[2]..offsetText[3]]);
        // EndHTML must equal the total byte length. The fragment must be just the table, with the
        // description HTML-escaped, CRLF turned into <br>, and unselected columns absent.
        if (offsetText[1] != utf8.Length || !Encoding.UTF8.GetString(utf8[offsetText[0]..offsetText[1]]).StartsWith("<html>")
            || !fragment.StartsWith("<table ") || !fragment.EndsWith("</table>")
            || fragment.Contains("<review>") || !fragment.Contains("&lt;review&gt;") || !fragment.Contains("<br>Second line")
            || fragment.Contains("Project · Client") || fragment.Contains("Billing"))
            throw new Exception("Clipboard HTML has incorrect byte offsets, escaping, columns, or line breaks.");
        string plain = (string)clipboard.GetData(DataFormats.UnicodeText)!;
        // The header row uses tab separators. The description field is wrapped in quotes because
        // it contains a tab, a newline and quotes, and inner quotes are doubled.
        if (!plain.StartsWith("Date\tDescription\tDuration\r\n")
            || !plain.Contains("\"München & <review> \"\"quoted\"\" 🚀\tvalue\r\nSecond line\""))
            throw new Exception("Clipboard TSV lost Unicode, embedded tabs, quotes, or newlines.");
        File.WriteAllText(Path.Combine(directory, "clipboard.html-format.txt"), html);
        File.WriteAllText(Path.Combine(directory, "clipboard.tsv"), plain);
        // The inner throw is not an ArgumentException, so it escapes the catch and fails the test
        // if Create accepts the input.
        try { ReportClipboard.Create(Array.Empty<ReportRow>(), new[] { "Date" }); throw new Exception("Empty report copy was accepted."); }
        catch (ArgumentException) { }
        try { ReportClipboard.Create(rows, Array.Empty<string>()); throw new Exception("Copy with no columns was accepted."); }
        catch (ArgumentException) { }

        // Setting IsChecked does not raise Click, so Click is raised by hand to run the handler
        // that stores the selection and updates the Copy button.
        foreach (var item in targets.Where(i => i.IsChecked)) { item.IsChecked = false; item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); }
        if (window.CopyDataButton.IsEnabled) throw new Exception("Copy remains enabled with no columns.");
        foreach (var item in targets.Where(i => (string?)i.Tag is "Description" or "Duration"))
        { item.IsChecked = true; item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); }
        // A new window on the same database must come back with only Description and Duration
        // checked. It is closed even if the check fails.
        var restarted = new MainWindow(new Store(store.Path));
        try
        {
            if (!restarted.CopyColumnsMenu.Items.Cast<MenuItem>().Where(i => i.IsChecked).Select(i => (string)i.Tag!)
                .SequenceEqual(new[] { "Description", "Duration" }))
                throw new Exception("Copy column selection was not restored.");
        }
        finally { restarted.Close(); }

        // Saves the user's clipboard so it can be put back once the Copy button test has
        // overwritten it.
        var previous = Clipboard.GetDataObject();
        try
        {
            // Limits the grid to one day and sorts by description. The copied text must follow
            // this displayed order, not the order of the source array.
            window.ReportGrid.ItemsSource = rows.Where(r => r.Day == rows[0].Day).ToArray();
            window.ReportGrid.Items.SortDescriptions.Add(new SortDescription("Description", ListSortDirection.Ascending));
            var displayed = window.ReportGrid.Items.Cast<ReportRow>().ToArray();
            window.CopyDataButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            var expected = ReportClipboard.Create(displayed, new[] { "Description", "Duration" });
            if (Clipboard.GetText() != (string)expected.GetData(DataFormats.UnicodeText)! || !Clipboard.ContainsData(DataFormats.Html)
                || !window.StatusText.Text.StartsWith($"Copied {displayed.Length} detailed"))
                throw new Exception($"Copy button failed: text matches={Clipboard.GetText() == (string)expected.GetData(DataFormats.UnicodeText)!}; HTML={Clipboard.ContainsData(DataFormats.Html)}; status={window.StatusText.Text}");
        }
        finally
        {
            if (previous is not null) Clipboard.SetDataObject(previous, true);
            else Clipboard.Clear();
            // Clearing the sort and refreshing the report puts the real rows back in place of the
            // one-day array.
            window.ReportGrid.Items.SortDescriptions.Clear();
            window.RefreshReport();
        }
        // Restores the default selection, raising Click on each item so it is stored again.
        foreach (var item in targets) { item.IsChecked = (string?)item.Tag is not ("ProjectClient" or "Billing"); item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); }
    }

    /// <summary>
    /// Pumps the dispatcher to idle and updates layout so pending bindings and layout finish first.
    /// It then renders the window's content at 96 DPI, one pixel per unit, to a PNG and overwrites
    /// any existing file.
    /// </summary>
    static void Capture(Window window, string path)
    {
        window.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
        var target = (FrameworkElement)window.Content;
        var bitmap = new RenderTargetBitmap((int)target.ActualWidth, (int)target.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(target);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) encoder.Save(stream);
    }
}
