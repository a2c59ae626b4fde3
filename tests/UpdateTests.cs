using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

public sealed class UpdateTests
{
    // WebRequest.RegisterPrefix cannot be undone, so the fixed Root is pointed at one stand-in
    // server for the whole run.
    private static readonly UpdateServer Server = StartServer();
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("the new program");
    private readonly Assembly program;

    public UpdateTests()
    {
        // Install replaces the file of the assembly that it is given, so it gets a copy.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        File.Copy(typeof(OnlineUpdate).Assembly.Location, Path.Combine(folder, "ValvoRix.exe"));
        program = Assembly.LoadFile(Path.Combine(folder, "ValvoRix.exe"));
        OnlineUpdate.RecordRunningFile(program);
    }

    private static UpdateServer StartServer()
    {
        var root = (string)typeof(OnlineUpdate).GetField("Root", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        var server = new UpdateServer(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName,
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateKey.private.xml"));
        WebRequest.RegisterPrefix(root, new Redirect());
        return server;
    }

    private sealed class Redirect : IWebRequestCreate
    {
        public WebRequest Create(Uri uri) { return WebRequest.CreateHttp(Server.Address + uri.AbsolutePath.TrimStart('/')); }
    }

    [Fact]
    public void NewerReleaseIsCheckedAndInstalled()
    {
        Server.Publish(Package, "1.0.1", "signed notes");
        var release = OnlineUpdate.Check(program, CancellationToken.None);
        Assert.Equal("1.0.1", release.version);
        OnlineUpdate.Install(program, release, CancellationToken.None, null);
        Assert.Equal(Package, File.ReadAllBytes(program.Location));
        // Windows cannot remove a running executable, only rename it, so the old program must be
        // moved aside rather than deleted.
        Assert.True(File.Exists(program.Location + ".old"));
    }

    [Fact]
    public void CheckRefusesChangedNotesAndOffersNothingThatIsNotNewer()
    {
        Server.Publish(Package, "1.0.1", "signed notes");
        var manifest = Path.Combine(Server.Folder, "ccxtu-win-x64.json");
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("signed notes", "other notes"));
        Assert.Throws<InvalidDataException>(() => OnlineUpdate.Check(program, CancellationToken.None));
        // The bundled release is 1.0.0: an equal version is not newer.
        Server.Publish(Package, "1.0.0", "signed notes");
        Assert.Null(OnlineUpdate.Check(program, CancellationToken.None));
    }

    [Fact]
    public void PackageThatDoesNotMatchItsHashIsRefused()
    {
        Server.Publish(Package, "1.0.1", "signed notes");
        var release = OnlineUpdate.Check(program, CancellationToken.None);
        File.WriteAllBytes(Path.Combine(Server.Folder, "ccxtu-" + release.sha256 + ".exe"), Encoding.UTF8.GetBytes("the bad program"));
        var before = File.ReadAllBytes(program.Location);
        Assert.Throws<InvalidDataException>(() => OnlineUpdate.Install(program, release, CancellationToken.None, null));
        Assert.Equal(before, File.ReadAllBytes(program.Location));
    }
}
