/*
 * Starts the WPF application by calling the updater and runtime helpers, loading the main window
 * from embedded XAML and wiring its icon, logo, version footer and About and Update buttons. It
 * then attaches the tuning and frequency-monitor controllers to that window and runs the message
 * loop. Dialogs come from embedded XAML in the same way and are owned by the window that opened
 * them. Any startup exception is shown in a message box and yields exit code 1.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Globalization;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using Microsoft.Win32;

internal static class Program
{
 internal const string Author = "Velbetec";
 internal const string Contact = "author@mail.example";
 internal const string Copyright = "© 2026 Velbetec";

 internal static TuneWindow Tuner { get; private set; }

 [STAThread]
 private static int Main(string[] args)
 {
  try
  {
   Assembly assembly = Assembly.GetExecutingAssembly();
   OnlineUpdate.RecordRunningFile(assembly);
   RuntimeBundle.Prepare();
   Application application = new Application();
   Window window;
   using (System.IO.Stream stream = assembly.GetManifestResourceStream("ValvoRix.Window"))
    window = (Window)XamlReader.Load(stream);
   using (System.IO.Stream icon = assembly.GetManifestResourceStream("ValvoRix.Icon"))
   {
    System.Collections.ObjectModel.ReadOnlyCollection<BitmapFrame> frames = new IconBitmapDecoder(icon,
     BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames;
    // The window icon takes the decoder's final frame, while the navigation logo is chosen by
    // width from a sorted copy of the frames.
    window.Icon = frames[frames.Count - 1];
    BitmapFrame[] logoSizes = frames.OrderBy(frame => frame.PixelWidth).ToArray();
    Action<double> selectLogo = delegate(double scale)
    {
     // At 150% scaling, pixels is 48, so the narrowest frame at least 48 px wide is used; if no
     // frame is that wide, the widest one is used.
     double pixels = 32 * scale;
     window.Resources["NavigationLogo"] = logoSizes.FirstOrDefault(frame => frame.PixelWidth >= pixels) ?? logoSizes.Last();
    };
    // The logo is picked once the window's source exists and again whenever its DPI changes, such
    // as after moving to another monitor.
    window.SourceInitialized += delegate { selectLogo(VisualTreeHelper.GetDpi(window).DpiScaleX); };
    window.DpiChanged += delegate(object sender, DpiChangedEventArgs e) { selectLogo(e.NewDpi.DpiScaleX); };
   }
   window.Resources["CopyrightNotice"] = Copyright;
   ((TextBlock)window.FindName("FooterVersion")).Text = "v" + OnlineUpdate.Installed(assembly).version;
   ((Button)window.FindName("AboutButton")).Click += delegate { ShowAbout(window, assembly); };
   ((Button)window.FindName("MainUpdateButton")).Click += delegate { ShowUpdate(window, assembly); };
   Tuner = new TuneWindow(window);
   new FrequencyMonitor(window);
   // Either flag opens the window on the trend tab.
   if (Array.IndexOf(args, "--trends") >= 0 || Array.IndexOf(args, "--monitor") >= 0)
    ((TabItem)window.FindName("TrendTab")).IsSelected = true;
   return application.Run(window);
  }
  catch (Exception ex)
  {
   MessageBox.Show(ex.Message, "ValvoRix · CPU 调优", MessageBoxButton.OK, MessageBoxImage.Error);
   return 1;
  }
 }

 private static Window LoadDialog(Window owner, Assembly assembly, string resourceName)
 {
  Window dialog;
  using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
   dialog = (Window)XamlReader.Load(stream);
  // Setting the owner keeps the dialog over the window that opened it, and the dialog reuses that
  // window's icon.
  dialog.Owner = owner;
  dialog.Icon = owner.Icon;
  return dialog;
 }

 private static void ShowAbout(Window owner, Assembly assembly)
 {
  Window dialog = LoadDialog(owner, assembly, "ValvoRix.About");
  ((Button)dialog.FindName("AboutUpdateButton")).Click += delegate { ShowUpdate(dialog, assembly); };
  ((TextBlock)dialog.FindName("ProductLabel")).Text = "Windows x64  ·  v" + OnlineUpdate.Installed(assembly).version;
  dialog.Resources["Author"] = Author;
  dialog.Resources["Contact"] = Contact;
  dialog.Resources["CopyrightNotice"] = Copyright;
  // The build-time resource is optional: a missing stream leaves the reader null, and text that is
  // not in round-trip format leaves the field unchanged. A parsed time is shown at a fixed UTC+8
  // offset.
  using (System.IO.Stream stream = assembly.GetManifestResourceStream("ValvoRix.BuiltAt"))
   using (System.IO.StreamReader reader = stream == null ? null : new System.IO.StreamReader(stream))
   {
    DateTimeOffset built;
    if (reader != null && DateTimeOffset.TryParseExact(reader.ReadToEnd(), "o",
     CultureInfo.InvariantCulture, DateTimeStyles.None, out built))
    {
     ((TextBox)dialog.FindName("BuildTime")).Text = built.ToOffset(TimeSpan.FromHours(8))
      .ToString("yyyy-MM-dd HH:mm:ss 'UTC'zzz", CultureInfo.InvariantCulture);
    }
   }
  dialog.ShowDialog();
 }

 private static void ShowUpdate(Window owner, Assembly assembly)
 {
  Window dialog = LoadDialog(owner, assembly, "ValvoRix.Update");
  // Bind runs before ShowDialog because ShowDialog blocks until the dialog closes.
  OnlineUpdate.Bind(dialog, assembly);
  dialog.ShowDialog();
 }
}
