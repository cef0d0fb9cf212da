/*
 * Draws a WPF bar chart of hours per day, with one 245-pixel panel for each calendar month in the
 * report, and can also render that chart to a PNG file. Setting Report resizes the element and
 * asks for a redraw. OnRender draws each month and records each bar's hit area in a shared list.
 * The mouse handlers search that list to show a tooltip, change the cursor and raise DayClicked.
 * SavePng lays out a title, a summary line and the chart off screen, rasterizes them at 96 DPI and
 * writes the image through a temporary file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorlaRa.Core;

namespace TorlaRa;

public sealed class HoursChart : FrameworkElement
{
    /// <summary>
    /// Filled by OnRender and cleared at the start of each render, so mouse lookups only see the
    /// bars from the latest drawing.
    /// </summary>
    private readonly List<(Rect Bounds, DateOnly Day)> _bars = [];
    private Report? _report;
    public event Action<DateOnly>? DayClicked;
    /// <summary>
    /// The height is 245 for each distinct year-month, with at least one panel; for example, days
    /// spread over March and April give 490.
    /// </summary>
    public Report? Report { get => _report; set { _report = value; Height = Math.Max(1, value?.Days.GroupBy(d=>(d.Day.Year,d.Day.Month)).Count()??1) * 245; InvalidateVisual(); } }
    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context); context.DrawRectangle(Brushes.White,null,new Rect(0,0,ActualWidth,ActualHeight)); _bars.Clear();
        // Below 100 pixels wide nothing is drawn, so no bars can be hovered or clicked.
        if(_report==null || ActualWidth<100) return; var months=_report.Days.GroupBy(d=>(d.Day.Year,d.Day.Month)).ToArray();
        var dark=new SolidColorBrush(Color.FromRgb(36,56,70)); var muted=new SolidColorBrush(Color.FromRgb(112,132,145)); var accent=new SolidColorBrush(Color.FromRgb(0,159,154)); var line=new Pen(new SolidColorBrush(Color.FromRgb(230,237,241)),1);
        double dpi=VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for(int m=0;m<months.Length;m++){ var days=months[m].ToArray(); double y0=m*245; draw(days[0].Day.ToString("MMMM yyyy")+" · "+TimeFormat.Duration(days.Sum(d=>d.Seconds)),x:56,y:y0+16,14,dark);
          // The tallest day is rounded up to whole hours, with a minimum of 1, to set the scale;
          // for example, 7.3 hours gives 8, so gridlines are labeled 0, 2, 4, 6 and 8h.
          double chartTop=y0+48; double chartBottom=chartTop+145; double left=56; double width=ActualWidth-56-24; double max=Math.Max(1,Math.Ceiling((double)days.Max(d=>d.Hours))); double bw=width/days.Length;
          for(int i=0;i<=4;i++){double gy=chartBottom-145*i/4; context.DrawLine(line,new Point(left,gy),new Point(left+width,gy)); draw($"{max*i/4:0.#}h",x:8,y:gy-9,11,muted);}
          // Bars are at least 2 pixels tall so that empty days still show, in grey. Each hit area
          // runs 167 pixels down from chartTop, which includes the day label. When bars are
          // narrower than 19 pixels, only every third day is labeled.
          for(int i=0;i<days.Length;i++){double h=(double)days[i].Hours/max*145; double x=left+i*bw+bw*.13; var r=new Rect(x,chartBottom-Math.Max(h,2),bw*.74,Math.Max(h,2)); context.DrawRectangle(days[i].Seconds==0?new SolidColorBrush(Color.FromRgb(204,219,227)):accent,null,r); _bars.Add((new Rect(x,chartTop,bw*.74,167),days[i].Day)); if(bw>=19||i%3==0) draw(days[i].Day.Day.ToString(),x:x+1,y:chartBottom+7,11,muted);}
          draw("Day of month",x:left,y:y0+222,11,muted);
        }
        void draw(string text,double x,double y,double size,Brush color) => context.DrawText(new FormattedText(text,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,color,dpi),new Point(x,y));
    }
    protected override void OnMouseMove(MouseEventArgs e){
        base.OnMouseMove(e);
        // If no bar matches, the default tuple holds a zero-width rectangle, and the Width check
        // treats that as no bar.
        var (Bounds,Day)=_bars.FirstOrDefault(b=>b.Bounds.Contains(e.GetPosition(this)));
        Cursor=Bounds.IsEmpty||Bounds.Width==0?Cursors.Arrow:Cursors.Hand;
        var day=_report?.Days.FirstOrDefault(d=>d.Day==Day);
        ToolTip=day is null?null:$"{day.Day:ddd, MMM d}: {TimeFormat.Duration(day.Seconds)} ({day.Hours:0.######} hours)";
    }
    /// <summary>
    /// The check Width &gt; 0 ignores the default tuple returned when the click misses every bar.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e){ base.OnMouseLeftButtonUp(e); var (Bounds,Day)=_bars.FirstOrDefault(b=>b.Bounds.Contains(e.GetPosition(this))); if(Bounds.Width>0)DayClicked?.Invoke(Day); }
    public static void SavePng(Report report,string path)
    {
        var panel=new StackPanel{Width=1400,Background=Brushes.White,Margin=new Thickness(0)};
        panel.Children.Add(new TextBlock{Text=report.Title,FontFamily=new FontFamily("Segoe UI"),FontSize=26,FontWeight=FontWeights.SemiBold,Foreground=Brushes.Black,Margin=new Thickness(34,26,34,8)});
        panel.Children.Add(new TextBlock{Text=$"{report.RangeLabel}  ·  Total {report.Duration}  ·  {report.Seconds/3600m:0.######} hours",FontFamily=new FontFamily("Segoe UI"),FontSize=18,Foreground=Brushes.DimGray,Margin=new Thickness(34,0,34,10)});
        panel.Children.Add(new HoursChart{Report=report,Margin=new Thickness(26,0,26,20)});
        // Measuring with unbounded height lets the chart's fixed Height decide how tall the bitmap
        // will be.
        panel.Measure(new Size(1400,double.PositiveInfinity)); panel.Arrange(new Rect(panel.DesiredSize)); panel.UpdateLayout();
        var bitmap=new RenderTargetBitmap(1400,(int)Math.Ceiling(panel.ActualHeight),96,96,PixelFormats.Pbgra32); bitmap.Render(panel);
        var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // The PNG is written to a temporary file and then moved over path, replacing any existing
        // file. The finally block deletes the temporary file if the move did not happen.
        try{using(var stream=File.Create(temp))encoder.Save(stream);File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
