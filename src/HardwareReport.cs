/*
 * Checks for, downloads and installs a signed program update, and can post an optional hardware
 * report to a web endpoint. OnlineUpdate.Check fetches a small JSON manifest, verifies its RSA
 * signature against a key embedded as a resource, and returns it only when it is newer than the
 * embedded Release resource. OnlineUpdate.Install downloads the executable named by the manifest
 * hash, verifies its length and SHA-256, and swaps it in over the running file. Bind connects this
 * to a dialog, where the first run checks and the next click installs and relaunches.
 * RecordRunningFile must run before Install, whose guard compares against the hash it stores.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

internal static class OnlineUpdate {
    private const string Root = "https://www.vendor.example/download/";
    /// <summary>
    /// Hyphenated uppercase hash of the executable as it was at RecordRunningFile time; Install
    /// compares it with a fresh FileHash, which never returns null, so Install throws if this was
    /// never recorded.
    /// </summary>
    private static string runningFileHash;
    public sealed class Release {
        public string version { get; set; }
        public string notes { get; set; }
        public string releaseSignature { get; set; }
        public string build { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string signature { get; set; }
    }
    internal static void RecordRunningFile(Assembly app) { runningFileHash = FileHash(app.Location); }
    /// <summary>
    /// FileShare.Delete lets the hash be taken while the file may still be renamed. The result is
    /// BitConverter's hyphenated uppercase form, comparable only with other FileHash results and
    /// not with the manifest's sha256.
    /// </summary>
    private static string FileHash(string path) {
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                         FileShare.Read | FileShare.Delete))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(file));
    }
    private static string Resource(Assembly app, string name) {
        using (Stream stream = app.GetManifestResourceStream("CcXTU." + name))
        using (var reader = new StreamReader(stream))
            return reader.ReadToEnd();
    }
    internal static Release Installed(Assembly app) {
        return new JavaScriptSerializer().Deserialize<Release>(Resource(app, "Release"));
    }
    private static void Download(string file, Stream output, long limit,
                                 CancellationToken token,
                                 IProgress<long> progress) {
        // Every file comes from one fixed root. Redirects are not followed, so a 3xx response
        // fails the OK check below instead of fetching from elsewhere.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Root + file);
        request.AllowAutoRedirect = false;
        request.Timeout = request.ReadWriteTimeout = 20000;
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy
            (System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        token.ThrowIfCancellationRequested();
        // Registering Abort lets cancellation break a blocking GetResponse or Read, not just the
        // checks between chunks.
        using (CancellationTokenRegistration cleanup =
                   token.Register(request.Abort)) {
        using (var response = (HttpWebResponse)request.GetResponse()) {
            using (Stream input = response.GetResponseStream()) {
                // ContentLength is -1 when the server sends no length, which passes this test, so
                // the running total below enforces the limit as well.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.ContentLength > limit)
                    throw new InvalidDataException("服务器响应无效。");
                byte[] buffer = new byte[65536];
                int count;
                long received = 0;
                var sinceReport = Stopwatch.StartNew();
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                    token.ThrowIfCancellationRequested();
                    received += count;
                    if (received > limit)
                        throw new InvalidDataException("下载超出预期大小。");
                    output.Write(buffer, 0, count);
                    // Progress is throttled to one report per 80 ms, plus one when exactly limit
                    // bytes have arrived, so the final 100% is reported even inside the throttle
                    // window.
                    if (progress != null && (sinceReport.ElapsedMilliseconds >= 80 ||
                                             received == limit)) {
                        progress.Report(received);
                        sinceReport.Restart();
                    }
                }
            }
        }
        }
    }
    internal static Release Check(Assembly app, CancellationToken token) {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (var buffer = new MemoryStream()) {
            // The manifest is capped at 8192 bytes and needs no progress reporting.
            Download("ccxtu-win-x64.json", buffer, 8192, token, null);
            Release release = new JavaScriptSerializer().Deserialize<Release>(
                Encoding.UTF8.GetString(buffer.ToArray()));
            // Size must be from 1 byte to 128 MiB (134217728), and sha256 exactly 64 lowercase hex
            // digits, the form Install compares against.
            if (release == null || release.size < 1 || release.size > 128 * 1024 * 1024 ||
                !Regex.IsMatch(release.sha256 ?? "", @"\A[a-f0-9]{64}\z"))
                throw new InvalidDataException("更新清单格式错误。");
            Version available;
            if (!Version.TryParse(release.version, out available) || available.Build < 0 ||
                available.Revision != -1 || available.ToString() != release.version ||
                String.IsNullOrWhiteSpace(release.notes))
                throw new InvalidDataException("发布版本或更新说明无效。");
            // The signed text joins these fields with newlines in a fixed order, with size in
            // invariant digits. Any change to the field order, prefix or number format here would
            // make every existing signature fail.
            string signed = "ccxtu-win-x64-v2\n" + release.build + "\n" +
                            release.size.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            "\n" + release.sha256 + "\n" + release.version + "\n" + release.notes;
            using (var verifier = new RSACryptoServiceProvider()) {
                verifier.FromXmlString(Resource(app, "UpdateKey"));
                if (!verifier.VerifyData(Encoding.UTF8.GetBytes(signed), "SHA256",
                                         Convert.FromBase64String(release.releaseSignature)))
                    throw new InvalidDataException("发布签名验证失败。");
            }
            // Returns null when the available version is equal or older, which Bind reports as
            // already up to date.
            return available > new Version(Installed(app).version) ? release : null;
        }
    }
    internal static void Install(Assembly app, Release release, CancellationToken token,
                                 IProgress<long> progress) {
        // A machine-wide named mutex keeps two running copies from staging and replacing the file
        // at the same time. WaitOne(0) fails at once instead of queueing.
        using (var gate = new Mutex(false, @"Global\CcXTU-OnlineUpdate")) {
            try {
                if (!gate.WaitOne(0)) throw new IOException("另一个窗口正在更新。");
            } catch (AbandonedMutexException) {}
            try {
                // Staging in the executable's own directory keeps File.Replace on one volume. The
                // random name with CreateNew means a leftover or concurrent file is never reused.
                string staged = Path.Combine(Path.GetDirectoryName(app.Location),
                                             Guid.NewGuid().ToString("N") + ".tmp");
                try {
                    using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                        // The download name includes the expected hash, and release.size is the
                        // byte limit, so an oversized body is rejected while streaming.
                        Download("ccxtu-" + release.sha256 + ".exe", output, release.size, token, progress);
                        token.ThrowIfCancellationRequested();
                        output.Position = 0;
                        string actual;
                        using (var sha = SHA256.Create())
                            actual = BitConverter.ToString(sha.ComputeHash(output)).Replace("-", "").ToLowerInvariant();
                        if (output.Length != release.size || actual != release.sha256)
                            throw new InvalidDataException("安装包校验失败。");
                        // Flush(true) forces the verified bytes to disk before the file is swapped
                        // in.
                        output.Flush(true);
                    }
                    token.ThrowIfCancellationRequested();
                    // If the executable on disk no longer matches what was hashed at startup,
                    // another process changed it, and the update stops instead of overwriting that
                    // change.
                    if (FileHash(app.Location) != runningFileHash)
                        throw new IOException("磁盘上的程序已经更换，请重新打开。");
                    // Replace works because the staged file is in the same directory as the
                    // target. The running executable cannot be removed, only renamed, so it is
                    // moved to a backup file beside it, which the next update overwrites.
                    File.Replace(staged, app.Location, app.Location + ".old");
                } finally {
                    // After a successful Replace the staged file has been moved, so this deletes
                    // only a failed or cancelled download.
                    if (File.Exists(staged)) File.Delete(staged);
                }
            } finally {
                gate.ReleaseMutex();
            }
        }
    }
    internal static void Bind(Window dialog, Assembly app) {
        var button = (Button)dialog.FindName("UpdateButton");
        var status = (TextBlock)dialog.FindName("UpdateState");
        var notes = (TextBlock)dialog.FindName("ReleaseNotes");
        // The dialog first shows the installed version and its notes. They are replaced only when
        // a newer release is found.
        Release installed = Installed(app);
        ((TextBlock)dialog.FindName("InstalledVersion")).Text = "当前版本 v" + installed.version;
        notes.Text = installed.notes;
        var heading = (TextBlock)dialog.FindName("NotesHeading");
        heading.Text = "v" + installed.version + " 更新内容";
        Release available = null;
        var bar = (ProgressBar)dialog.FindName("DownloadProgress");
        var close = (Button)dialog.FindName("CloseUpdate");
        // Non-null while a check or install is running. It guards against re-entry and lets
        // closing the dialog cancel the work.
        CancellationTokenSource active = null;
        dialog.Closed += delegate { if (active != null) active.Cancel(); };
        // Two-phase action: while available is null it checks and returns, and once a newer
        // release is known the next call installs it. A check that finds nothing leaves available
        // null, so clicking again checks again.
        Func<Task> checkOrInstall = async () => {
            if (active != null) return;
            active = new CancellationTokenSource();
            var token = active.Token;
            button.IsEnabled = false;
            bool restarting = false;
            try {
                if (available == null) {
                    // Fires an optional hardware report in the background on each check. Send
                    // checks the opt-in setting itself and never throws here.
                    HardwareReport.Send(Program.Tuner.CurrentSnapshot, installed.version);
                    status.Text = "正在检查更新…";
                    available = await Task.Run(() => Check(app, token));
                    // Cancellation here means the dialog closed, so its controls are no longer
                    // updated.
                    if (token.IsCancellationRequested) return;
                    status.Text = available == null ? "当前已是最新版本。" : "发现新版 v" + available.version + "。";
                    if (available != null) {
                        heading.Text = "v" + available.version + " 更新内容";
                        notes.Text = available.notes;
                        button.Content = "安装并重启";
                    }
                    return;
                }
                close.Content = "取消下载";
                bar.Value = 0;
                bar.Visibility = Visibility.Visible;
                // Worked example: size 52428800 gives 50.0 MiB.
                double totalMiB = available.size / 1048576.0;
                Action<long> report = delegate(long received) {
                    // Reports queued by Progress can arrive after cancellation or after the
                    // finally block has cleared active. Such late reports are ignored.
                    if (token.IsCancellationRequested || active == null) return;
                    // With 26214400 of 52428800 bytes this gives 50, shown as "50% 25.0 / 50.0
                    // MiB". At exactly size bytes the text switches to the verifying message.
                    bar.Value = received * 100.0 / available.size;
                    status.Text = received == available.size
                        ? "下载完成，正在校验安装包…"
                        : String.Format("正在下载 {0:0}%　{1:F1} / {2:F1} MiB",
                            Math.Floor(bar.Value), received / 1048576.0, totalMiB);
                };
                report(0);
                var progress = new Progress<long>(report);
                await Task.Run(() => Install(app, available, token, progress));
                // Set before relaunching so the finally block keeps the button disabled even if
                // the relaunch fails.
                restarting = true;
                try {
                    // The new process starts from the replaced executable in its own directory.
                    // Disposing the Process only releases the handle, and the current app then
                    // shuts down.
                    using (Process relaunch = Process.Start(new ProcessStartInfo(app.Location) {
                        WorkingDirectory = Path.GetDirectoryName(app.Location),
                        UseShellExecute = false})) { }
                    Application.Current.Shutdown();
                } catch (Exception relaunchProblem) {
                    status.Text = "更新已安装，自动重启失败。请重新打开程序。" + relaunchProblem.Message;
                }
            } catch (Exception problem) {
                // Errors caused by closing the dialog are not shown.
                if (!token.IsCancellationRequested)
                    status.Text = "更新未完成。" + problem.Message;
            } finally {
                active.Dispose();
                active = null;
                // When cancelled by Closed, the dialog is gone, so the controls are not reset.
                if (!token.IsCancellationRequested) {
                    bar.Visibility = Visibility.Collapsed;
                    close.Content = "关闭";
                    button.IsEnabled = !restarting;
                }
            }
        };
        button.Click += async (s, e) => await checkOrInstall();
        // Opening the dialog starts a check at once, and the button then drives later checks or
        // the install.
        dialog.Loaded += async (s, e) => await checkOrInstall();
    }
}
internal static class HardwareReport {
    private const string Preferences = @"HKEY_CURRENT_USER\Software\Velbetec\CcXTU";
    internal static bool SharingEnabled {
        // True only when the value is the integer 1 (a DWORD). A missing key gives null, a missing
        // value gives 0, and a string "1" also gives false.
        get { return object.Equals(Registry.GetValue(Preferences, "ShareHardwareOnUpdate", 0), 1); }
    }
    /// <summary>
    /// Prefers the tuner snapshot and queries WMI only for values it lacks. A value of zero is
    /// treated as unknown and left null.
    /// </summary>
    internal static void ReadTopology(TuneWindow.Snapshot snapshot, out int? cores, out int? threads) {
        cores = threads = null;
        if (snapshot != null) {
            // Cores are the sum of P and E core counts, used only when both groups exist and the
            // sum is positive.
            if (snapshot.logical > 0) threads = snapshot.logical;
            if (snapshot.p != null && snapshot.e != null && snapshot.p.count + snapshot.e.count > 0)
                cores = snapshot.p.count + snapshot.e.count;
        }
        if (cores != null && threads != null) return;
        using (var query = new ManagementObjectSearcher(
                   "SELECT NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
        using (ManagementObjectCollection found = query.Get()) {
            int coreCount = 0, threadCount = 0;
            // Counts are summed across processor packages, so two sockets with 8 cores each give
            // 16.
            foreach (ManagementObject processor in found) {
                using (processor) {
                    coreCount += Convert.ToInt32(processor["NumberOfCores"]);
                    threadCount += Convert.ToInt32(processor["NumberOfLogicalProcessors"]);
                }
            }
            if (cores == null && coreCount > 0) cores = coreCount;
            if (threads == null && threadCount > 0) threads = threadCount;
        }
    }
    /// <summary>
    /// One entry per processor package. A ManagementException mid-query keeps whatever entries were
    /// already added.
    /// </summary>
    private static object ReadProcessorPackages() {
        var packages = new List<object>();
        try {
            using (var query = new ManagementObjectSearcher(
                       "SELECT Manufacturer, MaxClockSpeed, L2CacheSize, L3CacheSize FROM Win32_Processor"))
            using (ManagementObjectCollection found = query.Get())
                foreach (ManagementObject processor in found)
                    using (processor)
                        packages.Add(new {
                            vendor = processor["Manufacturer"],
                            max_mhz = processor["MaxClockSpeed"],
                            l2_kib = processor["L2CacheSize"],
                            l3_kib = processor["L3CacheSize"]
                        });
        } catch (ManagementException) {}
        return packages;
    }
    private static object ReadDetails() {
        try {
            // Both output streams are read asynchronously before waiting, so a full pipe cannot
            // stall the child. After 10 seconds the child is killed and no details are sent.
            using (Process cli = Process.Start(TuneWindow.CliStartInfo("hardware-details"))) {
                Task<string> output = cli.StandardOutput.ReadToEndAsync();
                Task<string> problem = cli.StandardError.ReadToEndAsync();
                if (!cli.WaitForExit(10000)) { cli.Kill(); return null; }
                // A nonzero exit or any failure gives null, which is serialized as a null details
                // field instead of stopping the report.
                if (cli.ExitCode != 0) return null;
                Task.WaitAll(output, problem);
                return new JavaScriptSerializer().DeserializeObject(output.Result);
            }
        } catch (Exception) { return null; }
    }
    internal static void Send(TuneWindow.Snapshot snapshot, string appVersion) {
        // Runs on the thread pool and returns at once. The outer catch swallows every failure, so
        // reporting never affects the caller.
        Task.Run(delegate {
            try {
                if (!SharingEnabled) return;
                int? cores, threads;
                try { ReadTopology(snapshot, out cores, out threads); }
                catch (ManagementException) { cores = threads = null; }
                var memory = new List<object>();
                using (var query = new ManagementObjectSearcher(
                           "SELECT Capacity, ConfiguredClockSpeed FROM Win32_PhysicalMemory"))
                using (ManagementObjectCollection found = query.Get())
                    foreach (ManagementObject module in found)
                        using (module)
                            memory.Add(new {
                                capacity_mib = Convert.ToInt64(module["Capacity"]) / 1048576,
                                configured_speed_mhz = Convert.ToInt32(module["ConfiguredClockSpeed"])
                            });
                string processor = snapshot == null ? null : snapshot.model;
                string board = snapshot == null ? null : snapshot.board;
                object payload = new {
                    app_version = appVersion,
                    cores = cores,
                    threads = threads,
                    details = ReadDetails(),
                    package_topologies = ReadProcessorPackages(),
                    processor = processor ?? Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                        "ProcessorNameString", "") as string,
                    board = board ?? Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                        "BaseBoardProduct", "") as string,
                    memory = memory,
                    p_max_by_count = snapshot == null || snapshot.p == null ? null : snapshot.p.nowByCount,
                    e_max_by_count = snapshot == null || snapshot.e == null ? null : snapshot.e.nowByCount,
                    pl1_watts = snapshot == null || snapshot.power == null ? (double?)null : snapshot.power.pl1,
                    pl2_watts = snapshot == null || snapshot.power == null ? (double?)null : snapshot.power.pl2
                };
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(
                    "https://www.vendor.example/api/v1/ccxtu/hardware");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.AllowAutoRedirect = false;
                // A short 5-second limit, since this runs in the background and its result is
                // never used.
                request.Timeout = request.ReadWriteTimeout = 5000;
                request.ContentLength = body.Length;
                using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
                // The response is only disposed. Its status and body are ignored.
                using (request.GetResponse()) {}
            } catch (Exception) {}
        });
    }
}
