/*
 * Brings a game folder to one fixed client and mod loader release. InstallAsync first secures the
 * version manifest and the installer jar. From them it gathers the asset index, every library and
 * every asset object, and checks each file's size and hash before running the installer under
 * Java. Every file goes through Artifact.EnsureAsync, which tries the target folder, then the
 * standard game folder as a cache, then the network, all through one shared HttpClient.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
namespace Lorlelio;

internal static class RuntimeInstaller
{
    /// <summary>
    /// ForgeId names the versions subfolder that InstallForgeAsync checks once the installer exits.
    /// </summary>
    private const string Version = "1.20.1", ForgeId="1.20.1-forge-47.4.28", ForgeVersion="1.20.1-47.4.28", McpVersion="1.20.1-20230612.114412";
    /// <summary>
    /// The standard game folder under roaming app data is only ever read, as a cache of already
    /// verified copies.
    /// </summary>
    private static readonly string Vanilla = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
    /// <summary>
    /// Redirects are not followed, so each URL must answer directly. A body over 32 MiB (33_554_432
    /// bytes) makes GetByteArrayAsync fail, which caps any single artifact, and each request gets
    /// three minutes.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler{AllowAutoRedirect=false}) {Timeout=TimeSpan.FromMinutes(3),MaxResponseContentBufferSize=33_554_432};
    /// <summary>
    /// Both fixed artifacts carry 64-digit hashes, so MatchesAsync checks them with SHA-256, while
    /// manifest entries use SHA-1.
    /// </summary>
    internal static readonly Artifact Manifest = new($"versions/{Version}/{Version}.json","https://piston-meta.mojang.com/v1/packages/da2429a8f122eb71e48cf7f70a996536fba55088/1.20.1.json","38b9d056dcfde60030f4cfebf168b76e1ad873366fdb03b715bb94ae0bb2fb1d",35038);
    internal static readonly Artifact Installer = new($"installer/forge-{ForgeVersion}-installer.jar","https://maven.minecraftforge.net/net/minecraftforge/forge/1.20.1-47.4.28/forge-1.20.1-47.4.28-installer.jar","d615397a6b2f1e99d4b454e2db2b4ca2e94be91d5e0243c8c7e023d965db39e7",8_859_760);
    /// <summary>
    /// Location rejects any segment that is empty, "." or "..", or that holds characters illegal in
    /// file names, so no entry resolves outside root. MatchesAsync compares length before hashing.
    /// EnsureAsync returns on a good target copy or copies a good cached one. Otherwise it
    /// downloads, checks the size, writes a uniquely named temp file beside the target, rehashes it
    /// and moves it over the target. The finally deletes the temp file when a check fails.
    /// </summary>
    internal sealed record Artifact(string Relative,string Url,string Hash,long Size){public static Artifact From(string relative,JsonElement value)=>new(relative,value.GetProperty("url").GetString()!,value.GetProperty("sha1").GetString()!,value.GetProperty("size").GetInt64());public string Location(string root)=>Relative.Split('/').Any(s=>s is ""or"."or ".." || s.IndexOfAny(Path.GetInvalidFileNameChars())>=0)?throw new InvalidDataException("Некорректный путь к файлу игры."):Path.Combine(root,Relative.Replace('/',Path.DirectorySeparatorChar));internal async Task<bool> MatchesAsync(Stream input,CancellationToken token){if(input.Length!=Size)return false;byte[] hash=Hash.Length==64?await SHA256.HashDataAsync(input,token):await SHA1.HashDataAsync(input,token);return Hash.Equals(Convert.ToHexString(hash),StringComparison.OrdinalIgnoreCase);}public async Task EnsureAsync(string root,string cache,HttpClient http,CancellationToken token){string path=Location(root);Directory.CreateDirectory(Path.GetDirectoryName(path)!);if(File.Exists(path))using(var input=File.OpenRead(path))if(await MatchesAsync(input,token))return;string cached=Location(cache);if(File.Exists(cached))using(var input=File.OpenRead(cached))if(await MatchesAsync(input,token)){File.Copy(cached,path,true);return;}Uri uri=new(Url);byte[] data=await http.GetByteArrayAsync(uri,token);if(data.LongLength!=Size)throw new InvalidDataException("Сервер вернул неверный размер файла игры.");string directory=Path.GetDirectoryName(path)!;string file=Path.Combine(directory,Guid.NewGuid().ToString("N")+".tmp");try{await File.WriteAllBytesAsync(file,data,token);using(var written=File.OpenRead(file))if(!await MatchesAsync(written,token))throw new InvalidDataException("Файл игры не прошёл проверку целостности.");File.Move(file,path,true);}finally{File.Delete(file);}}}
    /// <summary>
    /// Progress carries a status and a fraction from 0 to 1, or -1 for steps without a fraction.
    /// Root is normalized first so the standard-folder comparison ignores trailing separators and
    /// relative forms.
    /// </summary>
    public static async Task InstallAsync(string root,string java,IProgress<(string Status,double Value)> progress,CancellationToken token)
    {
        try{token.ThrowIfCancellationRequested();root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            // The standard folder is the cache in every EnsureAsync call, so installing into it
            // would make target and cache the same file.
            if(string.Equals(root,Vanilla,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Для AltaNo нужна отдельная папка игры.");
            if(!File.Exists(java))throw new FileNotFoundException("Для установки Forge нужна Java 17.");
            progress.Report(("Проверяем версию Minecraft",-1));
            // These two come first: the manifest names the asset index and libraries, and
            // ForgeFiles reads the installer archive.
            await Manifest.EnsureAsync(root,Vanilla,Http,token).ConfigureAwait(false);
            await Installer.EnsureAsync(root,Vanilla,Http,token).ConfigureAwait(false);
            byte[] profileData=await File.ReadAllBytesAsync(Manifest.Location(root),token);
            using JsonDocument document=JsonDocument.Parse(profileData);
            var assetIndex=document.RootElement.GetProperty("assetIndex");
            // The index is stored under its id, e.g. id "5" gives assets/indexes/5.json.
            var assets=Artifact.From("assets/indexes/"+assetIndex.GetProperty("id").GetString()!+".json",assetIndex);
            await assets.EnsureAsync(root,Vanilla,Http,token);
            byte[] assetData=await File.ReadAllBytesAsync(assets.Location(root),token);
            using JsonDocument catalog=JsonDocument.Parse(assetData);
            // The lazy iterators run here, so their errors surface at this line. Paths that differ
            // only in case count as duplicates, so no two parallel tasks write one file.
            Artifact[] files=MinecraftFiles(document.RootElement,catalog.RootElement).Concat(ForgeFiles(Installer.Location(root))).DistinctBy(static file=>file.Relative,StringComparer.OrdinalIgnoreCase).ToArray();
            var options=new ParallelOptions{CancellationToken=token,MaxDegreeOfParallelism=8};
            // processed changes only under progressGate because up to eight tasks finish at once.
            long total=files.Sum(static f=>f.Size),processed=0;
            object progressGate=new();
            Stopwatch progressTimer=Stopwatch.StartNew();
            progress.Report(("Проверяем файлы игры",0));
            // Reports are throttled to one per 100 ms, but the last file always reports because
            // processed then equals total. Shifting right by 20 gives MiB, e.g. 157286400 bytes
            // shows as 150.
            await Parallel.ForEachAsync(files,options,async(file,ct)=>{await file.EnsureAsync(root,Vanilla,Http,ct);lock(progressGate){processed+=file.Size;if(progressTimer.ElapsedMilliseconds<100 && processed<total)return;progressTimer.Restart();progress.Report(($"Файлы игры · {processed>>20} из {total>>20} МБ",processed/(double)total));}});
            progress.Report(("Устанавливаем Forge 47.4.28",-1));
            await InstallForgeAsync(root,java,token);
            progress.Report(("Minecraft и Forge готовы",1));
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
        catch(Exception error) when(error is IOException or UnauthorizedAccessException or JsonException or Win32Exception or InvalidOperationException)
        {
            // Cancellation passes through unchanged only when the caller's token caused it. The
            // listed failures are wrapped with a readable prefix. InvalidDataException thrown by
            // the checks is not in the list and propagates as is.
            throw new InvalidDataException("Не удалось установить Minecraft. "+error.Message,error);
        }
    }
    /// <summary>
    /// Yields, lazily, the client jar, its mappings, the logging config, the Windows libraries and
    /// every asset object in the index.
    /// </summary>
    internal static IEnumerable<Artifact> MinecraftFiles(JsonElement mc,JsonElement assets)
    {
        var downloads=mc.GetProperty("downloads");
        yield return Artifact.From($"versions/{Version}/{Version}.jar",downloads.GetProperty("client"));
        yield return Artifact.From($"libraries/net/minecraft/client/{McpVersion}/client-{McpVersion}-mappings.txt",downloads.GetProperty("client_mappings"));
        JsonElement file=mc.GetProperty("logging").GetProperty("client").GetProperty("file");
        yield return Artifact.From("assets/log_configs/"+file.GetProperty("id").GetString()!,file);
        foreach(Artifact library in Libraries(mc))
            yield return library;
        foreach(JsonProperty item in assets.GetProperty("objects").EnumerateObject())
        {
            string? hash=item.Value.GetProperty("hash").GetString();
            // The hash becomes the file name, so it must be exactly 40 hex digits, which also
            // makes MatchesAsync use SHA-1.
            if(hash?.Length!=40 || !hash.All(char.IsAsciiHexDigit))
                throw new InvalidDataException("Повреждён индекс ресурсов Minecraft.");
            // Objects are sharded by their first two digits, e.g. 3f… becomes 3f/3f…, for both the
            // local path and the URL.
            string relative=hash[..2]+"/"+hash;
            yield return new("assets/objects/"+relative,"https://resources.download.minecraft.net/"+relative,hash,item.Value.GetProperty("size").GetInt64());
        }
    }
    internal static IEnumerable<Artifact> Libraries(JsonElement profile)
    {
        foreach(JsonElement library in profile.GetProperty("libraries").EnumerateArray())
        {
            // A library with rules is kept only if some rule allows windows, and each rule
            // examined must have action and os.name. Libraries without rules are always kept.
            if(library.TryGetProperty("rules",out JsonElement rules) && !rules.EnumerateArray().Any(static rule=>rule.GetProperty("action").GetString()=="allow"&&rule.GetProperty("os").GetProperty("name").GetString()=="windows"))continue;
            JsonElement file=library.GetProperty("downloads").GetProperty("artifact");
            yield return Artifact.From("libraries/"+file.GetProperty("path").GetString()!,file);
        }
    }
    /// <summary>
    /// Yields only the libraries of both profile documents that the archive does not bundle under
    /// maven/. The archive stays open until enumeration ends.
    /// </summary>
    internal static IEnumerable<Artifact> ForgeFiles(string installer)
    {
        using ZipArchive archive=ZipFile.OpenRead(installer);
        foreach(string name in new[]{"version.json","install_profile.json"})
        {
            using Stream data=archive.GetEntry(name)!.Open();
            using JsonDocument document=JsonDocument.Parse(data);
            // E.g. libraries/a/b/c.jar is looked up as maven/a/b/c.jar.
            foreach(Artifact file in Libraries(document.RootElement))if(archive.GetEntry("maven/"+file.Relative["libraries/".Length..])==null)yield return file;
        }
    }
    private static async Task InstallForgeAsync(string root,string java,CancellationToken token)
    {
        string profiles=Path.Combine(root,"launcher_profiles.json");
        // An existing profiles file is left untouched; one with an empty profiles object is
        // written only when it is missing.
        if(!File.Exists(profiles))await File.WriteAllTextAsync(profiles,"""{"profiles":{}}""",token);
        // The installer is rehashed right before launch, since it could have changed after
        // EnsureAsync. The stream stays open until the method returns.
        string installer=Installer.Location(root);
        using FileStream file=File.OpenRead(installer);if(!await Installer.MatchesAsync(file,token))throw new InvalidDataException("Контрольная сумма установщика Forge изменилась.");
        var start=new ProcessStartInfo(java){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root};
        start.ArgumentList.Add("-Djava.awt.headless=true");start.ArgumentList.Add("-jar");start.ArgumentList.Add(installer);start.ArgumentList.Add("--installClient");start.ArgumentList.Add(root);
        token.ThrowIfCancellationRequested();
        using Process process=Process.Start(start)??throw new InvalidOperationException("Не удалось запустить Forge.");
        using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromMinutes(15));
        // On timeout or cancellation the whole process tree is killed and awaited. Caller
        // cancellation is then rethrown as such, and only a pure timeout becomes the 15-minute
        // error.
        try{await process.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){try{process.Kill(true);}catch(InvalidOperationException){}await process.WaitForExitAsync(CancellationToken.None);token.ThrowIfCancellationRequested();throw new InvalidDataException("Установка Forge заняла больше 15 минут. Повтори попытку.");}
        string version=Path.Combine(root,"versions",ForgeId,ForgeId+".json");
        string client=Path.Combine(root,$"libraries/net/minecraftforge/forge/{ForgeVersion}/forge-{ForgeVersion}-client.jar");
        // Exit code 0 alone is not enough: the version file and client jar must exist, and the
        // message points to installer.log in root.
        if(process.ExitCode!=0 || !File.Exists(version) || !File.Exists(client))throw new InvalidDataException($"Forge не завершил установку (код {process.ExitCode}). См. {Path.Combine(root,"installer.log")}");
        using FileStream clientFile=File.OpenRead(client);if(Convert.ToHexStringLower(await SHA1.HashDataAsync(clientFile,token))!="6b7afd53defb7b518a53a39f4ac8bffe6545fa0b")throw new InvalidDataException("Проверка установленного клиента Forge не пройдена.");
    }
}
