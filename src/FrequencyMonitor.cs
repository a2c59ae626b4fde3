/*
 * Runs the tuning CLI in telemetry-monitor mode as a child process and turns each JSON line it
 * prints into live per-core frequency tiles, power and temperature text, and trend samples in a
 * WPF window. The window's load event and the refresh button call Start, and closing the window
 * calls Stop. The worker field is the shared state: a ReadFrames loop keeps going only while its
 * own child is still the current worker, so Stop or a later restart makes a stale loop exit
 * quietly. Tiles are keyed by core and created the first time a core appears in a frame, and
 * ClearTiles removes them on every start and every error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

internal sealed class FrequencyMonitor
{
    /// <summary>
    /// Keyed by the core number that coreOf gives for each logical CPU, so threads on the same core
    /// share one tile.
    /// </summary>
    private readonly Dictionary<int, Tile> coreTiles = new Dictionary<int, Tile>();
    private readonly Brush performanceAccent;
    private readonly Brush efficiencyAccent;
    private readonly TextBlock performanceLive, efficiencyLive, liveSummary, livePower, liveTemp;
    private readonly Panel pHome, eHome;
    private readonly TrendPanel trends;
    /// <summary>
    /// The running CLI child, or null when none runs; ReadFrames compares it by reference to tell
    /// whether it is still current.
    /// </summary>
    private Process worker;

    internal FrequencyMonitor(Window window)
    {
        trends = new TrendPanel(window);
        performanceLive = (TextBlock)window.FindName("PHomeLive");
        efficiencyLive = (TextBlock)window.FindName("EHomeLive");
        liveSummary = (TextBlock)window.FindName("LiveSummary");
        livePower = (TextBlock)window.FindName("LivePower");
        liveTemp = (TextBlock)window.FindName("LiveTemp");
        pHome = (Panel)window.FindName("PHomeCores");
        eHome = (Panel)window.FindName("EHomeCores");
        performanceAccent = (Brush)window.FindResource("Accent");
        efficiencyAccent = (Brush)window.FindResource("Efficiency");
        // Load and refresh both go through Start, which does nothing while a worker is live, so
        // refresh only restarts sampling after it has stopped.
        window.Loaded += (sender, args) => Start();
        ((Button)window.FindName("RefreshButton")).Click += (sender, args) => Start();
        window.Closed += (sender, args) => Stop();
    }

    private void Start()
    {
        if (worker != null) return;
        ClearTiles();
        liveSummary.Text = "正在读取频率…";
        liveSummary.ToolTip = null;
        trends.ShowStatus("正在读取采样…", null);
        try
        {
            // ReadFrames reads StandardOutput and StandardError, so the start info must redirect
            // both.
            worker = Process.Start(TuneWindow.CliStartInfo("monitor -telemetry"));
            // ReadFrames is async void and returns at its first await, so Start does not block the
            // UI thread; its continuations resume on the UI thread, and it catches its own
            // exceptions.
            ReadFrames(worker);
        }
        catch (Exception failure) { ShowError(failure.Message); }
    }

    private void Stop()
    {
        // Clearing worker before the kill makes the reader see child != worker and leave without
        // reporting an error for a process that was deliberately stopped.
        var child = worker;
        worker = null;
        if (child == null) return;
        // Ignored so that a child which exits or is disposed between the check and Kill does not
        // throw.
        try { if (!child.HasExited) child.Kill(); } catch (InvalidOperationException) { }
    }

    private async void ReadFrames(Process child)
    {
        try
        {
            // Stderr is drained alongside stdout so a full stderr pipe cannot stall the child; its
            // text becomes the error detail once stdout ends.
            var failureTask = child.StandardError.ReadToEndAsync();
            var serializer = new JavaScriptSerializer();
            while (child == worker)
            {
                var json = await child.StandardOutput.ReadLineAsync();
                // Stop or a restart may have replaced worker during the await; in that case this
                // loop must not touch the UI.
                if (child != worker) return;
                if (json == null) break;
                UpdateFrame(serializer.Deserialize<MonitorFrame>(json));
            }
            // End of stdout while still current always counts as a stop, and the stderr text,
            // which may be empty, goes into the tooltip.
            var message = (await failureTask).Trim();
            if (child == worker) ShowError(message);
        }
        catch (Exception failure)
        {
            // Bad JSON or a missing key in a frame lands here, and the child is killed so it does
            // not keep running with nobody reading it.
            if (child == worker) { ShowError(failure.Message); Stop(); }
        }
        finally
        {
            // Cleared only if still ours, so a worker started after a Stop is not forgotten.
            if (child == worker) worker = null;
            child.Dispose();
        }
    }

    private void ClearTiles()
    {
        coreTiles.Clear();
        pHome.Children.Clear();
        eHome.Children.Clear();
        livePower.Text = "—";
        liveTemp.Text = "—";
        performanceLive.Text = "—";
        efficiencyLive.Text = "—";
    }

    private void ShowError(string detail)
    {
        ClearTiles();
        liveSummary.Text = "采样已停止，可刷新重试";
        liveSummary.ToolTip = detail;
        trends.ShowStatus("采样已停止，可在调优页刷新", detail);
    }

    private void UpdateFrame(MonitorFrame frame)
    {
        livePower.Text = frame.watts == null ? "—" : string.Format(CultureInfo.InvariantCulture, "{0:F1}", frame.watts.Value);
        liveTemp.Text = frame.tempC == null ? "—" : string.Format(CultureInfo.InvariantCulture, "{0:F0}", frame.tempC.Value);
        // Holds the highest reading among each core's threads; a core stays null only if none of
        // its threads reported a value.
        var values = new Dictionary<int, double?>();
        double? peakP = null, peakE = null;
        int valid = 0;
        foreach (var thread in frame.threads)
        {
            var performance = thread.kind == "P";
            var mhz = thread.mhz;
            // coreOf is keyed by the CPU number as an invariant string; a CPU missing from it
            // throws, which ends sampling through ReadFrames' catch.
            var core = frame.coreOf[thread.cpu.ToString(CultureInfo.InvariantCulture)];
            if (!coreTiles.ContainsKey(core))
            {
                var home = performance ? pHome : eHome;
                // Numbering uses the tile count already in that panel, so labels run P0, P1… in
                // order of first appearance; the kind of the first thread seen on a core decides
                // its panel.
                var label = (performance ? "P" : "E") + home.Children.Count.ToString(CultureInfo.InvariantCulture);
                var tile = new Tile(label, performance ? performanceAccent : efficiencyAccent);
                home.Children.Add(tile.Surface);
                coreTiles.Add(core, tile);
            }
            double? known;
            values.TryGetValue(core, out known);
            // Example: readings of null then 3200 on one core store 3200, and 3200 then null keep
            // 3200, because a null reading never replaces a known value.
            if (known == null || (mhz != null && mhz.Value > known.Value)) values[core] = mhz;
            if (mhz != null)
            {
                valid++;
                // Any kind other than "P" counts toward the efficiency peak.
                if (performance) peakP = Math.Max(peakP ?? 0, mhz.Value);
                else peakE = Math.Max(peakE ?? 0, mhz.Value);
            }
        }
        // Tiles persist across frames, so every frame must report each core seen before; otherwise
        // the lookup throws and sampling stops.
        foreach (var item in coreTiles) item.Value.Update(values[item.Key]);
        performanceLive.Text = FormatLive(peakP);
        efficiencyLive.Text = FormatLive(peakE);
        // Trends take GHz, so for example 4850 MHz becomes 4.85.
        trends.Add(peakP == null ? (double?)null : peakP.Value / 1000.0, peakE == null ? (double?)null : peakE.Value / 1000.0, frame.watts, frame.tempC);
        liveSummary.Text = valid > 0 ? "每秒更新 · 逐核频率 GHz" : "等待有效读数";
    }

    /// <summary>
    /// Example: 4850 MHz becomes "4.85".
    /// </summary>
    private static string FormatLive(double? peak)
    {
        return peak == null ? "—" : string.Format(CultureInfo.InvariantCulture, "{0:F2}", peak.Value / 1000.0);
    }

    private sealed class Tile
    {
        internal readonly Border Surface;
        private readonly TextBlock frequency;
        private readonly string label;
        private readonly ColumnDefinition filled = new ColumnDefinition();
        private readonly ColumnDefinition empty = new ColumnDefinition();
        /// <summary>
        /// A reading of 10000 MHz fills the bar; 4200 fills 0.42 of it, values outside the range
        /// are clamped, and null leaves it empty.
        /// </summary>
        private const double ScaleMHz = 10000.0;

        internal Tile(string label, Brush accent)
        {
            this.label = label;
            var tag = new TextBlock { Text = label, Foreground = accent, FontSize = 12, FontWeight = FontWeights.SemiBold };
            frequency = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, FontFamily = new FontFamily("Segoe UI"), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) };
            var bar = new Grid { Height = 2, Background = new SolidColorBrush(Color.FromRgb(216, 225, 237)) };
            bar.ColumnDefinitions.Add(filled);
            bar.ColumnDefinitions.Add(empty);
            bar.Children.Add(new Border { Background = accent });
            var body = new StackPanel();
            var row = new DockPanel();
            DockPanel.SetDock(tag, Dock.Left);
            row.Children.Add(tag);
            row.Children.Add(frequency);
            body.Children.Add(row);
            Surface = new Border { Margin = new Thickness(2), Padding = new Thickness(3, 3, 7, 4), Child = body };
            body.Children.Add(bar);
        }

        internal void Update(double? mhz)
        {
            frequency.Text = mhz == null ? "—" : (mhz.Value / 1000.0).ToString("F2", CultureInfo.InvariantCulture);
            var amount = Math.Max(0, Math.Min(1, (mhz ?? 0) / ScaleMHz));
            filled.Width = new GridLength(amount, GridUnitType.Star);
            empty.Width = new GridLength(1 - amount, GridUnitType.Star);
            // The same text serves as the screen-reader name and the tooltip.
            var name = mhz == null ? label + " 暂无读数" : label + " " + frequency.Text + " GHz";
            AutomationProperties.SetName(Surface, name);
            Surface.ToolTip = name;
        }
    }

    /// <summary>
    /// The lower-case property names match the JSON keys that JavaScriptSerializer fills.
    /// </summary>
    public sealed class ThreadFrequency { public int cpu { get; set; } public string kind { get; set; } public double? mhz { get; set; } }
    public sealed class MonitorFrame { public ThreadFrequency[] threads { get; set; } public Dictionary<string, int> coreOf { get; set; } public double? watts { get; set; } public double? tempC { get; set; } }
}
