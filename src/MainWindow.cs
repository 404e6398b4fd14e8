/*
 * Hosts a borderless window whose whole interface is a local web page in an embedded browser, and
 * turns the page's JSON messages into launcher actions. Page assets are served from embedded
 * resources, and every reply goes back through Send as a typed JSON object. The release in use is
 * built in layers: a fetched or built-in project release, an administrator publication, an
 * optional locally chosen ZIP and a server override, each cached as JSON in the home folder. Long
 * work such as installing, repairing, playing or checking a ZIP sets busy and owns a linked
 * cancellation source. Between operations, a one-minute timer refreshes server status and
 * releases.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lorlelio;

sealed class MainWindow : Form
{
    /// <summary>
    /// Reports installed physical RAM in kilobytes; when the call fails, the constructor falls back
    /// to 8192 MB.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalKB);

    /// <summary>
    /// Virtual origin that never reaches the network: the WebResourceRequested handler answers
    /// every request under it from embedded resources.
    /// </summary>
    const string Origin = "https://lorlelio.local/";
    /// <summary>
    /// Resolved against the parent of the application folder, so the file sits in a data folder
    /// next to it.
    /// </summary>
    static readonly string InboxShortcut = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "data", "AltaNo-Test-Mail.html"));

    readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(12, 12, 16) };
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Fires every 60 seconds to rerun RefreshAsync; it is started only once the page reports
    /// ready.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 60000 };
    readonly string home, settingsPath, releasePath, publicationPath, localPath;
    readonly Modpack pack;
    readonly Account account;
    LocalPack? local;
    Publication published;
    string? adminName;
    Release project;
    Settings settings;
    /// <summary>
    /// busy marks an install, play or ZIP check that owns operation; editing marks an admin
    /// request; fetching marks a wait for the shared publication; closePending marks a close
    /// deferred until busy work ends.
    /// </summary>
    bool live, refreshing, closePending, busy, playing, editing, fetching, registering, sharedOnline;
    CancellationTokenSource? operation, authRequest;
    /// <summary>
    /// Bumped on every accepted publication so a fetch that started earlier can tell its result is
    /// stale.
    /// </summary>
    long publicationEpoch;
    Task? sharedQuery;
    /// <summary>
    /// Sequence number of the newest ping; older pings finish without reporting.
    /// </summary>
    int pingId;
    readonly int maxRam;
    CoreWebView2 Core => web.CoreWebView2;
    Release Shared => published.Apply(project);
    /// <summary>
    /// Layers the project release, then the publication, then a valid local pack, then the server
    /// override when it is non-empty; an empty override keeps the layered server.
    /// </summary>
    Release Current { get { var release = Shared; if (local != null) release = local.Apply(release); return settings.ServerOverride.Length == 0 ? release : release with { Server = settings.ServerOverride }; } }

    public MainWindow(string folder)
    {
        home = folder;
        settingsPath = Path.Combine(home, "settings.json");
        releasePath = Path.Combine(home, "release.json");
        pack = new(home); account = new();
        // Rounds three quarters of installed memory down to 512 MB steps, within 2048–32768 MB.
        // For 16 GiB: 16777216 KB / 1024 = 16384 MB, / 512 = 32 steps, × 3 / 4 = 24, × 512 = 12288
        // MB. Integer division drops remainders, so 7 steps give 21 / 4 = 5, which is 2560 MB.
        maxRam = GetPhysicallyInstalledSystemMemory(out var ramKb) ? Math.Clamp((int)(ramKb / 1024 / 512 * 3 / 4) * 512, 2048, 32768) : 8192;
        settings = Settings.Read<Settings>(settingsPath) ?? new(Math.Min(maxRam, 6144), false, true, "", "");
        // Stored RAM is rounded down to a 512 MB step and clamped to this machine's range, so a
        // stored 5000 becomes 4608; the clamp is valid because maxRam is never below 2048.
        settings = settings with { Ram = Math.Clamp(settings.Ram / 512 * 512, 2048, maxRam) };
        // A stored override or nickname that fails validation is blanked instead of stopping
        // startup.
        try { settings = settings with { ServerOverride = Settings.ServerAddress(settings.ServerOverride) }; } catch (InvalidDataException) { settings = settings with { ServerOverride = "" }; }
        try { settings = settings with { Nickname = Settings.PlayerName(settings.Nickname) }; } catch (InvalidDataException) { settings = settings with { Nickname = "" }; }
        localPath = Path.Combine(home, "selected-pack.json");
        // A saved local pack is used only if it deserializes and reports Valid.
        local = Settings.Read<LocalPack>(localPath) is { Valid: true } saved ? saved : null;
        // Never present another server's publication as this site's.
        var identity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(account.SiteUrl)));
        // Twenty hex digits of the SHA-256 of the site address give each site its own cache file.
        publicationPath = Path.Combine(home, "shared-" + identity[..20] + ".json");
        // Missing or invalid caches fall back to Publication.Empty and, below, Release.BuiltIn, so
        // there is always a release to show.
        published = Settings.Read<Publication>(publicationPath) is { Valid: true } shared ? shared : Publication.Empty;
        project = Settings.Read<Release>(releasePath) is { Valid: true } found ? found : Release.BuiltIn;

        Text = "AltaNo Launcher";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        BackColor = web.DefaultBackgroundColor;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.None;
        var work = Screen.PrimaryScreen!.WorkingArea;
        // Uses the DPI factor unless the 1120×700 design would not fit the work area with margins.
        // At 150% on a 1920×1040 work area, width allows 1.686 and height 1.446, so the scale is
        // 1.446 and the client area is about 1619×1012.
        using var screen = CreateGraphics();
        double scale = Math.Min(screen.DpiX / 96.0, Math.Min((work.Width - 32d) / 1120, (work.Height - 28d) / 700));
        ClientSize = new((int)(1120 * scale), (int)(700 * scale));
        Controls.Add(web);
        Shown += async (_, _) => await LoadUiAsync();
        timer.Tick += async (_, _) => await RefreshAsync();
        // While a non-play operation runs, a user close only cancels it and sets closePending; the
        // operation's finally calls Close again. Any other close stops the timer and the shared
        // token, which also silences Send and Error and ends the wait on a running game.
        FormClosing += (_, e) =>
        {
            if (busy && !playing && e.CloseReason == CloseReason.UserClosing)
            {
                closePending = true; operation?.Cancel(); e.Cancel = true;
            }
            else { timer.Stop(); stop.Cancel(); }
        };
    }

    async Task LoadUiAsync()
    {
        try
        {
            // Keeps the browser profile in a webview folder under home.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(home, "webview"));
            await web.EnsureCoreWebView2Async(env);
            var settings = Core.Settings;
            settings.AreDefaultContextMenusEnabled = false; settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreDevToolsEnabled = false; settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false; settings.IsPinchZoomEnabled = false;
            settings.IsNonClientRegionSupportEnabled = true; settings.AreHostObjectsAllowed = false;
            settings.IsPasswordAutosaveEnabled = false; settings.IsGeneralAutofillEnabled = false;
            Core.NewWindowRequested += (_, e) => e.Handled = true;
            Core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // Only the one UI page may load; every other navigation is cancelled.
            Core.NavigationStarting += (_, e) => e.Cancel = e.Uri != Origin + "ui/index.html";
            // The "*" filter with context All routes every request, including external ones,
            // through the handler below.
            Core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            Core.WebResourceRequested += (_, e) =>
            {
                var uri = e.Request.Uri;
                // The path after the origin is used as the manifest resource name. A request
                // outside the origin is looked up as "-", and any name with no resource gets a
                // 404.
                var name = uri.StartsWith(Origin, StringComparison.Ordinal) ? uri[Origin.Length..] : "";
                string rel = name.Length == 0 ? "-" : name;
                var asset = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(rel);
                string type = Path.GetExtension(rel) switch { ".html" => "text/html; charset=utf-8", ".css" => "text/css; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".webp" => "image/webp", ".svg" => "image/svg+xml", ".woff2" => "font/woff2", _ => "text/plain" };
                e.Response = env.CreateWebResourceResponse(asset, asset == null ? 404 : 200, asset == null ? "Not Found" : "OK", "Content-Type: " + type + "\r\nCache-Control: no-store");
            };
            Core.WebMessageReceived += async (_, e) =>
            {
                // Messages from any other source, or after shutdown starts, are dropped; handler
                // failures go to Error so the page shows them.
                if (e.Source != Origin + "ui/index.html" || stop.IsCancellationRequested) return;
                try { using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson); await HandleAsync(doc.RootElement); }
                catch (Exception ex) { Error(ex); }
            };
            Core.Navigate(Origin + "ui/index.html");
        }
        catch (Exception ex) { MessageBox.Show("Для окна лаунчера нужен Microsoft Edge WebView2 Runtime.\n\n" + ex.Message, Text); Close(); }
    }

    /// <summary>
    /// After shutdown or disposal, messages are dropped instead of being posted to a closing
    /// browser.
    /// </summary>
    void Send(object message) { if (!stop.IsCancellationRequested && !web.IsDisposed) Core.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(message, Settings.Json)); }
    void Error(Exception ex)
    {
        // Cancellations caused by closing are expected and go unreported; other cancellations
        // still reach the page.
        if (ex is OperationCanceledException && stop.IsCancellationRequested) return;
        // Overwrites the log each time, so it holds only the latest error; a failed write is
        // ignored so the page is still told.
        try { File.WriteAllText(Path.Combine(home, "last-error.log"), DateTime.Now + "\n" + ex); }
        catch (IOException) { }
        // Network failures get a fixed download message; everything else shows its own message.
        Send(new { type = "error", text = ex is HttpRequestException ? "Не удалось скачать файлы. Проверь подключение и повтори попытку." : ex.Message });
    }
    void State(bool initial = false)
    {
        var release = Current;
        // Sends a full snapshot. ready asks the pack whether the current release is installed, and
        // verified is true when the release carries a hash.
        Send(new { type = "state", initial, settings, maxRam, live, ready = pack.Ready(release), release.History, release.Server, release.Key, release.Maintenance, release.Pinned, release.DriveId, verified = release.Hash.Length != 0, game = "%LOCALAPPDATA%\\AltaNo-2\\game", site = account.SiteUrl, localSite = account.IsLocal, sharedOnline, hasInstalled = pack.HasInstalled, localPack = local?.Name, baseName = project.History[0].Name, baseServer = project.Server, projectServer = Shared.Server });
    }
    /// <summary>
    /// The test inbox is offered only for a local site with the shortcut file present.
    /// </summary>
    bool CanOpenInbox => account.IsLocal && File.Exists(InboxShortcut);
    void Identity(string error = "", bool restart = false) => Send(new { type = "identity", player = adminName, error, restart });
    /// <summary>
    /// Runs one auth request at a time, never during busy work, under a token linked to shutdown so
    /// cancelAuth can abort it.
    /// </summary>
    async Task IdentifyAsync(string cmd, System.Text.Json.JsonElement request)
    {
        string Field(string key) => request.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString()! : "";
        if (authRequest != null || busy) return;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        authRequest = cts; var ct = cts.Token;
        Send(new { type = "authenticating" });
        // Cancellation resends the current identity, and a rejected challenge asks the page to
        // restart the flow. InvalidOperationException messages are shown as they are, other
        // failures get a generic message, and authRequest is always cleared.
        try
        {
            // Local sign-in state is cleared before the server call, so a failed sign-out still
            // leaves the launcher signed out.
            if (cmd == "logout") { adminName = null; await account.SignOutAsync(ct); Identity(); return; }
            if (cmd == "verify")
            {
                // A null result means the code completed a password change; otherwise the result
                // is the signed-in name, which is kept only for an admin account.
                var nickname = await account.ConfirmAsync(Field("code"), Field("password"), ct);
                if (nickname == null) { Send(new { type = "passwordChanged" }); return; }
                if (!account.IsAdmin)
                {
                    // Non-admin accounts are signed out at once. The message depends on whether
                    // the flow began with register and whether the site is local, and restart asks
                    // the page to start over.
                    await account.SignOutAsync(ct);
                    var reason = registering ? "Аккаунт создан." : "У аккаунта нет прав администратора.";
                    Identity(reason + (account.IsLocal ? " Владелец сервера может назначить права через AltaNo-Admin.cmd. Затем войди снова." : " Попроси владельца проекта назначить права и войди снова."), restart: true);
                    return;
                }
                adminName = nickname; Identity(); return;
            }
            // resend keeps the flag from the flow it repeats, so a verify after resending a
            // registration still reports a created account.
            if (cmd != "resend") registering = cmd == "register";
            var challenge = cmd == "resend" ? await account.ResendAsync(ct) : await account.BeginAsync(cmd, Field("nickname"), Field("email"), Field("password"), ct);
            // No challenge means the server needs an email address before it can send a code.
            if (challenge == null) { Send(new { type = "authEmailRequired" }); return; }
            Send(new { type = "authCode", prompt = challenge, localInbox = challenge.TestMode && CanOpenInbox });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Identity(); }
        catch (InvalidChallengeException ex) { Send(new { type = "authRestart", error = ex.Message }); }
        catch (InvalidOperationException ex) { Identity(ex.Message); }
        catch (Exception) { Identity("Не удалось выполнить запрос. Попробуй ещё раз."); }
        finally { authRequest = null;}
    }
    void AcceptPublication(Publication value)
    {
        // Incrementing first makes any fetch that started before this call discard its result.
        publicationEpoch++;
        sharedOnline = true;
        published = value;
        // The publication is used in memory even if the disk write fails; the page only gets a
        // notice.
        try { Settings.Write(publicationPath, value); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Send(new { type = "notice", text = "Обновление получено, но не сохранено на диске." }); }
        State();
    }
    async Task FetchSharedAsync()
    {
        long epoch = publicationEpoch;
        // Cancellation, a refused reply and an unreachable site mark the publication offline, and
        // only when no newer publication arrived; other exceptions reach whoever awaits this task.
        try
        {
            var latest = await account.ReadPublicationAsync(stop.Token);
            // Results are dropped during busy work, so the release cannot change under a running
            // install. They are also dropped if another publication was accepted meanwhile.
            if (busy || epoch != publicationEpoch) return;
            if (latest == published && sharedOnline) return;
            // The server is compared across the change so that a new address triggers a fresh
            // ping.
            var oldServer = Current.Server; AcceptPublication(latest);
            if (oldServer != Current.Server) _ = PingAsync();
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException or HttpRequestException)
        { if (epoch == publicationEpoch && !stop.IsCancellationRequested) { sharedOnline = false; State(); } }
    }
    async Task PingAsync()
    {
        // Captures the id and server before awaiting. The result is sent only if no newer ping
        // started and the server is unchanged, so a slow reply for an old address is dropped;
        // failures report null info.
        int id = ++pingId; string server = Current.Server;
        Online? info = null;
        try { info = await Online.CheckAsync(server, stop.Token); } catch (Exception) { }
        if (id == pingId && server == Current.Server) Send(new { type = "online", info, checking = refreshing });
    }
    async Task RefreshAsync()
    {
        // Skipped while a refresh runs, during busy work, or after shutdown.
        if (refreshing || busy || stop.IsCancellationRequested) return;
        refreshing = true; Send(new { type = "refreshing" });
        // The ping and the publication fetch run alongside the release fetch; sharedQuery is kept
        // so play and repair can wait for it.
        var liveStatus = PingAsync(); sharedQuery = FetchSharedAsync();
        // The finally waits for both side tasks, clears refreshing and pings again, so the page
        // receives a status with checking false.
        try
        {
            var found = await Release.FetchAsync(stop.Token);
            // live records whether the release feed answered; a release fetched during busy work
            // is not applied or saved.
            live = true; if (!busy) { project = found; Settings.Write(releasePath, found); }
        }
        catch (Exception) { live = false; }
        finally { await Task.WhenAll(liveStatus, sharedQuery); refreshing = false; State(); await PingAsync(); }
    }
    /// <summary>
    /// Missing or non-string fields read as empty.
    /// </summary>
    static string Value(System.Text.Json.JsonElement data, string field) => data.TryGetProperty(field, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString()! : "";
    async Task ManageAsync(string command, System.Text.Json.JsonElement request)
    {
        // One admin request at a time, never during busy work or sign-in.
        if (busy || editing || authRequest != null) return;
        editing = true;
        try
        {
            // Checked on every command; a lapsed right lands in the catch below, which signs out.
            if (adminName == null || !account.IsAdmin) throw new InvalidOperationException("Для публикации нужен аккаунт администратора.");
            var ct = stop.Token;
            if (command == "loadAdmin")
            {
                // loadAdmin re-checks the session with the server before reading the publication.
                if (await account.VerifyAsync(ct) == null || !account.IsAdmin) throw new InvalidOperationException("Проверь права администратора и войди заново.");
                var loaded = await account.ReadPublicationAsync(ct);
                var oldServer = Current.Server;
                AcceptPublication(loaded); Send(new { type = "admin", item = loaded, saved = false });
                if (Current.Server != oldServer) _ = PingAsync();
                return;
            }
            if (command == "hashZip")
            {
                // hashZip only inspects a chosen ZIP and returns its name and hash; nothing is
                // published.
                var chosen = await ChooseZipAsync(true);
                Send(new { type = "admin", name = chosen?.Name, hash = chosen?.Hash }); return;
            }
            // Only publish reaches here; a missing version property throws and is reported as an
            // admin error.
            var publication = await account.PublishAsync(request.GetProperty("version").GetInt64(), Value(request, "server"), Value(request, "downloadUrl"), Value(request, "hash"), Value(request, "name"), ct);
            var previousServer = Current.Server;
            AcceptPublication(publication);
            Send(new { type = "admin", item = publication, saved = command == "publish" });
            if (Current.Server != previousServer) _ = PingAsync();
        }
        catch (Exception ex)
        {
            Send(new { type = "admin", error = ex.Message });
            // If the account has lost admin rights, the launcher signs out, ignoring sign-out
            // failures, and asks the page to restart sign-in.
            if (!account.IsAdmin) { adminName = null; try { await account.SignOutAsync(stop.Token); } catch (Exception) { } Identity(ex.Message, restart: true); }
        }
        finally { editing = false;}
    }
    async Task<LocalPack?> ChooseZipAsync(bool forPublication)
    {
        using var dialog = new OpenFileDialog { Filter = "Сборка AltaNo (*.zip)|*.zip", Title = forPublication ? "Проверить ZIP для публикации" : "Выбрать локальную сборку", RestoreDirectory = true, CheckFileExists = true, Multiselect = false };
        // Cancelling the dialog returns null before busy is set.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return null;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // busy blocks other commands, and operation lets cancel or closing abort the check.
        operation = cts; busy = true;
        // The finally clears busy before calling Close for a deferred close, so FormClosing lets
        // that close through.
        try
        {
            // A Progress created here posts callbacks back to the UI thread. Updates are shown
            // only when choosing a local pack, and only while this check still owns operation.
            var progress = new Progress<(string state, double value)>(p => { if (operation == cts && !forPublication) Send(new { type = "progress", text = p.state, fraction = p.value }); });
            if (!forPublication) Send(new { type = "progress", text = "Проверяем ZIP", fraction = -1 });
            string path = dialog.FileName;
            // Staging runs on the thread pool; the last argument is true only when choosing a
            // local pack.
            return await Task.Run(() => pack.StageLocalAsync(path, progress, cts.Token, !forPublication), cts.Token);
        }
        catch (OperationCanceledException) { Send(new { type = "notice", text = "Проверка отменена" }); return null; }
        finally { operation = null; busy = false; if (!forPublication) Send(new { type = "idle" }); if (closePending) Close(); }
    }
    /// <summary>
    /// Writes before assigning, so a failed write leaves the current settings unchanged.
    /// </summary>
    void Remember(Settings value) { Settings.Write(settingsPath, value); settings = value; }
    void SavePreferences(System.Text.Json.JsonElement data)
    {
        try
        {
            var saved = System.Text.Json.JsonSerializer.Deserialize<Settings>(data.GetProperty("settings"), Settings.Json)!;
            // RAM must be a 512 MB step within range: 3000 is refused, 3072 accepted.
            if (saved.Ram < 2048 || saved.Ram > maxRam || saved.Ram % 512 != 0) throw new InvalidDataException("Выбери объём памяти в настройках.");
            string oldServer = Current.Server;
            // The nickname comes from current settings, not the page. The override is normalized,
            // and an invalid one throws before anything is written.
            Remember(saved with { Nickname = settings.Nickname, ServerOverride = Settings.ServerAddress(saved.ServerOverride) });
            State(); Send(new { type = "settings" });
            if (Current.Server != oldServer) _ = PingAsync();
        }
        catch (Exception ex) { Send(new { type = "settings", error = ex.Message }); }
    }
    async Task HandleAsync(System.Text.Json.JsonElement data)
    {
        // A missing cmd throws and is reported through Error; unknown commands are ignored.
        switch (data.GetProperty("cmd").GetString())
        {
            case "ready":
                // The first message from the page sends the initial state, starts the timer,
                // reports identity and runs the first refresh.
                State(true); timer.Start(); Identity(); await RefreshAsync(); break;
            case "remember":
                // Ignored while busy. An empty name clears the nickname; any other name is
                // validated, and an invalid one throws to Error.
                if (!busy) { var nickname = Value(data, "nickname"); Remember(settings with { Nickname = nickname.Length == 0 ? "" : Settings.PlayerName(nickname) }); }
                break;
            case "hashZip": case "publish": case "loadAdmin": await ManageAsync(data.GetProperty("cmd").GetString()!, data); break;
            case "autoPack": case "chooseZip":
                // Switching packs is refused during busy or admin work. chooseZip keeps the old
                // pack if the dialog or check is cancelled; autoPack deletes the saved choice.
                if (busy || editing) break;
                if (data.GetProperty("cmd").GetString() == "chooseZip") { var chosen = await ChooseZipAsync(false); if (chosen == null) break; Settings.Write(localPath, chosen); local = chosen; }
                else { File.Delete(localPath); local = null; }
                State(); Send(new { type = "localPack" }); break;
            // Cancels both the launcher's request token and any pending account work.
            case "cancelAuth": authRequest?.Cancel(); account.CancelPending(); break;
            case "login": case "register": case "recover": case "resend": case "verify": case "logout": await IdentifyAsync(data.GetProperty("cmd").GetString()!, data); break;
            case "openInbox": if (CanOpenInbox) Process.Start(new ProcessStartInfo(InboxShortcut) { UseShellExecute = true }); else Send(new { type = "error", text = "Открой AltaNo-Test-Mail.cmd на компьютере с сервером." }); break;
            case "forum": Process.Start(new ProcessStartInfo(account.SiteUrl + "/forum") { UseShellExecute = true }); break;
            case "minimize": WindowState = FormWindowState.Minimized; break;
            case "close": Close(); break;
            case "refresh": await RefreshAsync(); break;
            case "copy":
                Clipboard.SetText(Current.Server);
                Send(new { type = "notice", text = "Адрес скопирован" }); break;
            case "folder":
                // Created first so the shell always has a folder to open.
                Directory.CreateDirectory(pack.Game);
                Process.Start(new ProcessStartInfo(pack.Game) { UseShellExecute = true }); break;
            case "logs":
                {
                    var log = Path.Combine(home, "last-error.log");
                    // Notepad is opened only when an error has been logged.
                    if (File.Exists(log))
                        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "notepad.exe")) { ArgumentList = { log } });
                    break;
                }
            case "save":
                if (!busy) SavePreferences(data); break;
            case "repair": case "play":
                {
                    if (busy || fetching || editing) return; bool repair = data.GetProperty("cmd").GetString() == "repair";
                    // Play stores the nickname first; an invalid one throws before anything
                    // starts.
                    if (!repair) Remember(settings with { Nickname = Settings.PlayerName(Value(data, "nickname")) });
                    fetching = true;
                    // Waits for an in-flight publication fetch so play uses the newest release;
                    // fetching blocks repeated clicks meanwhile.
                    try { if (sharedQuery != null && !sharedQuery.IsCompleted) { Send(new { type = "lookup" }); await sharedQuery; Send(new { type = "idle" }); } }
                    finally { fetching = false; }
                    // busy is checked again because another command may have started during the
                    // wait.
                    if (stop.IsCancellationRequested || busy) return;
                    var chosen = Current; bool install = repair || !pack.Ready(chosen);
                    // Installing requires the page to echo the release key as confirmed. Otherwise
                    // the page gets a confirm prompt, so a key that changed since the prompt asks
                    // again.
                    if (install && Value(data, "confirmed") != chosen.Key) { State(); Send(new { type = "confirm", repair }); break; }
                    // Maintenance blocks play only when the release feed was reachable; repair is
                    // never blocked.
                    if (!repair && chosen.Maintenance.Length != 0 && live) throw new InvalidOperationException("Технические работы. " + chosen.Maintenance);
                    await RunAsync(chosen, repair, install);
                    break;
                }
            case "cancel": operation?.Cancel(); break;
        }
    }

    async Task RunAsync(Release selected, bool repair, bool install)
    {
        // Repair prepares with a fixed player name; play validates the stored nickname again, before
        // busy is set.
        string nickname = repair ? "Player" : Settings.PlayerName(settings.Nickname);
        busy = true;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        operation = cts; var ct = cts.Token;
        // Progress is hidden once the game runs.
        var progress = new Progress<(string state, double value)>(p => { if (operation == cts && !playing) Send(new { type = "progress", text = p.state, fraction = p.value }); });
        // The finally clears busy and playing, returns the page to idle, resends state and
        // completes a deferred close.
        try
        {
            Send(new { type = "progress", text = "Подготовка к запуску", fraction = -1d });
            string javaPath = await Task.Run(async () =>
            {
                // Uses a Java found in the runtime folder, otherwise ensures a separate runtime
                // under home.
                string java = Forge.FindJava(pack.Runtime) ?? await JavaRuntime.EnsureAsync(Path.Combine(home, "java17-runtime"), progress, ct);
                if (install)
                {
                    string marker = Path.Combine(pack.Runtime, ".ready");
                    if (repair || !File.Exists(marker) || !File.Exists(Path.Combine(pack.Runtime, "versions", Release.Profile, Release.Profile + ".json")))
                    {
                        // The marker is deleted before installing and written only after success,
                        // so an interrupted install is redone next time.
                        File.Delete(marker);
                        await RuntimeInstaller.InstallAsync(pack.Runtime, java, progress, ct);
                        File.WriteAllText(marker, Release.Profile);
                    }
                    // Installing fetches the selected pack; a ready pack without repair only has
                    // its mods checked.
                    await pack.InstallAsync(selected, progress, ct);
                }
                else await pack.CheckModsAsync(selected, progress, ct);
                ct.ThrowIfCancellationRequested();
                return java;
            }, ct);
            ct.ThrowIfCancellationRequested();
            var info = await Task.Run(() => Forge.Prepare(pack.Runtime, Release.Profile, pack.Game, javaPath, nickname, settings.Ram, selected.Server, settings.Fullscreen), ct);
            ct.ThrowIfCancellationRequested();
            // Repair ends after preparing the launch, without starting the game.
            if (repair) { Send(new { type = "notice", text = "Сборка готова к запуску" }); return; }
            using var game = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить Java.");
            playing = true; Send(new { type = "playing" });
            if (settings.Minimize) WindowState = FormWindowState.Minimized;
            // Waits on the shutdown token rather than operation, so cancel does not stop the wait
            // on a running game; closing the window does.
            await game.WaitForExitAsync(stop.Token);
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            // A non-zero exit is reported as an error after the window is restored.
            if (game.ExitCode != 0) throw new InvalidOperationException($"Minecraft завершился с кодом {game.ExitCode}. Проверь файл logs/latest.log в папке игры.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Send(new { type = "notice", text = "Операция отменена" }); }
        finally { busy = playing = false; operation = null; Send(new { type = "idle" }); State(); if (closePending) Close(); }
    }
}
