/*
 * Unpacks the embedded CLI, binary files and license into a folder for this build under Program
 * Files, makes sure the PawnIO service is installed and running, and then publishes that folder
 * through DirectoryPath. All of this runs while holding an exclusive lock file, so instances that
 * start at the same time do not extract or install over each other. DirectoryPath is set only
 * after every step succeeds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

internal static class RuntimeBundle
{
    private static readonly Assembly Assembly = typeof(RuntimeBundle).Assembly;

    internal static string DirectoryPath { get; private set; }

    internal static void Prepare()
    {
        var installation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ValvoRix Tune Runtime");
        Directory.CreateDirectory(installation);
        using (var setupLock = AcquireLock(installation))
        {
            // The folder is named after the module's version id, so each build extracts into its
            // own folder.
            var directory = Path.Combine(installation, Assembly.ManifestModule.ModuleVersionId.ToString("N"));
            Directory.CreateDirectory(directory);
            foreach (var name in new[] { "valvorix-win-tune.exe", "IntelMSR.bin", "IntelMCHBAR.bin", "COPYING" })
                Extract(directory, name);
            EnsureDriver(directory);
            DirectoryPath = directory;
        }
    }

    private static FileStream AcquireLock(string root)
    {
        var timer = Stopwatch.StartNew();
        while (true)
        {
            // FileShare.None makes the open stream itself the lock, which is released when Prepare
            // disposes it.
            try { return File.Open(Path.Combine(root, "setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException failure)
            {
                // Only this one error code in the low word is retried, every 200 ms for up to two
                // minutes; any other IO error, or the timeout, is rethrown.
                if ((failure.HResult & 0xffff) != 0x20 || timer.Elapsed.TotalMinutes >= 2) throw;
                Thread.Sleep(200);
            }
        }
    }

    private static void Extract(string directory, string name)
    {
        var destination = Path.Combine(directory, name);
        using (var resource = Assembly.GetManifestResourceStream("ValvoRix." + name))
        {
            if (resource == null) throw new InvalidDataException("程序缺少内嵌文件 " + name);
            var exists = File.Exists(destination);
            if (exists)
            using (var sha = SHA256.Create())
            using (var current = File.OpenRead(destination))
            {
                // If the content is unchanged, nothing is written; hashing reads the resource to
                // its end, so it is rewound before copying.
                if (sha.ComputeHash(resource).SequenceEqual(sha.ComputeHash(current))) return;
                resource.Position = 0;
            }
            // The file is written beside the target and then swapped in, Replace if it exists and
            // Move if not, so the target is never half-written.
            var temporary = destination + ".new";
            using (var output = File.Create(temporary)) resource.CopyTo(output);
            if (exists) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
        }
    }

    private static void EnsureDriver(string directory)
    {
        using (var service = new System.ServiceProcess.ServiceController("PawnIO"))
        {
            System.ServiceProcess.ServiceControllerStatus state;
            try { state = service.Status; }
            catch (InvalidOperationException failure)
            {
                var missing = failure.InnerException as System.ComponentModel.Win32Exception;
                // Only native error 1060 leads to installing the driver; any other failure is
                // rethrown.
                if (missing == null || missing.NativeErrorCode != 1060) throw;
                Extract(directory, "PawnIO_setup.exe");
                var startInfo = new ProcessStartInfo(Path.Combine(directory, "PawnIO_setup.exe"), "-install -silent")
                {
                    WorkingDirectory = directory,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var installer = Process.Start(startInfo))
                {
                    installer.WaitForExit();
                    // Exit code 3010 stops setup with its own message, and any other nonzero code
                    // stops it with that code in the message.
                    if (installer.ExitCode == 3010) throw new InvalidOperationException("PawnIO 已安装。请重启 Windows 后再次打开程序。");
                    if (installer.ExitCode != 0) throw new InvalidOperationException("PawnIO 安装失败，退出码 " + installer.ExitCode);
                }
                // Refresh is needed so Status is queried again after the install.
                service.Refresh();
                state = service.Status;
            }
            if (state == System.ServiceProcess.ServiceControllerStatus.Running) return;
            // Only a stopped service is started; a pending state is just waited on, and
            // WaitForStatus throws if the service is not running within 20 seconds.
            if (state == System.ServiceProcess.ServiceControllerStatus.Stopped) service.Start();
            service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
        }
    }
}
