/*
 * Validates a mod archive, stages its jar files and swaps them into the game's mods folder. Remote
 * packs are downloaded to a temporary file first, while local ZIPs are copied into a hash-named
 * cache entry by StageLocalAsync. Both paths end in ProcessArchiveAsync, which hashes the archive,
 * extracts only top-level jars into a fresh staging folder, and records a manifest of name, size
 * and SHA-256 for each jar. The old mods folder is moved to a timestamped backup before the staged
 * folder takes its place. Ready and CheckModsAsync later compare that manifest against the release
 * key and the files on disk.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Lorlelio;

internal sealed class Modpack(string home)
{
    private const long ArchiveLimit = 2147483648;
    /// <summary>
    /// The client has no overall timeout, so each download is bounded only by the token passed to
    /// GetAsync.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    public string Game => Path.Combine(home, "game");
    public string Runtime => Path.Combine(home, "minecraft");
    private string Mods => Path.Combine(Game, "mods");
    private string Manifest => Path.Combine(Mods, ".lorlelio.json");
    private string Cache => Path.Combine(home, "packs");
    /// <summary>
    /// True only when a manifest exists in the mods folder and lists at least one jar; the files
    /// themselves are not checked.
    /// </summary>
    public bool HasInstalled => Settings.Read<Installed>(Manifest)?.Mods is { Count: > 0 };
    private string CachedZip(string hash)
    {
        // A hash that LocalPack.ValidHash rejects throws here, before it is ever joined into a
        // file path.
        if (!LocalPack.ValidHash(hash)) throw new InvalidDataException("Выбери ZIP со сборкой заново.");
        return Path.Combine(Cache, hash + ".zip");
    }
    public async Task<LocalPack> StageLocalAsync(string path, IProgress<(string, double)> progress, CancellationToken token, bool cache = true)
    {
        token.ThrowIfCancellationRequested();
        if (!string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Выбери ZIP-архив с модами AltaNo.");
        var name = Path.GetFileNameWithoutExtension(path).Trim();
        // Names longer than 64 characters are cut to their first 64.
        if (name.Length > 64) name = name[..64];
        Directory.CreateDirectory(Cache);
        // The temporary copy goes into the cache folder, so the later File.Move stays within one
        // folder.
        var temp = Path.Combine(Cache, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            progress.Report(("Копируем локальную сборку", -1));
            using (var input = File.OpenRead(path))
            {
                if (input.Length > ArchiveLimit) throw new InvalidDataException("Архив сборки больше 2 ГБ.");
                using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
                await input.CopyToAsync(output, token);
            }
            // With a null release, the archive is only validated: nothing is installed, and the
            // archive's digest becomes the pack's identity.
            var digest = await ProcessArchiveAsync(temp, null, progress, token);
            var pack = new LocalPack(name, digest);
            if (!pack.Valid) throw new InvalidDataException("Переименуй архив и выбери его снова.");
            token.ThrowIfCancellationRequested();
            // The cached copy is named by digest and overwrites an identical earlier import; when
            // cache is false, the finally block discards the copy instead.
            if (cache) File.Move(temp, CachedZip(digest), true);
            return pack;
        }
        finally { File.Delete(temp); }
    }
    public bool Ready(Release release)
    {
        var stamp = Settings.Read<Installed>(Manifest);
        // Only the manifest key, a non-empty mod list and the two runtime files are checked; jar
        // contents are not hashed.
        return stamp?.Key == release.Key && stamp.Mods is { Count: > 0 } &&
            File.Exists(Path.Combine(Runtime, "versions", Release.Profile, Release.Profile + ".json")) &&
            File.Exists(Path.Combine(Runtime, ".ready"));
    }
    public async Task CheckModsAsync(Release release, IProgress<(string, double)> progress, CancellationToken token)
    {
        var stamp = Settings.Read<Installed>(Manifest);
        // The manifest file is not a .jar, so the count compares only mod files, and any extra or
        // missing jar fails before hashing begins.
        if (stamp?.Key != release.Key || stamp.Mods is not { Count: > 0 } || Directory.GetFiles(Mods, "*.jar").Length != stamp.Mods.Count)
            throw new InvalidDataException("Файлы модов изменились. Открой «Сборка» и выбери «Восстановить файлы».");
        var done = 0;
        foreach (var item in stamp!.Mods)
        {
            token.ThrowIfCancellationRequested();
            // A recorded name containing any directory part is rejected, so only files directly
            // inside the mods folder are opened.
            if (item.Name != Path.GetFileName(item.Name)) throw new InvalidDataException("Файлы модов изменились. Открой «Сборка» и выбери «Восстановить файлы».");
            var file = new FileInfo(Path.Combine(Mods, item.Name));
            if (!file.Exists || file.Length != item.Size) throw new InvalidDataException("Файлы модов изменились. Открой «Сборка» и выбери «Восстановить файлы».");
            using var stream = file.OpenRead();
            // Convert.ToHexString gives uppercase hex, the same form used when the manifest was
            // written.
            if (Convert.ToHexString(await SHA256.HashDataAsync(stream, token)) != item.Sha256) throw new InvalidDataException("Файлы модов изменились. Открой «Сборка» и выбери «Восстановить файлы».");
            // For 3 mods the progress reads 0.33, 0.67 and then 1.0.
            progress.Report(("Проверяем моды AltaNo", (++done + 0.0) / stamp.Mods.Count));
        }
    }
    public async Task InstallAsync(Release release, IProgress<(string, double)> progress, CancellationToken token)
    {
        if (release.DriveId == LocalPack.DriveId)
        {
            token.ThrowIfCancellationRequested();
            // A local pack is reused from the cache written by StageLocalAsync, keyed by the
            // release hash.
            var cached = CachedZip(release.Hash);
            if (!File.Exists(cached)) throw new FileNotFoundException("Локальная сборка не найдена. Выбери ZIP заново или вернись к сборке проекта.");
            await ImportAsync(cached, release, progress, token);
            return;
        }
        var zip = Path.Combine(home, "pack-" + Guid.NewGuid().ToString("N") + ".zip");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels after 45 minutes or when the caller cancels, whichever comes
        // first.
        timeout.CancelAfter(TimeSpan.FromMinutes(45));
        try
        {
            var ct = timeout.Token;
            progress.Report(("Загружаем сборку AltaNo", -1));
            using var response = await Http.GetAsync(release.Download, HttpCompletionOption.ResponseHeadersRead, ct);
            // RequestUri reflects the final URI after redirects, so a redirect away from https is
            // rejected, and an HTML page in place of the archive is also refused.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType == "text/html" || response.RequestMessage?.RequestUri?.Scheme != "https")
                throw new InvalidDataException("Сборка временно недоступна на Google Диске. Проверь подключение и повтори позже.");
            var total = response.Content.Headers.ContentLength ?? 0;
            if (total > ArchiveLimit) throw new InvalidDataException("Архив сборки больше 2 ГБ.");
            using var input = await response.Content.ReadAsStreamAsync(ct);
            using (var file = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            {
                var buffer = new byte[131072];
                long last = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    // This limit still applies when the server sends no Content-Length.
                    if (file.Position > ArchiveLimit) throw new InvalidDataException("Архив сборки больше 2 ГБ.");
                    // Progress is reported at most about every 120 ms; a value of -1 marks the
                    // progress as indeterminate.
                    if (Environment.TickCount64 - last >= 120)
                    {
                        last = Environment.TickCount64;
                        // Shifting right by 20 turns bytes into whole mebibytes.
                        var amount = total > 0 ? $" из {total >> 20}" : "";
                        progress.Report(($"Загружаем моды · {file.Position >> 20}{amount} МБ", total > 0 ? (double)file.Position / total : -1));
                    }
                }
                if (total > 0 && file.Length != total) throw new InvalidDataException("Сборка загрузилась не полностью.");
            }
            await ImportAsync(zip, release, progress, ct);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("Время загрузки сборки истекло. Проверь подключение."); }
        finally { File.Delete(zip); }
    }
    public Task ImportAsync(string archive, Release? release, IProgress<(string, double)> progress, CancellationToken token) => ProcessArchiveAsync(archive, release, progress, token);
    private async Task<string> ProcessArchiveAsync(string archive, Release? release, IProgress<(string, double)> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        progress.Report(("Проверяем архив AltaNo", -1));
        using var source = File.OpenRead(archive);
        if (source.Length > ArchiveLimit) throw new InvalidDataException("Архив сборки больше 2 ГБ.");
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(source, token));
        // An empty release hash skips the comparison, but the digest is still computed and
        // returned.
        if (release is not null && release.Hash.Length > 0 && release.Hash != digest) throw new InvalidDataException("Контрольная сумма сборки не совпала. Установка остановлена.");
        source.Position = 0;
        using var zip = new ZipArchive(source, ZipArchiveMode.Read);
        // An archive with no entries, or with more than 4096, is refused.
        if (zip.Entries.Count is > 4096 or 0) throw new InvalidDataException("Некорректный архив AltaNo.");
        var uid = Guid.NewGuid().ToString("N");
        // During validation the staging folder sits in the cache; during install it sits under
        // Game, beside the mods folder, so the final Directory.Move stays on one volume.
        var stage = Directory.CreateDirectory(Path.Combine(release is null ? Cache : Game, "install-" + uid)).FullName;
        try
        {
            var mods = new List<ModFile>();
            var block = new byte[131072];
            // This is a budget for the declared uncompressed size of all entries, including the
            // ones skipped below.
            long left = 4294967296;
            var index = 0;
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                progress.Report((release is null ? "Проверяем моды в архиве" : "Распаковываем моды", (double)++index / zip.Entries.Count));
                var name = entry.FullName.Replace('\\', '/');
                // The checks reject absolute paths, ".." segments, drive colons, Unix symlink mode
                // bits (0xA000 under mask 0xF000) and archives whose total declared size exceeds
                // the budget.
                if (name.StartsWith('/') || name.Split('/').Contains("..") || name.Contains(':') || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (left -= entry.Length) < 0)
                    throw new InvalidDataException("Недопустимый путь или размер файла в сборке.");
                if (name.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)) name = name[5..];
                // After an optional "mods/" prefix is removed, only top-level .jar files are kept;
                // for example "mods/sub/a.jar" becomes "sub/a.jar" and is skipped, and
                // "config/x.toml" is skipped. Names starting with "Axiom-" are also skipped when
                // they contain '$' or "_mapped_srg_".
                if (name.Contains('/') || !name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Axiom-", StringComparison.OrdinalIgnoreCase) && (name.Contains('$') || name.Contains("_mapped_srg_"))) continue;
                // Reserved device names such as "con.jar" or "com1.jar" fail here.
                if (name.Length > 200 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || System.Text.RegularExpressions.Regex.IsMatch(name, @"^(con|prn|nul|aux|com\d|lpt\d)\.", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw new InvalidDataException("Некорректное имя файла мода.");
                using var input = entry.Open();
                // CreateNew makes a duplicate jar name, such as "a.jar" alongside "mods/a.jar",
                // throw instead of overwriting.
                using var file = new FileStream(Path.Combine(stage, name), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                int count;
                while ((count = await input.ReadAsync(block, token)) != 0)
                {
                    // An entry that yields more bytes than it declares is stopped before the
                    // excess is written.
                    if (file.Position + count > entry.Length) throw new InvalidDataException("Неверный размер мода.");
                    await file.WriteAsync(block.AsMemory(0, count), token);
                }
                if (file.Length != entry.Length || file.Length == 0) throw new InvalidDataException("Архив мода неполный.");
                file.Position = 0;
                // Each jar must open as a non-empty ZIP; leaveOpen keeps the stream usable for
                // hashing.
                using (var mod = new ZipArchive(file, ZipArchiveMode.Read, true)) if (mod.Entries.Count == 0) throw new InvalidDataException("Пустой архив мода.");
                file.Position = 0;
                mods.Add(new ModFile(name, file.Length, Convert.ToHexString(await SHA256.HashDataAsync(file, token))));
            }
            // At least one kept jar must carry the required name prefix.
            if (!mods.Any(x => x.Name.StartsWith("altano-", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("В архиве отсутствует мод AltaNo.");
            if (release is null) return digest;
            // The manifest is written inside the staging folder, so it moves into place together
            // with the jars.
            Settings.Write(Path.Combine(stage, ".lorlelio.json"), new Installed(release.Key, digest, mods));
            token.ThrowIfCancellationRequested();
            // The short uid suffix keeps two backups made in the same second apart.
            var backup = Path.Combine(home, "backup", "mods-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + uid[..6]);
            if (Directory.Exists(Mods))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                Directory.Move(Mods, backup);
            }
            try { Directory.Move(stage, Mods); }
            catch { if (Directory.Exists(backup)) Directory.Move(backup, Mods); throw; }
            return digest;
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }
}
