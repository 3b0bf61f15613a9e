// STAND-IN for the server's release feed (an https server that can't be had here). It serves a
// release folder — channel.json, files/<tag>/<name>, config.json, status.json — with the sizes,
// SHA-256 and signatures computed from the files it serves, zips a UI folder as the config's UI
// pack, serves the launcher's own release from launcher/app/, takes log reports at /logs, and can
// mirror the same files over plain http on 127.0.0.1.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Calbelio.Launcher;

public sealed class FeedStandIn : IAsyncDisposable
{
    public readonly string PrivateKey;
    public readonly string PublicKey;
    public string Feed { get; private set; }
    public string Lan { get; private set; }
    /// <summary>What each server answers, by path; a test may change an entry to serve a wrong file.</summary>
    public Dictionary<string, byte[]> Files = new(), LanFiles = new();
    public readonly List<string> Reports = new();
    WebApplication https, http;

    FeedStandIn(string privateKeyPem)
    {
        PrivateKey = privateKeyPem;
        using var k = ECDsa.Create();
        k.ImportFromPem(privateKeyPem);
        PublicKey = Convert.ToBase64String(k.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Port 0 picks a free port; lanPort null runs no mirror.</summary>
    public static async Task<FeedStandIn> Start(string privateKeyPem, int port, int? lanPort)
    {
        var feed = new FeedStandIn(privateKeyPem);
        feed.https = Server(feed, o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(Certificate())), () => feed.Files);
        await feed.https.StartAsync();
        feed.Feed = "https://localhost:" + new Uri(feed.https.Urls.First()).Port + "/";
        if (lanPort != null)
        {
            feed.http = Server(feed, o => o.Listen(IPAddress.Loopback, lanPort.Value), () => feed.LanFiles);
            await feed.http.StartAsync();
            feed.Lan = "http://127.0.0.1:" + new Uri(feed.http.Urls.First()).Port + "/";
        }
        return feed;
    }

    static WebApplication Server(FeedStandIn feed, Action<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions> listen, Func<Dictionary<string, byte[]>> files)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(listen);
        var app = builder.Build();
        app.MapPost("/logs", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            string body = await reader.ReadToEndAsync();
            lock (feed.Reports) { feed.Reports.Add(body); return Results.Json(new { ticket = "CAL-" + feed.Reports.Count.ToString("D4") }); }
        });
        app.MapGet("/{**path}", (string path) => files().TryGetValue(path ?? "", out var data) ? Results.Bytes(data, "application/octet-stream") : Results.NotFound());
        return app;
    }

    /// <summary>
    /// A localhost certificate of the stand-in's own, kept in the user's data folder and trusted
    /// through the user's root store, as a real server's certificate is trusted through the system's.
    /// </summary>
    static X509Certificate2 Certificate()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALBELIO-feed-stand-in"), file = Path.Combine(dir, "localhost.pfx");
        X509Certificate2 cert = null;
        if (File.Exists(file)) cert = X509CertificateLoader.LoadPkcs12FromFile(file, null, X509KeyStorageFlags.Exportable);
        if (cert == null || cert.NotAfter < DateTime.Now.AddDays(1))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost"); san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(file, cert.Export(X509ContentType.Pfx));
        }
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0)
            store.Add(X509CertificateLoader.LoadCertificate(cert.Export(X509ContentType.Cert)));
        return cert;
    }

    static JsonObject Spec(string name, byte[] data) => new() { ["name"] = name, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(data)), ["bytes"] = data.Length };

    /// <summary>
    /// Serves a release folder: channel.json and config.json are templates whose file specs, mirror
    /// address, UI pack and logs address are filled in here, then signed; launcher/app/ is served as is.
    /// </summary>
    public void Load(string release, string ui = null)
    {
        var files = new Dictionary<string, byte[]>();
        var channel = JsonNode.Parse(File.ReadAllText(Path.Combine(release, "channel.json"))).AsObject();
        string tag = (string)channel["tag"];
        byte[] Served(string name) => files["files/" + tag + "/" + name] = File.ReadAllBytes(Path.Combine(release, "files", tag, name));
        channel["files"] = new JsonArray(channel["files"].AsArray().Select(f => (JsonNode)Spec((string)f["name"], Served((string)f["name"]))).ToArray());
        string delta = (string)channel["registryDelta"]["name"];
        channel["registryDelta"] = Spec(delta, Served(delta));
        if (Lan != null) channel["lanFeed"] = Lan;
        Signed(files, "channel.json", channel);

        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(release, "config.json"))).AsObject();
        if (config.ContainsKey("logsUrl")) config["logsUrl"] = Feed + "logs";
        if (ui != null)
        {
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (string file in Directory.GetFiles(ui, "*", SearchOption.AllDirectories))
                    archive.CreateEntryFromFile(file, Path.GetRelativePath(ui, file).Replace('\\', '/'));
            string name = "ui-" + channel["version"] + ".zip";
            config["ui"] = Spec(name, files["ui/" + name] = zip.ToArray());
        }
        Signed(files, "config.json", config);
        files["status.json"] = File.ReadAllBytes(Path.Combine(release, "status.json"));
        // The launcher's own Velopack release, as `vpk pack` wrote it; its feeds are checked against a .sig.
        string app = Path.Combine(release, "launcher", "app");
        if (Directory.Exists(app))
            foreach (string file in Directory.GetFiles(app))
            {
                string name = "launcher/app/" + Path.GetFileName(file);
                byte[] data = File.ReadAllBytes(file);
                if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) Signed(files, name, data); else files[name] = data;
            }
        Files = files;
        LanFiles = new Dictionary<string, byte[]>(files);
    }

    void Signed(Dictionary<string, byte[]> files, string name, JsonNode document) => Signed(files, name, Encoding.UTF8.GetBytes(document.ToJsonString()));

    void Signed(Dictionary<string, byte[]> files, string name, byte[] data)
    {
        files[name] = data;
        files[name + ".sig"] = Encoding.ASCII.GetBytes(Signing.Sign(data, PrivateKey));
    }

    /// <summary>Writes what the launcher reads to find and trust this feed.</summary>
    public void WriteIdentity(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
        Data.Write(file, new LauncherIdentity { feed = Feed, publicKey = PublicKey });
    }

    public async ValueTask DisposeAsync()
    {
        if (http != null) await http.DisposeAsync();
        if (https != null) await https.DisposeAsync();
    }
}
