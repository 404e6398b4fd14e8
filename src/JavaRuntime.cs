/*
 * Finds or installs a Windows x64 Java 17 runtime under a given directory and returns the path to
 * its java.exe. EnsureAsync first scans the directory and its immediate subdirectories with
 * FindJava. If none qualifies, it queries the Adoptium API and validates the reported link, size
 * and checksum. DownloadAsync then streams the archive while hashing it, and ExtractAsync unpacks
 * it into a throwaway work folder. The unpacked home is moved to a checksum-named folder, and the
 * work folder is always removed. Progress fractions run from 0 to 0.8 while downloading, up to
 * 0.99 while unpacking, and 1 when ready.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lorlelio;
internal static class JavaRuntime
{
    /// <summary>
    /// The buffer cap only limits fully buffered reads such as the API query; DownloadAsync streams
    /// with ResponseHeadersRead, so the archive is not held to it.
    /// </summary>
    private static readonly HttpClient Http = new() { MaxResponseContentBufferSize = 262144 };
    private const string Api = "https://api.adoptium.net/v3/assets/latest/17/hotspot?architecture=x64&image_type=jre&os=windows&vendor=eclipse";
    public static async Task<string> EnsureAsync(string runtimeDir, IProgress<(string,double)> progress, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            string root = Directory.CreateDirectory(runtimeDir).FullName;
            // The root itself is checked before each subdirectory, so a runtime unpacked directly
            // into runtimeDir is also reused.
            foreach (string dir in Directory.EnumerateDirectories(root).Prepend(root))
            {
                token.ThrowIfCancellationRequested();
                if (FindJava(dir) is { } java)
                {
                    progress.Report(("Java 17 готова", 1));
                    return java;
                }
            }
            // The linked source cancels on the caller's token or after 15 minutes, and the catch
            // clauses below tell these two cases apart.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromMinutes(15));
            var ct = timeout.Token;
            progress.Report(("Ищем Java 17 на Adoptium", -1));
            byte[] body = await Http.GetByteArrayAsync(Api, ct).ConfigureAwait(false);
            using var json = JsonDocument.Parse(body);
            JsonElement asset = json.RootElement[0].GetProperty("binary").GetProperty("package");
            string url = asset.GetProperty("link").GetString() ?? "";
            string checksum = asset.GetProperty("checksum").GetString() ?? "";
            long size = asset.GetProperty("size").GetInt64();
            // All metadata is rejected unless the link is an HTTPS GitHub release zip under that
            // prefix, the size is positive and at most 134217728 bytes, and the checksum is 64 hex
            // characters.
            if (!url.StartsWith("https://github.com/adoptium/temurin17-binaries/releases/download/", StringComparison.Ordinal)
                || !url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                || size is <= 0 or > 134217728
                || checksum.Length != 64
                || !checksum.All(Uri.IsHexDigit))
                throw new InvalidDataException("Adoptium вернул некорректные данные об архиве Java.");
            // A GUID-named work folder keeps concurrent installs from colliding, and the finally
            // block deletes it even on failure.
            string work = Directory.CreateDirectory(Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                string archive = Path.Combine(work, "java.zip");
                await DownloadAsync(url, archive, size, checksum, progress, ct);
                string home = await ExtractAsync(archive, Path.Combine(work, "unpack"), progress, ct);
                string final = Path.Combine(root, "temurin-17-" + checksum[..12]);
                // A leftover folder with this name but no valid Java gets a GUID suffix instead of
                // being overwritten.
                if (Path.Exists(final) && FindJava(final) is null)
                    final += "-" + Guid.NewGuid().ToString("N");
                ct.ThrowIfCancellationRequested();
                try { Directory.Move(home, final); }
                catch (IOException) when (FindJava(final) is not null) { }
                progress.Report(("Java 17 готова", 1));
                return Path.Combine(final, "bin", "java.exe");
            }
            finally { try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (OperationCanceledException e)
        { throw new TimeoutException("Время загрузки Java 17 истекло.", e); }
        catch (Exception e)
        { throw new InvalidOperationException("Не удалось установить Java 17. " + e.Message, e); }
    }
    internal static string? FindJava(string dir) // parse the JDK “release” file to check the version
    {
        bool Present(string path) => new FileInfo(path) is { Exists: true, Length: > 0 };
        string path = Path.Combine(dir, "bin", "java.exe");
        string release = Path.Combine(dir, "release");
        if (!Present(path) || !Present(Path.Combine(dir, "bin", "server", "jvm.dll"))
            || !Present(Path.Combine(dir, "lib", "modules")) || !File.Exists(release)
            || new FileInfo(release).Length > 65536) return null;
        var metadata = File.ReadAllLines(release);
        if (!metadata.Any(x => x is "JAVA_VERSION=\"17\"" || x.StartsWith("JAVA_VERSION=\"17.", StringComparison.Ordinal))
            || !metadata.Contains("OS_NAME=\"Windows\"")
            || !metadata.Any(x => x is "OS_ARCH=\"x86_64\"" or "OS_ARCH=\"amd64\""))
            return null;
        return path;
    }
    private static async Task DownloadAsync(string url, string archive, long size, string checksum, IProgress<(string,double)> progress, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Для загрузки Java нужен HTTPS.");
        using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920]; long total = 0; int percent = -1;
        // The read fails as soon as the bytes exceed the announced size. Progress is reported only
        // when the whole percent changes: at 500 of 1000 bytes, p is 50 and the reported fraction
        // is 0.4.
        for (int n; (n = await input.ReadAsync(buffer, ct)) > 0;)
        { total += n; if (total > size) throw new InvalidDataException("Размер архива Java превышает ожидаемый."); hash.AppendData(buffer, 0, n); await output.WriteAsync(buffer.AsMemory(0, n), ct); int p = (int)(100 * total / size); if (p != percent) { percent = p; progress.Report(("Скачиваем Java 17", .8 * total / size)); } }
        // A short download fails here too, because the byte count must match exactly before the
        // hash is compared case-insensitively.
        if (total != size || !checksum.Equals(Convert.ToHexString(hash.GetHashAndReset()), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Архив Java не прошёл проверку SHA-256.");
    }
    private static async Task<string> ExtractAsync(string archive, string target, IProgress<(string,double)> progress, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(archive);
        // The entry count must be between 1 and 8192. The next line appends a separator to root so
        // that a sibling such as "unpack2" cannot pass the StartsWith prefix check.
        if (zip.Entries.Count > 8192 || zip.Entries.Count is 0) throw new InvalidDataException("Некорректный архив Java.");
        string root = Directory.CreateDirectory(target).FullName + Path.DirectorySeparatorChar;
        // Entries share a budget of 1L << 29 declared bytes, and each entry subtracts its Length
        // before it is written.
        long remaining = 1L << 29; int index = 0;
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            string path = Path.GetFullPath(entry.FullName, root);
            // Rooted names, names containing a colon, paths resolving outside root, entries whose
            // Unix mode bits mark a symbolic link, and entries that overrun the byte budget all
            // abort extraction.
            if (Path.IsPathRooted(entry.FullName) || entry.FullName.Contains(':') || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (remaining -= entry.Length) < 0) throw new InvalidDataException("В архиве Java обнаружен недопустимый файл.");
            progress.Report(("Распаковываем Java 17", .8 + .19 * index++ / zip.Entries.Count));
            // Directory entries have an empty Name; they are validated and counted for progress
            // but create no file.
            if (entry.Name.Length == 0) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var input = entry.Open();
            using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            await input.CopyToAsync(output, ct);
            // Checks the written size against the declared length, so an entry that expands to a
            // different size than its header claims fails.
            if (output.Length != entry.Length) throw new InvalidDataException("Файл Java распакован не полностью.");
        }
        // The archive must hold exactly one top-level folder. SingleOrDefault throws if there are
        // several, and EnsureAsync wraps that error.
        string? home = Directory.EnumerateDirectories(root).SingleOrDefault();
        if (home is null || FindJava(home) is null) throw new InvalidDataException("В архиве не найдена Java 17 для Windows x64.");
        return home;
    }
}
