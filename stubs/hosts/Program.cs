// Stand-in for the outside hosts (not the real ones): launcher-config.example, drive.usercontent.google.com,
// api.adoptium.net and github.com over HTTPS on 127.0.0.1:443, and the game server's status ping on 127.0.0.1:7338.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
string Arg(string name) => builder.Configuration[name] ?? throw new ArgumentException($"--{name} is required");
string data = Path.GetFullPath(Arg("data"));
int players = int.Parse(builder.Configuration["players"] ?? "3"), max = int.Parse(builder.Configuration["max"] ?? "20");
var cert = X509Certificate2.CreateFromPemFile(Arg("cert"), Arg("key"));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));

// A Windows x64 JRE 17 zip: the java stub as bin/java.exe beside placeholder files.
const string Tag = "jdk-17.0.13+11", Name = "OpenJDK17U-jre_x64_windows_hotspot_17.0.13_11.zip";
var buffer = new MemoryStream();
using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
{
    void Add(string name, byte[] bytes) { using var s = zip.CreateEntry(Tag + "-jre/" + name).Open(); s.Write(bytes); }
    Add("release", Encoding.UTF8.GetBytes("JAVA_VERSION=\"17.0.13\"\nOS_NAME=\"Windows\"\nOS_ARCH=\"x86_64\"\n"));
    Add("bin/java.exe", File.ReadAllBytes(Arg("java")));
    Add("bin/server/jvm.dll", "placeholder jvm.dll"u8.ToArray());
    Add("lib/modules", "placeholder modules"u8.ToArray());
}
byte[] jre = buffer.ToArray();
string link = $"https://github.com/adoptium/temurin17-binaries/releases/download/{Uri.EscapeDataString(Tag)}/{Name}";

var app = builder.Build();
string config = Path.Combine(data, "config.json");
app.MapGet("/config", () => File.Exists(config) ? Results.File(config, "application/json") : Results.NotFound())
    .RequireHost("launcher-config.example");
app.MapGet("/download", (string? id) =>
    id is not null && Regex.IsMatch(id, @"\A[A-Za-z0-9_-]+\z") && Path.Combine(data, "drive", id) is var file && File.Exists(file)
        ? Results.File(file, "application/zip")
        : Results.Content("<!DOCTYPE html><html><body><p>Файл не найден.</p></body></html>", "text/html; charset=utf-8"))
    .RequireHost("drive.usercontent.google.com");
app.MapGet("/v3/assets/latest/17/hotspot", () => Results.Json(new[] { new { binary = new { package = new {
        link, checksum = Convert.ToHexStringLower(SHA256.HashData(jre)), size = jre.Length } } } }))
    .RequireHost("api.adoptium.net");
app.MapGet("/adoptium/temurin17-binaries/releases/download/{tag}/{name}", (string tag, string name) =>
        tag == Tag && name == Name ? Results.File(jre, "application/zip") : Results.NotFound())
    .RequireHost("github.com");

// The server-list status ping: a handshake (id 0, next state 1), then the status request; one connection at a time.
var ping = new TcpListener(IPAddress.Loopback, 7338);
ping.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        using var client = await ping.AcceptTcpClientAsync();
        try { await AnswerAsync(client.GetStream(), new CancellationTokenSource(5000).Token); } catch (Exception) { }
    }
});
app.Run();

async Task AnswerAsync(NetworkStream stream, CancellationToken ct)
{
    var hello = new byte[await ReadInt(stream, ct)];
    await stream.ReadExactlyAsync(hello, ct);
    if (hello.Length < 3 || hello[0] != 0 || hello[^1] != 1 || await ReadInt(stream, ct) != 1 || await ReadInt(stream, ct) != 0)
        throw new InvalidDataException();
    var json = JsonSerializer.SerializeToUtf8Bytes(new { version = new { name = "1.20.1", protocol = 763 },
        players = new { max, online = players }, description = new { text = "AltaNo" } });
    var body = new MemoryStream();
    body.WriteByte(0);
    WriteInt(body, json.Length);
    body.Write(json);
    var reply = new MemoryStream();
    WriteInt(reply, (int)body.Length);
    body.WriteTo(reply);
    await stream.WriteAsync(reply.ToArray(), ct);
}

static void WriteInt(Stream stream, int n)
{
    for (; n > 127; n >>= 7) stream.WriteByte((byte)(n | 128));
    stream.WriteByte((byte)n);
}

static async Task<int> ReadInt(Stream stream, CancellationToken ct)
{
    var b = new byte[1];
    for (int i = 0, value = 0; i < 4; i++)
    {
        await stream.ReadExactlyAsync(b, ct);
        value |= (b[0] & 127) << (7 * i);
        if (b[0] < 128) return value;
    }
    throw new InvalidDataException();
}
