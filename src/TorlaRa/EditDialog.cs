/*
 * Builds modal WPF forms for creating and editing clients, projects and time entries. Each static
 * helper creates input controls, filled from an existing record or from defaults. It gives
 * EditDialog a save callback that reads those controls and writes through Store, then adds the
 * controls with Field and shows the dialog. When Save is clicked, a callback that throws keeps the
 * dialog open with the message shown, and one that returns sets DialogResult to true. Rate throws
 * ArgumentException on bad text, so rate errors appear through that same message line.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TorlaRa.Core;
namespace TorlaRa;
internal sealed class EditDialog : Window
{
 /// <summary>
 /// _fields holds the labelled inputs and notes, placed between the title and the red error line,
 /// which sits above the buttons.
 /// </summary>
 readonly StackPanel _fields; readonly TextBlock _error;
 public EditDialog(Window owner, string title, Action save)
 {
  Owner=owner; Title=title; Width=530; SizeToContent=SizeToContent.Height; MaxHeight=850; WindowStartupLocation=WindowStartupLocation.CenterOwner; ResizeMode=ResizeMode.NoResize; Background=Brushes.White;
  var root=new StackPanel{Margin=new Thickness(26)}; Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  root.Children.Add(new TextBlock{Text=title,FontSize=23,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,18)});
  _fields=new StackPanel(); root.Children.Add(_fields); _error=new TextBlock{Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,8)}; root.Children.Add(_error);
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
  // FindResource throws if no "Primary" style can be resolved when the dialog is constructed.
  var cancel=new Button{Content="Cancel",IsCancel=true}; buttons.Children.Add(cancel); var saveButton=new Button{Content="Save",IsDefault=true,Style=(Style)FindResource("Primary")};
  // DialogResult is set only after save() returns. A failing save therefore leaves the window
  // open, and the user can correct the input and retry.
  saveButton.Click+= (_,_)=>{try{save();DialogResult=true;}catch(Exception ex){_error.Text=ex.Message;}}; buttons.Children.Add(saveButton); root.Children.Add(buttons);
 }
 /// <summary>
 /// Each control gets a grey label above it. The same label is used as its automation name, so
 /// assistive tools announce it. The control is returned so callers can keep a typed reference.
 /// </summary>
 public T Field<T>(string label,T control) where T:FrameworkElement { _fields.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,9,0,6),Foreground=Brushes.DimGray}); _fields.Children.Add(control); System.Windows.Automation.AutomationProperties.SetName(control,label); return control; }
 public void Note(string text)=>_fields.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,FontSize=12,Margin=new Thickness(0,10,0,4)});
 /// <summary>
 /// Parses with the current culture and NumberStyles.Number. Accepted values run from 0 through
 /// 100,000,000 inclusive, so "-5", "abc" and "100000001" all throw.
 /// </summary>
 public static decimal Rate(string text){ if(!decimal.TryParse(text,NumberStyles.Number,CultureInfo.CurrentCulture,out var r)||r<0||r>100000000)throw new ArgumentException("Enter a non-negative hourly rate, up to 100,000,000."); return r; }
 public static bool Client(Window owner,Store store,Client? client=null)
 {
  // A new client starts with an empty name, currency USD and rate 0.
  var name=new TextBox{Text=client?.Name??""}; var currency=new TextBox{Text=client?.Currency??"USD"}; var rate=new TextBox{Text=(client?.Rate??0).ToString(CultureInfo.CurrentCulture)}; var archived=new CheckBox{Content="Archive client",IsChecked=client?.Archived==true};
  // Id 0 marks a new client. Rate runs inside the callback, so bad rate text surfaces as the
  // dialog's error message.
  var d=new EditDialog(owner,client==null?"New client":"Edit client",()=>store.SaveClient(client?.Id??0,name.Text,currency.Text,Rate(rate.Text),archived.IsChecked==true));
  d.Field("Client / Company",name);d.Field("Currency (USD, EUR…)",currency);d.Field("Default hourly rate",rate);d.Field("Status",archived); d.Note("Rate and currency changes apply to future entries. Existing entries retain their recorded rate and currency. Archiving retains all history."); return d.ShowDialog()==true;
 }
 public static long? Project(Window owner,Store store,TorlaRa.Core.Project? project=null)
 {
  // Archived clients are hidden, except the one the edited project already belongs to. The client
  // box is enabled only for new projects. saved stays null unless a save succeeds, so cancelling
  // returns null.
  long? saved=null; var clients=store.Clients().Where(c=>!c.Archived||c.Id==project?.ClientId).ToList(); var client=new ComboBox{ItemsSource=clients,DisplayMemberPath="Name",SelectedItem=clients.FirstOrDefault(c=>c.Id==project?.ClientId)??clients.FirstOrDefault(),IsEnabled=project==null}; var name=new TextBox{Text=project?.Name??""};
  // A project with no RateOverride opens with "Use client rate" checked and an empty override box.
  var rate=new TextBox{Text=project?.RateOverride?.ToString(CultureInfo.CurrentCulture)??""};var inherit=new CheckBox{Content="Use client rate",IsChecked=project?.RateOverride==null};var billable=new CheckBox{Content="Billable by default",IsChecked=project?.Billable??true};var archived=new CheckBox{Content="Archive project",IsChecked=project?.Archived==true};
  // With inherit checked the override is null and the rate text is never parsed, so leftover
  // invalid text in that box does not block saving.
  var d=new EditDialog(owner,project==null?"New project":"Edit project",()=>{if(client.SelectedItem is not Client c)throw new ArgumentException("Create or select a client first."); saved=store.SaveProject(project?.Id??0,c.Id,name.Text,inherit.IsChecked==true?null:Rate(rate.Text),billable.IsChecked==true,archived.IsChecked==true);});
  // The initial SetRate call sets the box's enabled state and the checkbox caption before the
  // dialog is first shown.
  inherit.Checked+=(_,_)=>SetRate();inherit.Unchecked+=(_,_)=>SetRate();client.SelectionChanged+=(_,_)=>SetRate();SetRate();
  d.Field("Client / Company",client);d.Field("Project name",name);d.Field("Hourly rate",inherit);d.Field("Project override",rate);d.Field("Billing",billable);d.Field("Status",archived);d.Note("New entries inherit the current client rate unless overridden. Rate changes leave past work unchanged."); d.ShowDialog(); return saved;
  // The caption shows the selected client's terms with two decimals, for example "Use client rate
  // — USD 85.00/hour".
  void SetRate(){rate.IsEnabled=inherit.IsChecked!=true; inherit.Content=client.SelectedItem is Client c?$"Use client rate — {c.Currency} {c.Rate:0.00}/hour":"Use client rate";}
 }
 public static bool Entry(Window owner,Store store,TimeEntry? entry=null,long? selectedProject=null)
 {
  // Projects that are archived, or whose client is archived, are hidden, except the project of the
  // entry being edited.
  var projects=store.Projects().Where(p=>!(p.Archived||p.ClientArchived)||p.Id==entry?.ProjectId).ToList();
  var project=new ComboBox{ItemsSource=projects,DisplayMemberPath="DisplayName",SelectedItem=projects.FirstOrDefault(p=>p.Id==(entry?.ProjectId??selectedProject))??projects.FirstOrDefault()};
  // A new entry defaults to the hour ending now. Its rate comes from the entry, else the selected
  // project's EffectiveRate, else 0.
  var now=DateTime.Now; var description=new TextBox{Text=entry?.Description??""}; var startTime=new TextBox{Text=(entry?.Start.LocalDateTime??now.AddHours(-1)).ToString("HH:mm:ss")}; var endTime=new TextBox{Text=(entry?.End?.LocalDateTime??now).ToString("HH:mm:ss")}; var rate=new TextBox{Text=(entry?.Rate??(project.SelectedItem as TorlaRa.Core.Project)?.EffectiveRate??0).ToString(CultureInfo.CurrentCulture)};
  var startDate=new DatePicker{SelectedDate=(entry?.Start.LocalDateTime??now.AddHours(-1)).Date}; var endDate=new DatePicker{SelectedDate=entry?.End?.LocalDateTime.Date??now.Date};
  // "??" binds looser than "!=". Without an entry, Billable is true unless the selected project's
  // Billable is false, and it is also true when no project exists.
  var billable=new CheckBox{Content="Billable",IsChecked=entry?.Billable??(project.SelectedItem as TorlaRa.Core.Project)?.Billable!=false}; var invoiced=new CheckBox{Content="Already invoiced",IsChecked=entry?.Invoiced==true};
  // Reselecting the entry's own project restores its recorded rate and billable flag. Any other
  // project loads its current EffectiveRate and default.
  project.SelectionChanged+=(_,_)=>{if(project.SelectedItem is TorlaRa.Core.Project p){rate.Text=((entry?.ProjectId==p.Id)?entry.Rate:p.EffectiveRate).ToString(CultureInfo.CurrentCulture);billable.IsChecked=((entry?.ProjectId==p.Id)?entry.Billable:p.Billable);}};
  var d=new EditDialog(owner,entry==null?"Add time":"Edit time entry",()=>{
   if(project.SelectedItem is not TorlaRa.Core.Project p||startDate.SelectedDate==null||endDate.SelectedDate==null)throw new ArgumentException("Select a project and both dates."); store.SaveEntry(entry?.Id??0,p.Id,description.Text,TimeFormat.ParseLocal(startDate.SelectedDate.Value,startTime.Text,entry?.Start),TimeFormat.ParseLocal(endDate.SelectedDate.Value,endTime.Text,entry?.End),Rate(rate.Text),billable.IsChecked==true,invoiced.IsChecked==true,entry);});
  d.Field("Project · Client",project);d.Field("Description (optional)",description);
  // The date picker sits in the left column and the time text in the right.
  var dates=new Grid{ColumnDefinitions={new ColumnDefinition(),new ColumnDefinition()}}; dates.Children.Add(startDate); dates.Children.Add(startTime); Grid.SetColumn(startTime,1);
  var endDates=new Grid{ColumnDefinitions={new ColumnDefinition(),new ColumnDefinition()}}; endDates.Children.Add(endDate); endDates.Children.Add(endTime); Grid.SetColumn(endTime,1);
  d.Field("Start date and time",dates);d.Field("End date and time",endDates);d.Field("Recorded hourly rate",rate);d.Field("Billing",billable);d.Field("Invoice status",invoiced);d.Note("Times use this computer’s local time zone. For overnight entries, set the end date to the following day."); return d.ShowDialog()==true;
 }
}
