using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using TorlaRa.Core;
using Clipboard = System.Windows.Clipboard;
using Path = System.IO.Path;

namespace TorlaRa;

public partial class MainWindow: Window
{
    private readonly Store _store;
    private readonly System.Windows.Threading.DispatcherTimer _clock;
    /// <summary>
    /// Set only at the end of the constructor; handlers check it so selection events raised by
    /// InitializeComponent and setup do nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while Refresh reassigns the filter lists, so ClientFilterChanged does not reset the
    /// project filter that Refresh is trying to keep.
    /// </summary>
    private bool _changingFilters;
    /// <summary>
    /// True while code writes both date pickers, so CustomDateChanged does not switch the preset to
    /// "Custom range" or clear _rangeMonths.
    /// </summary>
    private bool _settingRange;
    /// <summary>
    /// Calendar months per step for ShiftRange (1, 3 or 12); 0 means step by the range's day count
    /// instead.
    /// </summary>
    private int _rangeMonths;
    /// <summary>
    /// Group-header converter for the entry list: the group name is an entry's DateLabel, looked up
    /// in per-day second totals built from the same closed entries, so each group key has a total.
    /// </summary>
    private sealed class DayTotalConverter: IValueConverter
    {
        private Dictionary<string, long> totals;
        public DayTotalConverter(Dictionary<string, long> totals) { this.totals = totals; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => $"{value}    ·    {TimeFormat.Duration(totals[(string) value])}";

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
    /// <summary>
    /// data_version recorded at the last Refresh and compared on every tick.
    /// </summary>
    private long _lastDataVersion;
    private readonly SqliteConnection _changeMonitor;
    /// <summary>
    /// Open entry (End is null) found by the last Refresh; null when no timer runs.
    /// </summary>
    private TimeEntry? _running;
    /// <summary>
    /// Last built report, read by the chart day click, exports, copy and invoicing; null until
    /// RefreshReport succeeds.
    /// </summary>
    private Report? _report;
    /// <summary>
    /// Lets OnClosing skip the active-timer prompt when CloseForUpdate closes the window.
    /// </summary>
    private bool _closingForUpdate;

    public MainWindow(Store store)
    {
        _store = store;
        InitializeComponent();
        // Defaults are every clipboard column except ProjectClient and Billing; they stay in
        // effect when no saved file exists or it deserializes to null.
        string[] defaultCopyColumns = ReportClipboard.Columns
            .Where(c => c.Key is not ("ProjectClient" or "Billing"))
            .Select(c => c.Key)
            .ToArray();
        var copySettings = store.Path + ".copy-columns.json";
        // Only IO, access and JSON errors are caught; the message goes to the status bar and the
        // defaults remain.
        try { if (File.Exists(copySettings)) defaultCopyColumns = JsonSerializer.Deserialize<string[]>(File.ReadAllText(copySettings)) ?? defaultCopyColumns; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { StatusText.Text = "Could not load copy columns: " + ex.Message; }
        foreach (var column in ReportClipboard.Columns)
        {
            // StaysOpenOnClick lets several columns be toggled without the menu closing each time.
            var item = new MenuItem { Header = column.Header, Tag = column.Key, IsCheckable = true, StaysOpenOnClick = true, IsChecked = defaultCopyColumns.Contains(column.Key) };
            item.Click += (_, _) => Try(() => {
                // Each toggle saves the full checked set in menu order, not just the clicked
                // column.
                var selectedColumns = CopyColumnsMenu.Items.Cast<MenuItem>().Where(i => i.IsChecked).Select(i => (string) i.Tag!).ToArray();
                CopyDataButton.IsEnabled = selectedColumns.Length > 0;
                // Writing to a uniquely named temp file and then moving it over the settings file
                // keeps a failed write from leaving a partial file; finally removes the temp file
                // if the move did not happen.
                var tempPath = copySettings + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.WriteAllText(tempPath, JsonSerializer.Serialize(selectedColumns)); File.Move(tempPath, copySettings, true); }
                finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
            });
            CopyColumnsMenu.Items.Add(item);
        }
        // Same rule as in the click handler: copying needs at least one checked column.
        CopyDataButton.IsEnabled = CopyColumnsMenu.Items.Cast<MenuItem>().Any(i => i.IsChecked);
        // Pooling is off so that Dispose closes the file connection rather than returning it to a
        // pool.
        _changeMonitor = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = store.Path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        _changeMonitor.Open();
        // These strings must match the switch in PresetChanged and the "Custom range" checks.
        RangePreset.ItemsSource = new[] { "Today", "Yesterday", "This week", "Last week", "This month", "Last month", "This quarter", "Last quarter", "This year", "Last year", "Custom range" };
        // DispatcherTimer ticks on the UI thread, so SynchronizeTimer may touch controls directly.
        _clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => SynchronizeTimer();
        _clock.Start();
        // Narrows the grid to one day of the current report and switches to tab 1; the report
        // itself is not rebuilt, so Apply shows the full range again.
        Chart.DayClicked += day =>
        {
            if (_report is null) return;
            ReportGrid.ItemsSource = _report.Rows.Where(r => r.Day == day).OrderByDescending(r => r.Start).ToArray();
            ReportTabs.SelectedIndex = 1;
            StatusText.Text = $"Showing {day:MMMM d, yyyy}. Apply the report again to show the full range.";
        };
        // Order matters: Refresh runs while no dates are set, so it skips the report; selecting
        // "This month" then fires PresetChanged, which sets the dates and builds the report;
        // checking TrackerNav fires Navigate to show the tracker page.
        _ready = true;
        Refresh();
        RangePreset.SelectedItem = "This month";
        TrackerNav.IsChecked = true;
        Closing += OnClosing;
        // Stops the tick before disposing the monitor connection that every tick reads.
        Closed += (_, _) => { _clock.Stop(); _changeMonitor.Dispose(); };
    }

    internal void Restore()
    {
        Show();
        // Show alone does not bring back a minimized window.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        _ = Activate();
    }

    private void Navigate(object sender, RoutedEventArgs e)
    {
        if (!_ready || sender is not RadioButton button) return;
        // All pages are hidden first; an unknown tag leaves every page hidden and the title
        // unchanged.
        TrackerPage.Visibility = ReportsPage.Visibility = ClientsPage.Visibility = ProjectsPage.Visibility = Visibility.Collapsed;
        switch (button.Tag as string)
        {
            case "Tracker": TrackerPage.Visibility = Visibility.Visible; PageTitle.Text = "Time Tracker"; break;
            // The report is rebuilt each time the page is shown; missing dates surface through
            // Try.
            case "Reports": ReportsPage.Visibility = Visibility.Visible; PageTitle.Text = "Reports"; Try(RefreshReport); break;
            case "Clients": ClientsPage.Visibility = Visibility.Visible; PageTitle.Text = "Clients"; break;
            case "Projects": ProjectsPage.Visibility = Visibility.Visible; PageTitle.Text = "Projects"; break;
        }
    }

    internal void Refresh()
    {
        // The version is read before loading, so a commit that lands during the reload changes the
        // version and triggers another refresh on the next tick.
        _lastDataVersion = ReadDataVersion();
        var projects = _store.Projects();
        var clients = _store.Clients();
        var entries = _store.Entries();
        // Current selections are captured first because assigning a new ItemsSource drops them.
        var selectedTimer = (TimerProject.SelectedItem as Project)?.Id;
        var clientFilter = (ClientFilter.SelectedItem as Client)?.Id ?? 0;
        var projectFilter = (ProjectFilter.SelectedItem as Project)?.Id ?? 0;
        // SingleOrDefault throws if more than one entry is open.
        _running = entries.SingleOrDefault(e => e.End is null);

        // Archived projects and projects of archived clients are hidden, but the running entry's
        // project is kept so the running timer still shows it.
        TimerProject.ItemsSource = projects.Where(p => (!p.Archived && !p.ClientArchived) || p.Id == _running?.ProjectId).ToArray();
        // Prefers the running project, then the previous selection, then the first project; null
        // when the list is empty.
        TimerProject.SelectedItem = ((IEnumerable<Project>) TimerProject.ItemsSource).FirstOrDefault(p => p.Id == (_running?.ProjectId ?? selectedTimer)) ?? ((IEnumerable<Project>) TimerProject.ItemsSource).FirstOrDefault();
        if (_running is not null) DescriptionBox.Text = _running.Description;
        // Project and description are locked while a timer runs.
        DescriptionBox.IsEnabled = TimerProject.IsEnabled = _running is null;
        TimerButton.Content = _running is null ? "START" : "STOP";
        ClientsGrid.ItemsSource = clients;
        ProjectsGrid.ItemsSource = projects;
        _changingFilters = true;
        // A synthetic client with Id 0 is placed first; Id 0 means no filter throughout this
        // window.
        ClientFilter.ItemsSource = new[] { new Client(0, "All clients", "", 0, false) }.Concat(clients).ToArray();
        ClientFilter.SelectedItem = ((IEnumerable<Client>) ClientFilter.ItemsSource).FirstOrDefault(c => c.Id == clientFilter) ?? ((IEnumerable<Client>) ClientFilter.ItemsSource).First();
        SetProjectFilter(projectFilter);
        _changingFilters = false;

        // The open entry is left out of the list and the day totals.
        var closedEntries = entries.Where(e => e.End is not null).ToList();
        var view = new ListCollectionView(closedEntries);
        var dayTotals = closedEntries.GroupBy(e => e.DateLabel).ToDictionary(g => g.Key, g => g.Sum(e => e.Seconds));
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(TimeEntry.DateLabel), new DayTotalConverter(dayTotals)));
        EntriesGrid.ItemsSource = view;
        TrackerEmpty.Visibility = closedEntries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var today = DateOnly.FromDateTime(DateTime.Now);
        // (DayOfWeek + 6) % 7 counts days since Monday: Sunday is 0, giving 6, so the week starts
        // six days back.
        var weekStart = today.AddDays(-(((int) today.DayOfWeek + 6) % 7));
        WeekTotal.Text = "This week · " + ReportBuilder.Build(entries, weekStart, today, "This week").Duration;
        UpdateClock();
        // Not wrapped in Try, so report errors reach the caller.
        if (FromDate.SelectedDate is not null && ToDate.SelectedDate is not null) RefreshReport();
    }

    private void UpdateClock()
    {
        // Whole seconds from the UtcTicks difference, so offsets do not matter; a start later than
        // now is clamped to 0.
        var seconds = _running is null ? 0 : Math.Max(0, (TimeFormat.Now.UtcTicks - _running.Start.UtcTicks) / TimeSpan.TicksPerSecond);
        TimerLabel.Text = TimeFormat.Duration(seconds);
    }

    internal void SynchronizeTimer()
    {
        try
        {
            // Cheap check every second; the full reload runs only when something changed.
            var active = _store.Entries(runningOnly: true).SingleOrDefault();
            var markerChanged = active?.Id != _running?.Id;
            var dataChanged = ReadDataVersion() != _lastDataVersion;
            if (markerChanged || dataChanged)
            {
                // Computed before Refresh overwrites _running; Refresh only sets the description
                // while a timer runs, so a timer stopped elsewhere needs the box cleared here.
                var stoppedElsewhere = _running is not null && active is null;
                Refresh();
                if (stoppedElsewhere) DescriptionBox.Clear();
                StatusText.Text = active is null ? "Time entries refreshed." : "Timer started. Its start time is saved.";
                return;
            }
            UpdateClock();
        }
        catch (Exception ex) { StatusText.Text = "Could not refresh timer: " + ex.Message; }
    }

    /// <summary>
    /// data_version changes when another connection commits to the file, including this window's
    /// own Store writes; handlers call Refresh after writing, which records the new value, so their
    /// own edits do not cause a second reload.
    /// </summary>
    private long ReadDataVersion()
    {
        using var command = _changeMonitor.CreateCommand();
        command.CommandText = "PRAGMA data_version";
        return (long) command.ExecuteScalar()!;
    }

    /// <summary>
    /// Handlers throw ArgumentException with a user-facing text; every exception is shown in both
    /// the status bar and a warning box.
    /// </summary>
    private void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { StatusText.Text = ex.Message; _ = MessageBox.Show(this, ex.Message, "TorlaRa", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void TimerClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        // Stops the open entry at the current time; otherwise starts one for the selected project
        // with the description typed so far.
        if (_running is not null) { _store.Stop(TimeFormat.Now, _running.Id); DescriptionBox.Clear(); StatusText.Text = "Time entry saved."; }
        else
        {
            var project = TimerProject.SelectedItem as Project
                ?? throw new ArgumentException("Create a client and project before starting your timer.");
            _store.Start(project.Id, DescriptionBox.Text, TimeFormat.Now);
            StatusText.Text = "Timer running. Its start time is saved on this computer.";
        }
        // Refresh reloads _running, so the button label and locked controls follow the saved
        // state.
        Refresh();
    });

    private void NewClientClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        if (EditDialog.Client(this, _store)) { Refresh(); StatusText.Text = "Client saved."; }
    });

    private void EditClientClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        if (ClientsGrid.SelectedItem is not Client client) throw new ArgumentException("Select a client to edit.");
        if (EditDialog.Client(this, _store, client)) Refresh();
    });

    private void NewProjectClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        // With no active client, a project cannot be created, so the client dialog runs first;
        // cancelling it aborts.
        if (!_store.Clients().Any(c => !c.Archived))
        {
            if (!EditDialog.Client(this, _store)) return;
            Refresh();
        }
        var id = EditDialog.Project(this, _store);
        // The new project is selected for the timer; FirstOrDefault gives null if it is not in the
        // timer list.
        if (id is not null) { Refresh(); TimerProject.SelectedItem = ((IEnumerable<Project>) TimerProject.ItemsSource).FirstOrDefault(p => p.Id == id); StatusText.Text = "Project saved."; }
    });

    private void EditProjectClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        if (ProjectsGrid.SelectedItem is not Project project) throw new ArgumentException("Select a project to edit.");
        if (EditDialog.Project(this, _store, project) is not null) Refresh();
    });

    private void AddTimeClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        // A new entry dialog, prefilled with the timer's selected project when there is one.
        if (EditDialog.Entry(this, _store, null, (TimerProject.SelectedItem as Project)?.Id)) Refresh();
    });

    private void EditEntryClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        if (EntriesGrid.SelectedItem is not TimeEntry entry) return;
        if (EditDialog.Entry(this, _store, entry)) Refresh();
    });

    private void EditReportEntry(object sender, RoutedEventArgs e) => Try(() =>
    {
        if (ReportGrid.SelectedItem is not ReportRow row) return;
        if (EditDialog.Entry(this, _store, row.Entry)) Refresh();
    });

    private void ContinueClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        if (_running is not null) throw new ArgumentException("Stop the active timer first.");
        if (EntriesGrid.SelectedItem is not TimeEntry entry) throw new ArgumentException("Select an entry to continue.");
        // Starts a new running entry that copies the project and description; the selected entry
        // is unchanged.
        _store.Start(entry.ProjectId, entry.Description, TimeFormat.Now);
        Refresh();
        StatusText.Text = "Started a new session for the selected entry.";
    });

    private void DeleteEntryClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        if (EntriesGrid.SelectedItem is not TimeEntry entry) throw new ArgumentException("Select an entry to delete.");
        if (MessageBox.Show(this, $"Delete this {entry.Duration} entry? This cannot be undone.", "Delete time entry", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _store.DeleteEntry(entry.Id);
        Refresh();
    });

    /// <summary>
    /// A client chosen by the user resets the project filter to "All projects", because the old
    /// project may belong to another client.
    /// </summary>
    private void ClientFilterChanged(object sender, SelectionChangedEventArgs e) { if (_ready && !_changingFilters) SetProjectFilter(0); }

    private void SetProjectFilter(long selected)
    {
        var clientId = (ClientFilter.SelectedItem as Client)?.Id ?? 0;
        // Placeholder project with Id 0 stands for no project filter; client 0 lists every
        // project, archived ones included.
        var projects = new[] { new Project(0, 0, "All projects", "", "", 0, null, true, false, false) }
            .Concat(_store.Projects().Where(p => clientId == 0 || p.ClientId == clientId)).ToArray();
        ProjectFilter.ItemsSource = projects;
        // Falls back to the placeholder when the wanted project is not in the new list.
        ProjectFilter.SelectedItem = projects.FirstOrDefault(p => p.Id == selected) ?? projects[0];
    }

    private void PresetChanged(object sender, SelectionChangedEventArgs e)
    {
        // "Custom range" leaves the current dates as they are.
        if (!_ready || RangePreset.SelectedItem is not string preset || preset == "Custom range") return;
        var today = DateTime.Today;
        var weekStart = today.AddDays(-(((int) today.DayOfWeek + 6) % 7));
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Month 8 gives (7 / 3) * 3 + 1 = 7, so the quarter starts in July; month 1 gives 1.
        var quarterStart = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
        var (from, to) = preset switch
        {
            "Today" => (today, today),
            "Yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "This week" => (weekStart, weekStart.AddDays(6)),
            "Last week" => (weekStart.AddDays(-7), weekStart.AddDays(-1)),
            "This month" => (monthStart, monthStart.AddMonths(1).AddDays(-1)),
            "Last month" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "This quarter" => (quarterStart, quarterStart.AddMonths(3).AddDays(-1)),
            "Last quarter" => (quarterStart.AddMonths(-3), quarterStart.AddDays(-1)),
            "This year" => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31)),
            _ => (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31))
        };
        // Month presets give 1, quarters 3, years 12; day and week presets give 0, so they step by
        // day count.
        _rangeMonths = preset.Contains("month", StringComparison.OrdinalIgnoreCase) ? 1
            : preset.Contains("quarter", StringComparison.OrdinalIgnoreCase) ? 3
            : preset.Contains("year", StringComparison.OrdinalIgnoreCase) ? 12 : 0;
        _settingRange = true;
        // finally clears the guard even if a picker assignment throws.
        try { FromDate.SelectedDate = from; ToDate.SelectedDate = to; }
        finally { _settingRange = false; }
        Try(RefreshReport);
    }

    private void CustomDateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _settingRange) return;
        // A date picked by hand turns off month stepping; selecting "Custom range" fires
        // PresetChanged, which returns early.
        _rangeMonths = 0;
        RangePreset.SelectedItem = "Custom range";
    }
    private void PreviousRange(object sender, RoutedEventArgs e) => ShiftRange(-1);
    private void NextRange(object sender, RoutedEventArgs e) => ShiftRange(1);

    private void ShiftRange(int direction) => Try(() =>
    {
        if (FromDate.SelectedDate is not { } start || ToDate.SelectedDate is not { } end) return;
        if (_rangeMonths > 0)
        {
            // End is recomputed from the new start so month lengths stay right: January 1 to 31
            // moves to February 1 to its last day.
            start = start.AddMonths(direction * _rangeMonths);
            end = start.AddMonths(_rangeMonths).AddDays(-1);
        }
        else
        {
            // Shifts by the inclusive day count, so a Monday-to-Sunday range of 7 days moves a
            // whole week.
            var days = (end - start).Days + 1;
            start = start.AddDays(days * direction);
            end = end.AddDays(days * direction);
        }
        // PresetChanged returns early for "Custom range", so _rangeMonths survives and repeated
        // steps keep month stepping.
        RangePreset.SelectedItem = "Custom range";
        _settingRange = true;
        try { FromDate.SelectedDate = start; ToDate.SelectedDate = end; }
        finally { _settingRange = false; }
        RefreshReport();
    });

    private void ApplyReport(object sender, RoutedEventArgs e) => Try(RefreshReport);

    internal void RefreshReport()
    {
        if (FromDate.SelectedDate is not { } fromDate || ToDate.SelectedDate is not { } toDate)
            throw new ArgumentException("Choose a start and end date.");
        var client = ClientFilter.SelectedItem as Client;
        var project = ProjectFilter.SelectedItem as Project;
        // A chosen project names the report before a chosen client; Id 0 placeholders count as no
        // filter and are passed as null.
        var title = project is { Id: > 0 } ? project.DisplayName
            : client is { Id: > 0 } ? client.Name : "All clients · All projects";
        if (UnbilledFilter.IsChecked == true) title += " · Unbilled work";
        _report = ReportBuilder.Build(_store.Entries(), DateOnly.FromDateTime(fromDate), DateOnly.FromDateTime(toDate), title,
            client is { Id: > 0 } ? client.Id : null, project is { Id: > 0 } ? project.Id : null, UnbilledFilter.IsChecked == true);
        Chart.Report = _report;
        ChartTitle.Text = title;
        ReportGrid.ItemsSource = _report.Rows.OrderByDescending(r => r.Start).ToArray();
        // Decimal hours with up to six places: 5400 seconds shows as 1.5.
        ReportTotal.Text = $"Total {_report.Duration}  ·  {_report.Seconds / 3600m:0.######} hours";
        // An empty amount label is shown as 0.00.
        ReportAmount.Text = _report.RangeLabel + "  ·  Billable amount: " + (_report.AmountLabel.Length > 0 ? _report.AmountLabel : "0.00");
    }

    internal string ExportFileName(string extension)
    {
        var client = ClientFilter.SelectedItem as Client;
        var project = ProjectFilter.SelectedItem as Project;
        // When a project is chosen, the client name comes from the project rather than the client
        // filter.
        var scopeName = project is { Id: > 0 } ? project.ClientName : client is { Id: > 0 } ? client.Name : null;
        var projectName = project is { Id: > 0 } ? project.Name : null;
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var scope = string.Join("-", new[] { "TorlaRa" }.Concat(new string?[] { scopeName, projectName }
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n =>
            {
                // Characters not allowed in file names become '_'.
                var safe = new string(n!.Select(c => invalidCharacters.Contains(c) ? '_' : c).ToArray()).Trim();
                // Cut to 80 characters, or 79 when the 80th would be a high surrogate, so a
                // surrogate pair is not split.
                return safe.Length > 80 ? safe[..(char.IsHighSurrogate(safe[79]) ? 79 : 80)] : safe;
            })));
        // Result is "TorlaRa-{client}-{project}-{from}-{to}.{extension}", with absent parts and
        // their dashes left out; _report must already be built.
        return $"{scope}-{_report!.From:yyyy-MM-dd}-{_report.To:yyyy-MM-dd}.{extension}";
    }

    private void ExportPng(object sender, RoutedEventArgs e) => Try(() =>
    {
        // Rebuilding first makes the export follow the current filters even if a single chart day
        // is showing.
        RefreshReport();
        var dialog = new SaveFileDialog { Filter = "PNG chart|*.png", FileName = ExportFileName("png") };
        if (dialog.ShowDialog(this) == true) { HoursChart.SavePng(_report!, dialog.FileName); StatusText.Text = "Chart saved: " + dialog.FileName; }
    });

    private void ExportExcel(object sender, RoutedEventArgs e) => Try(() =>
    {
        RefreshReport();
        var dialog = new SaveFileDialog { Filter = "Excel workbook|*.xlsx", FileName = ExportFileName("xlsx") };
        if (dialog.ShowDialog(this) == true) { ExcelExport.Save(_report!, dialog.FileName); StatusText.Text = "Workbook saved: " + dialog.FileName; }
    });

    private void ChooseCopyColumns(object sender, RoutedEventArgs e) { CopyColumnsMenu.PlacementTarget = CopyColumnsButton; CopyColumnsMenu.IsOpen = true; }

    private void CopyReportData(object sender, RoutedEventArgs e) => Try(() =>
    {
        // Copies the rows shown in the grid, which may be one day after a chart click, not the
        // whole report.
        var rows = ReportGrid.Items.Cast<ReportRow>().ToArray();
        var columns = CopyColumnsMenu.Items.Cast<MenuItem>().Where(i => i.IsChecked).Select(i => (string) i.Tag!);
        // The true argument keeps the data on the clipboard after the application exits.
        Clipboard.SetDataObject(ReportClipboard.Create(rows, columns), true);
        StatusText.Text = $"Copied {rows.Length} detailed {(rows.Length == 1 ? "entry" : "entries")}. Paste into Word or Excel.";
    });

    private void MarkInvoiced(object sender, RoutedEventArgs e) => Try(() =>
    {
        // Rebuilt first so the store marks exactly the entries of the current filters.
        RefreshReport();
        if (_report!.Rows.Count == 0) throw new ArgumentException("There are no entries in this report.");
        if (MessageBox.Show(this, "Mark all billable entries in this report as invoiced? Exporting does not change invoice status.", "Mark invoiced", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _store.MarkInvoiced(_report, true);
        // Refresh also rebuilds the report, so it shows the new invoice state.
        Refresh();
        StatusText.Text = "Entries marked invoiced. Edit an entry to mark it unbilled again.";
    });

    private void BackupClick(object sender, RoutedEventArgs e) => Try(() =>
    {
        var dialog = new SaveFileDialog { Filter = "SQLite backup|*.sqlite", FileName = $"TorlaRa-backup-{DateTime.Now:yyyy-MM-dd-HHmmss}.sqlite" };
        if (dialog.ShowDialog(this) == true) { _store.Backup(dialog.FileName); StatusText.Text = "Backup saved: " + dialog.FileName; }
    });

    private void ExitClick(object sender, RoutedEventArgs e) => Close();

    internal void CloseForUpdate()
    {
        // A hidden window is not closed here.
        if (!IsVisible) return;
        if (OwnedWindows.OfType<EditDialog>().FirstOrDefault(dialog => dialog.IsVisible) is { } editDialog)
        {
            StatusText.Text = "Finish or cancel the open edit so TorlaRa setup can continue.";
            // Closing is put off until the open edit dialog closes; the retry is posted through
            // the dispatcher and runs only if the update is still in progress.
            editDialog.Closed += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                if (InstanceControl.UpdateInProgress) CloseForUpdate();
            });
            return;
        }
        // Makes OnClosing skip the active-timer prompt.
        _closingForUpdate = true;
        Close();
    }

    /// <summary>
    /// Exceptions are caught inside ConnectClients, so this async void handler does not throw them.
    /// </summary>
    private async void ConnectionsClick(object sender, RoutedEventArgs e) => await ConnectClients(true);

    internal async Task ConnectClients(bool retry)
    {
        try
        {
            // Registration runs on the thread pool, off the UI thread; its inputs are the tool's
            // exe beside the application, the user profile, a JSON file beside the database,
            // CODEX_HOME, the retry flag, the database path and the roaming application data
            // folder.
            var results = await Task.Run(() => ClientRegistration.Register(
                Path.Combine(AppContext.BaseDirectory, "TorlaRa.Mcp.exe"),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Path.Combine(Path.GetDirectoryName(_store.Path)!, "ai-connections.json"),
                Environment.GetEnvironmentVariable("CODEX_HOME"),
                retry,
                _store.Path,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
            StatusText.Text = string.Join("  ", results);
            // The results dialog appears only when retry is true, as it is for the Connections
            // button.
            if (retry) new ConnectionsDialog(this, results).ShowDialog();
        }
        catch (Exception ex) { StatusText.Text = "AI connection setup: " + ex.Message; }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_closingForUpdate) return;
        try
        {
            // Asks the store rather than _running, so a timer started elsewhere since the last
            // tick is also found.
            var active = _store.Entries(runningOnly: true).SingleOrDefault();
            if (active is null) return;
            var answer = MessageBox.Show(this, "Stop the active timer before exiting?\n\nYes: save and stop. No: keep counting while TorlaRa is closed. Cancel: stay here.", "Active timer", MessageBoxButton.YesNoCancel);
            // Yes stops the entry and closes, No closes with the timer still counting, Cancel
            // keeps the window open.
            e.Cancel = answer == MessageBoxResult.Cancel;
            if (answer == MessageBoxResult.Yes) _store.Stop(TimeFormat.Now, active.Id);
        }
        catch (Exception ex) { e.Cancel = true; _ = MessageBox.Show(this, ex.Message); }
    }
}
