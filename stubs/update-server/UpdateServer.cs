// Stand-in for the vendor's download server that OnlineUpdate reads at its fixed Root, which is not
// to be had. It serves the files of one folder under /download/ on a loopback port, and publishes a
// release as the vendor does: the package under its SHA-256 name, and the manifest
// ccxtu-win-x64.json signed with the private half of src/UpdateKey.xml (UpdateKey.private.xml,
// beside this file) over exactly the text that OnlineUpdate.Check verifies.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class UpdateServer
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string privateKey;

    internal string Folder { get; private set; }

    /// <summary>The server's base address, such as "http://127.0.0.1:50123/".</summary>
    internal string Address { get; private set; }

    internal UpdateServer(string folder, string privateKeyFile)
    {
        Folder = folder;
        privateKey = File.ReadAllText(privateKeyFile);
        // A port that the system hands out is free; it is released for the listener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(Address + "download/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    internal void Publish(byte[] package, string version, string notes)
    {
        string sha256;
        using (var sha = SHA256.Create())
            sha256 = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
        File.WriteAllBytes(Path.Combine(Folder, "ccxtu-" + sha256 + ".exe"), package);
        var build = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        var signed = "ccxtu-win-x64-v2\n" + build + "\n" + package.Length.ToString(CultureInfo.InvariantCulture) +
                     "\n" + sha256 + "\n" + version + "\n" + notes;
        using (var signer = new RSACryptoServiceProvider())
        {
            signer.FromXmlString(privateKey);
            var manifest = new
            {
                version = version,
                notes = notes,
                releaseSignature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(signed), "SHA256")),
                build = build,
                sha256 = sha256,
                size = package.Length
            };
            File.WriteAllText(Path.Combine(Folder, "ccxtu-win-x64.json"), new JavaScriptSerializer().Serialize(manifest));
        }
    }

    private void Serve()
    {
        while (true)
        {
            var context = listener.GetContext();
            using (var response = context.Response)
            {
                var file = Path.Combine(Folder, Path.GetFileName(context.Request.Url.AbsolutePath));
                if (!File.Exists(file)) { response.StatusCode = 404; continue; }
                var body = File.ReadAllBytes(file);
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }
}
