using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Lorlelio.Tests;

/// <summary>
/// The account site stand-in (stubs/site), built once and started on the code's own local site,
/// 127.0.0.1:58060, with its inbox where MainWindow looks for it.
/// </summary>
sealed class Site : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly Dictionary<string, string> Builds = [];

    /// <summary>Builds a stand-in of stubs/ once and gives the path of its output file.</summary>
    public static string Build(string stub, string file)
    {
        lock (Builds)
        {
            if (Builds.TryGetValue(stub, out var built)) return built;
            string output = Path.Combine(Path.GetTempPath(), "lorlelio-" + stub + "-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(0, Run("build " + Quote(Path.Combine(Root, "stubs", stub)) + " -nologo -v q -o " + Quote(output)));
            return Builds[stub] = Path.Combine(output, file);
        }
    }

    public static string Stub(string path) => Path.Combine(Root, "stubs", path);
    public static readonly string Inbox = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "data", "AltaNo-Test-Mail.html"));
    readonly string data = Path.Combine(Path.GetTempPath(), "lorlelio-site-data-" + Guid.NewGuid().ToString("N"));
    readonly Process process;

    public Site()
    {
        File.Delete(Inbox);
        process = Process.Start(new ProcessStartInfo("dotnet", $"{Quote(Build("site", "site.dll"))} --data {Quote(data)} --inbox {Quote(Inbox)}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
        {
            try { using var probe = new TcpClient("127.0.0.1", 58060); return; }
            catch (SocketException) when (DateTime.UtcNow < deadline) { }
        }
    }

    static string FindRoot(string folder) => Directory.Exists(Path.Combine(folder, "stubs", "site")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!);
    static string Quote(string path) => "\"" + path + "\"";

    public static int Run(string arguments, string program = "dotnet")
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Puts a publication in the site's data file, which it reads on every request.</summary>
    public void Publish(string publication) => File.WriteAllText(Path.Combine(data, "site.json"),
        $$"""{"accounts":[],"challenges":[],"sessions":{},"mails":[],"publication":{{publication}}}""");

    /// <summary>The owner's tool: `site admin NICK`.</summary>
    public void Admin(string nickname) => Assert.Equal(0, Run($"{Quote(Build("site", "site.dll"))} admin {nickname} --data {Quote(data)}"));

    /// <summary>The newest code mailed to that nickname, read from the test inbox page.</summary>
    public static string Code(string nickname) =>
        Regex.Match(File.ReadAllText(Inbox), $"<td class=\"nick\">{nickname}</td><td class=\"code\">([0-9]{{6}})</td>").Groups[1].Value;

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }
}
