// Stand-in for OxyPlot.Wpf (not served here): the chart elements and properties that the views of
// SMLoggerFree use. Plot draws the points of its visible series as plain lines, with grid lines
// where an axis asks for them; it is not OxyPlot's renderer.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
  public class Plot : FrameworkElement
  {
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(Plot), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();
    public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();

    public Plot()
    {
      Series.CollectionChanged += Attach;
      Axes.CollectionChanged += Attach;
    }

    private void Attach(object sender, NotifyCollectionChangedEventArgs e)
    {
      foreach (PlotElement element in e.NewItems ?? new PlotElement[0])
      {
        element.Plot = this;
        element.SetBinding(DataContextProperty, new Binding("DataContext") { Source = this });
      }
      InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
      Rect area = new Rect(40, 24, System.Math.Max(ActualWidth - 50, 1), System.Math.Max(ActualHeight - 34, 1));
      context.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), area);
      void Text(string text, double size, double x, double y)
      {
        context.DrawText(new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, Brushes.Black, 1), new Point(x, y));
      }
      Text(Title, 14, area.Left, 2);
      // This stub draws nine fixed grid lines each way when any axis has a grid thickness. OxyPlot
      // instead draws grid lines at each axis's own ticks.
      double gridThickness = Axes.Select(x => x.MajorGridlineThickness).DefaultIfEmpty(0).Max();
      for (int i = 1; gridThickness > 0 && i < 10; i++)
      {
        Pen grid = new Pen(Brushes.LightGray, gridThickness);
        context.DrawLine(grid, new Point(area.Left + area.Width * i / 10, area.Top), new Point(area.Left + area.Width * i / 10, area.Bottom));
        context.DrawLine(grid, new Point(area.Left, area.Top + area.Height * i / 10), new Point(area.Right, area.Top + area.Height * i / 10));
      }
      var visible = Series.Where(x => x.Visibility == Visibility.Visible && x.ItemsSource != null)
        .Select(x => new { Series = x, Points = x.ItemsSource.Cast<DataPoint>().ToList() })
        .Where(x => x.Points.Count > 0).ToList();
      if (visible.Count == 0)
      {
        return;
      }
      // All visible series share one range fitted exactly to their points, and the axes take no
      // part in scaling. In OxyPlot, each axis sets its own range and labels.
      double minX = visible.Min(x => x.Points.Min(p => p.X));
      double maxX = visible.Max(x => x.Points.Max(p => p.X));
      double minY = visible.Min(x => x.Points.Min(p => p.Y));
      double maxY = visible.Max(x => x.Points.Max(p => p.Y));
      double width = maxX > minX ? maxX - minX : 1;
      double height = maxY > minY ? maxY - minY : 1;
      foreach (var line in visible)
      {
        Point[] points = line.Points.Select(p => new Point(area.Left + (p.X - minX) / width * area.Width, area.Bottom - (p.Y - minY) / height * area.Height)).ToArray();
        // Line width is fixed at 1.5, and no markers, legend or tick labels are drawn, unlike
        // OxyPlot. Only the extreme Y values and the X range as dates are shown.
        Pen pen = new Pen(new SolidColorBrush(line.Series.Color), 1.5);
        for (int i = 1; i < points.Length; i++)
        {
          context.DrawLine(pen, points[i - 1], points[i]);
        }
      }
      Text(maxY.ToString("G5"), 10, 0, area.Top);
      Text(minY.ToString("G5"), 10, 0, area.Bottom - 12);
      Text(OxyPlot.Axes.DateTimeAxis.ToDateTime(minX) + " - " + OxyPlot.Axes.DateTimeAxis.ToDateTime(maxX), 10, area.Left + 200, 6);
    }
  }

  /// <summary>
  /// A series or an axis of a Plot; a change of any of its properties redraws the plot.
  /// </summary>
  public class PlotElement : FrameworkElement
  {
    internal Plot Plot;

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnPropertyChanged(e);
      Plot?.InvalidateVisual();
    }
  }

  public class Series : PlotElement
  {
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(Series), new PropertyMetadata(null, OnItemsSourceChanged));
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(Series), new PropertyMetadata(Colors.Blue));
    public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

    // A live collection redraws the plot whenever points are added or removed.
    private static void OnItemsSourceChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
      Series series = (Series)target;
      if (e.OldValue is INotifyCollectionChanged oldItems)
      {
        oldItems.CollectionChanged -= series.OnItemsChanged;
      }
      if (e.NewValue is INotifyCollectionChanged newItems)
      {
        newItems.CollectionChanged += series.OnItemsChanged;
      }
    }

    private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      Plot?.InvalidateVisual();
    }
  }

  public class LineSeries : Series
  {
  }

  public class Axis : PlotElement
  {
    public static readonly DependencyProperty MajorGridlineThicknessProperty = DependencyProperty.Register("MajorGridlineThickness", typeof(double), typeof(Axis), new PropertyMetadata(0.0));
    public double MajorGridlineThickness { get => (double)GetValue(MajorGridlineThicknessProperty); set => SetValue(MajorGridlineThicknessProperty, value); }
  }

  public class LinearAxis : Axis
  {
  }

  public class DateTimeAxis : Axis
  {
  }
}
