/*
 * Keeps a shared, time-ordered list of readings and draws it as three hand-drawn charts next to
 * text labels showing the latest values. Each Add call stamps one sample with the UTC clock, drops
 * samples older than five minutes, updates the labels and asks all three plots to redraw. Every
 * Plot holds the same list instance, so on its next render it sees what Add changed. Each render
 * computes a y range snapped to grid steps, draws the grid and time labels, then one polyline per
 * series that breaks at gaps. ShowStatus shows a message and blanks the labels but leaves the
 * history and charts as they are.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

// Charts are hand-drawn per second and sample at wall-clock intervals. History
// remains intentionally bounded to a five-minute view.
internal sealed class TrendPanel {
  private const int HistoryMinutes = 5;
  private const int SecondsPerMinute = 60;
  private const int HistorySeconds = HistoryMinutes * SecondsPerMinute;
  private static readonly string TimeRange = "最近 " + HistoryMinutes + " 分钟";

  // A sample either contains a measurement or keeps its position as a gap,
  // avoiding false continuity.
  private sealed class Sample {
    internal readonly DateTime TimeUtc;
    internal readonly double? PGHz;
    internal readonly double? EGHz;
    internal readonly double? Watts;
    internal readonly double? TempC;

    internal Sample(DateTime timeUtc, double? pGHz, double? eGHz, double? watts, double? tempC) {
      TimeUtc = timeUtc;
      PGHz = pGHz;
      EGHz = eGHz;
      Watts = watts;
      TempC = tempC;
    }
  }

  /// <summary>
  /// Pairs a 1.8-wide pen, solid unless a dash style is given, with a selector that picks one field
  /// of a sample; a null result counts as a gap.
  /// </summary>
  private sealed class Series {
    internal readonly Pen Stroke;
    internal readonly Func<Sample, double?> GetValue;

    internal Series(Brush color, Func<Sample, double?> getValue, DashStyle dash = null) {
      Stroke = new Pen(color, 1.8) { DashStyle = dash ?? DashStyles.Solid };
      GetValue = getValue;
    }
  }

  private sealed class Plot : FrameworkElement {
    private static readonly Brush LabelBrush = new SolidColorBrush(Color.FromRgb(81, 97, 116));
    private static readonly Brush PlotBackground = new SolidColorBrush(Color.FromRgb(247, 249, 252));
    private static readonly Pen GridPen = new Pen(new SolidColorBrush(Color.FromRgb(224, 230, 238)), 1);
    private static readonly Typeface LabelTypeface = new Typeface("Segoe UI, Microsoft YaHei UI");
    private readonly List<Sample> history;
    private readonly string unit;
    /// <summary>
    /// step is the base grid unit; defaultBottom and minimumTop bound the range that is always
    /// shown, and defaultBottom also anchors where grid lines fall.
    /// </summary>
    private readonly double step, defaultBottom, minimumTop;
    private readonly Series[] lines;

    internal Plot(List<Sample> history, string unit, double step, double defaultBottom, double minimumTop, params Series[] lines) {
      this.history = history;
      this.unit = unit;
      this.step = step;
      this.defaultBottom = defaultBottom;
      this.minimumTop = minimumTop;
      this.lines = lines;
    }

    protected override void OnRender(DrawingContext drawing) {
      base.OnRender(drawing);

      // The plot rectangle is inset 38 left, 10 right, 20 top and 24 bottom, so this check keeps
      // its width at least 32 and its height at least 11.
      if (ActualWidth < 80 || ActualHeight < 55) return;

      var plot = new Rect(38, 20, ActualWidth - 48, ActualHeight - 44);
      var bottom = defaultBottom;
      var top = minimumTop;

      // The range only grows from the default, to cover every non-null value of every series
      // across the whole history.
      foreach (var sample in history)
        foreach (var s in lines) {
          var value = s.GetValue(sample);
          if (value != null) {
            bottom = Math.Min(bottom, value.Value);
            top = Math.Max(top, value.Value);
          }
        }

      // Grid spacing is a whole multiple of step, large enough for about five intervals. Power
      // example: peak 130 W gives ceil(130/100)=2, so grid=40 and top becomes 160. Temperature
      // example: a low of 15 gives grid 15, bottom 20+floor(-5/15)*15=5, top 80. Each plot built
      // here has minimumTop above defaultBottom, so the range is never zero.
      var stepCount = Math.Ceiling((top - bottom) / (step * 5));
      var grid = stepCount * step;
      bottom = defaultBottom + Math.Floor((bottom - defaultBottom) / grid) * grid;
      top = bottom + Math.Ceiling((top - bottom) / grid) * grid;

      drawing.DrawRectangle(PlotBackground, null, plot);
      DrawLabel(drawing, unit, 0, 0);

      for (var value = bottom; value <= top; value += grid) {
        var y = plot.Bottom - plot.Height * (value - bottom) / (top - bottom);
        drawing.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
        DrawLabel(drawing, value.ToString("0.#", CultureInfo.InvariantCulture), plot.Left - 7, y - 8, 1);
      }

      // The time axis ends at the newest sample rather than the current time, falling back to the
      // current time only when the history is empty.
      var end = history.Count == 0 ? DateTime.UtcNow : history[history.Count - 1].TimeUtc;
      // Draws six vertical lines, one per minute. The two end labels are always drawn. The middle
      // ones appear only when each column is at least 66 wide, and the one three minutes back also
      // appears once the plot is 180 wide.
      for (int i = 0; i <= HistoryMinutes; i++) {
        var x = plot.Left + plot.Width * i / HistoryMinutes;
        drawing.DrawLine(GridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
        var alignment = i == 0 ? 0.0 : i == HistoryMinutes ? 1.0 : 0.5;
        if (i == 0 || i == HistoryMinutes || plot.Width / HistoryMinutes >= 66 || (i == 2 && plot.Width >= 180)) {
          DrawLabel(drawing, end.AddMinutes(i - HistoryMinutes).ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture), x, plot.Bottom + 5, alignment);
        }
      }

      if (history.Count == 0) return;
      // The clip is 3 larger than the plot so that end dots of radius up to 2.5 on the edges are
      // not cut.
      drawing.PushClip(new RectangleGeometry(Rect.Inflate(plot, 3, 3)));

      foreach (var line in lines) {
        var geometry = new StreamGeometry();
        var previous = DateTime.MinValue;
        Point? previousPoint = null;

        using (var context = geometry.Open()) {
          foreach (var sample in history) {
            var value = line.GetValue(sample);
            // Clearing previousPoint makes the next valued sample start a new figure, leaving a
            // visible gap.
            if (value == null) { previousPoint = null; continue; }
            // The newest sample sits at plot.Right; a sample 150 seconds older lands in the
            // middle.
            var point = new Point(
              plot.Right - plot.Width * (end - sample.TimeUtc).TotalSeconds / HistorySeconds,
              plot.Bottom - plot.Height * (value.Value - bottom) / (top - bottom));

            // A new figure, unfilled and open, also starts when more than 2.5 seconds pass between
            // valued samples. A small dot marks each start, so isolated points stay visible.
            if (previousPoint == null || (sample.TimeUtc - previous).TotalSeconds > 2.5) {
              context.BeginFigure(point, false, false);
              drawing.DrawEllipse(line.Stroke.Brush, null, point, 1.5, 1.5);
            }
            else {
              context.LineTo(point, true, false);
            }

            previousPoint = point;
            previous = sample.TimeUtc;
          }
        }

        geometry.Freeze();
        drawing.DrawGeometry(null, line.Stroke, geometry);

        // The larger dot marks the newest sample only when that sample has a value, because a
        // trailing null leaves previousPoint null.
        if (previousPoint != null) drawing.DrawEllipse(line.Stroke.Brush, null, previousPoint.Value, 2.5, 2.5);
      }

      drawing.Pop();
    }

    /// <summary>
    /// alignment is the fraction of the text width shifted left: 0 anchors the left edge, 0.5
    /// centres and 1 right-aligns at x.
    /// </summary>
    private void DrawLabel(DrawingContext drawing, string label, double x, double y, double alignment = 0) {
      var text = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        LabelTypeface, 11, LabelBrush,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);
      drawing.DrawText(text, new Point(x - text.Width * alignment, y));
    }
  }

  private readonly List<Sample> history = new List<Sample>();
  private readonly Plot frequencies;
  private readonly Plot power;
  private readonly Plot temperature;
  private readonly TextBlock status;
  private readonly TextBlock pValue;
  private readonly TextBlock eValue;
  private readonly TextBlock powerValue;
  private readonly TextBlock tempValue;

  /// <summary>
  /// Each line takes its colour from the matching value label's Foreground, and each plot becomes
  /// the child of a named Border in the window.
  /// </summary>
  internal TrendPanel(Window window) {
    status = (TextBlock)window.FindName("TrendStatus");
    pValue = (TextBlock)window.FindName("PTrendValue");
    eValue = (TextBlock)window.FindName("ETrendValue");
    powerValue = (TextBlock)window.FindName("PowerTrendValue");
    tempValue = (TextBlock)window.FindName("TempTrendValue");

    frequencies = new Plot(history, "GHz", 1, 0, 6,
      new Series(pValue.Foreground, s => s.PGHz),
      new Series(eValue.Foreground, s => s.EGHz, DashStyles.Dash));
    power = new Plot(history, "W", 20, 0, 60,
      new Series(powerValue.Foreground, s => s.Watts));
    temperature = new Plot(history, "°C", 15, 20, 80,
      new Series(tempValue.Foreground, s => s.TempC));

    ((Border)window.FindName("FrequencyPlot")).Child = frequencies;
    ((Border)window.FindName("PowerPlot")).Child = power;
    ((Border)window.FindName("TempPlot")).Child = temperature;
    AutomationProperties.SetName(frequencies, TimeRange + " P 核及 E 核最高频率，单位 GHz");
    AutomationProperties.SetName(power, TimeRange + "封装功耗，单位 W");
    AutomationProperties.SetName(temperature, TimeRange + "封装温度，单位摄氏度");
  }

  internal void Add(double? pGHz, double? eGHz, double? watts, double? tempC) {
    var now = DateTime.UtcNow;

    // The UTC clock can move backwards (for example an NTP step).
    if (history.Count > 0 && now < history[history.Count - 1].TimeUtc) history.Clear();

    var cutoff = now.AddSeconds(-HistorySeconds);
    var delete = 0;
    while (delete < history.Count && history[delete].TimeUtc < cutoff) delete++;
    if (delete > 0) history.RemoveRange(0, delete);

    history.Add(new Sample(now, pGHz, eGHz, watts, tempC));
    pValue.Text = "P 核  " + Reading(pGHz, "F2", "GHz");
    eValue.Text = "E 核  " + Reading(eGHz, "F2", "GHz");
    powerValue.Text = Reading(watts, "F1", "W");
    tempValue.Text = Reading(tempC, "F0", "°C");
    status.Text = TimeRange + " · 每秒更新";
    // Removes any detail tooltip left by ShowStatus.
    status.ToolTip = null;
    frequencies.InvalidateVisual();
    power.InvalidateVisual();
    temperature.InvalidateVisual();
  }

  /// <summary>
  /// Only the text changes; the history and the plots are not touched, so the last drawn lines
  /// remain.
  /// </summary>
  internal void ShowStatus(string message, string detail) {
    status.Text = message;
    status.ToolTip = detail;
    pValue.Text = "P 核  —";
    eValue.Text = "E 核  —";
    powerValue.Text = "—";
    tempValue.Text = "—";
  }

  private static string Reading(double? value, string format, string unit) {
    // A null value shows a dash with no unit; for example, 3.456 with F2 becomes "3.46 GHz".
    return value == null ? "—" : value.Value.ToString(format, CultureInfo.InvariantCulture) + " " + unit;
  }
}
