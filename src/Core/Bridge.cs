using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Arch.Core;

/// <summary>
/// The bridge between the panel's JavaScript and C#.
///
/// Messages are <c>{ id, type, payload }</c> to the host, <c>{ id, ok, result }</c> /
/// <c>{ id, ok:false, error }</c> back, and <c>{ event, data }</c> for host events.
///
/// Rules enforced here:
///  - the login token never reaches the panel (login is by device code);
///  - the API is reached only through <c>api</c>, which accepts nothing but
///    the panel routes (<see cref="PanelRules"/>) - no arbitrary URLs;
///  - local files cross only as refs, never as paths chosen by the panel.
/// </summary>
public sealed class Bridge
{
    /// <summary>
    /// Together with ProbeFastTries, the first 100 probes run 3 s apart, about five minutes.
    /// </summary>
    public static int ProbeFastMs = 3000;
    public static int ProbeFastTries = 100;
    /// <summary>
    /// GetState hands the panel a copy of this table.
    /// </summary>
    public static readonly Dictionary<string, object?> Capabilities = new()
    {
        ["record"]      = false, // no capture stream in Revit: the UI offers image import
        ["previewPath"] = false, // the page plays downloaded videos from /media, never file paths
        ["pickFile"]    = true,
        ["place"]       = true,   // the render becomes a view in the model
        ["saveFiles"]   = true,   // many renders to the model's folder
        ["batches"]     = false,
    };

    private readonly ArchApi api;
    private readonly TokenStore store;
    private readonly IBridgeHost host;
    private readonly string dataFolder;
    private readonly string workFolder;
    private readonly string mediaFolder;
    private readonly Action<string> log;

    // fileRef -> local path of the files the user picked, persisted to
    // picked.json so the refs survive a restart.
    private Dictionary<string, string>? picked;

    // State files are scoped per account and per model. A missing file just
    // means there is no saved state yet.
    private string? scopeAccount;
    private string? scopeModel;

    // Set when the server reports the session revoked.
    private bool revoked;

    public Bridge(
        ArchApi api, TokenStore store, IBridgeHost host,
        string dataFolder, string workFolder, string mediaFolder,
        Action<string>? log = null)
    {
        this.api = api;
        this.store = store;
        this.host = host;
        this.dataFolder = dataFolder;
        this.workFolder = workFolder;
        this.mediaFolder = mediaFolder;
        this.log = log ?? (_ => { });

        Directory.CreateDirectory(Path.Combine(dataFolder, "state"));
        Directory.CreateDirectory(workFolder);
        Directory.CreateDirectory(mediaFolder);
        // The last account scope is only a fallback until the office loads
        // (see Account). Model is immediate: the document is already open.
        scopeAccount = ReadText(Path.Combine(dataFolder, "account.txt")) ?? "";
    }

    /// <summary>Handle -> device code of the login in progress.</summary>
    private readonly Dictionary<string, string> deviceCodes = new();
    private readonly object gate = new();

    public event Action? ReloadRequested;

    /// <summary>The network answered again after a probe; the host re-pushes state.</summary>
    public event Action? Online;

    /// <summary>Health probing: fast at first, then backed off.</summary>
    public const int ProbeLastMs = 15_000;
    public const int ProbeMax = 560;

    private int probing;

    // ------------------------------------------------------------------ dispatch

    /// <summary>
    /// Returns the JSON reply, or null when the message carried no id. Every
    /// business failure is converted to an error reply here - the panel's
    /// promise must always settle, and an exception must never take the
    /// WebView2 message loop down with it.
    /// </summary>
    public async Task<string?> Handle(string json)
    {
        string? id = null;
        try
        {
            // Anything that is not a JSON object is dropped without a reply.
            if (Json.Parse(json) is not Dictionary<string, object?> msg) return null;
            id = J.Str(msg, "id");
            // Without a usable id no reply can be matched, so nothing is sent back; ids longer
            // than 100 chars are treated the same way.
            if (msg == null || id == null || id.Length > 100) return null;

            string? type = J.Str(msg, "type");
            Dictionary<string, object?> p = J.Obj(msg, "payload") ?? [];

            // Continuations resume on the captured context, so host calls after an await run where
            // the message arrived.
            object? result = await Dispatch(type ?? "", p).ConfigureAwait(true);
            return Json.Write(new Dictionary<string, object?> { ["id"] = id, ["ok"] = true, ["result"] = result });
        }
        catch (FormatException)
        {
            // A parse failure before the id is known cannot be answered.
            return id == null ? null : Reply(id, new ApiError("invalid_request"));
        }
        catch (ApiError e)
        {
            return Reply(id, e);
        }
        catch (Exception e)
        {
            log("Arch: bridge " + e.GetType().Name);
            return id == null ? null : Reply(id, new ApiError("internal"));
        }
    }

    private static string Reply(string? id, ApiError e)
    {
        Dictionary<string, object?> err = new() { ["code"] = e.Code };
        if (!string.IsNullOrEmpty(e.Reason)) err["reason"] = e.Reason;
        if (!string.IsNullOrEmpty(e.ServerMessage)) err["message"] = e.ServerMessage;
        if (e.RetryAfter > 0) err["retry_after"] = e.RetryAfter;
        return Json.Write(new Dictionary<string, object?> { ["id"] = id, ["ok"] = false, ["error"] = err });
    }

    /// <summary>A host event pushed into the panel.</summary>
    public static string Event(string name, Dictionary<string, object?>? data = null)
    {
        Dictionary<string, object?> message = new() { ["event"] = name };
        if (data != null) message["data"] = data;
        return Json.Write(message);
    }

    /// <summary>
    /// "record" and unknown types throw while Dispatch is called, inside Handle's try, so they
    /// still become error replies.
    /// </summary>
    private Task<object?> Dispatch(string type, Dictionary<string, object?> p) => type switch
    {
        "getState"  => Task.FromResult<object?>(GetState()),
        "setState"  => SetState(p),
        "listViews" => ListViews(),
        "capture"   => Capture(p),
        "api"       => Api(p),
        "place"     => Place(p),
        "pickFile"  => PickFile(p),
        "saveFiles" => SaveFiles(p),
        "openUrl"   => Task.FromResult(OpenUrl(p)),
        // Recording is not supported in this host.
        "record"    => throw new ApiError("unavailable", reason: "not_supported"),
        _           => throw new ApiError("unknown_message"),
    };

    // ------------------------------------------------------------------ state

    private Dictionary<string, object?> GetState()
    {
        ModelInfo model = host.Model() ?? new ModelInfo();
        // Re-read on every getState, so switching documents re-scopes the state file.
        scopeModel = model.Key ?? "";

        // Authentication state overrides the cached account: a stale cached
        // office with a dead session must not look signed in.
        bool signedIn = !string.IsNullOrEmpty(store.Load());
        object? saved = new Dictionary<string, object?>();
        string? text = ReadText(StateFile());
        if (text != null)
            try { saved = Json.Parse(text) as Dictionary<string, object?> ?? saved; }
            catch (FormatException) { log("Arch: state file unreadable"); }

        return new Dictionary<string, object?>
        {
            ["host"] = new Dictionary<string, object?>
            {
                ["app"]          = "revit",
                ["appVersion"]   = host.AppVersion ?? "",
                ["pluginVersion"]= ArchVersion.Version,
                ["lang"]         = host.Language ?? "en",
                ["platform"]     = "win",
                ["capabilities"] = new Dictionary<string, object?>(Capabilities),
            },
            ["model"] = new Dictionary<string, object?>
            {
                ["fileName"] = model.FileName ?? "",
                ["title"]    = model.Title ?? "",
            },
            ["session"] = new Dictionary<string, object?>
            {
                ["authenticated"] = signedIn,
                ["reason"]        = !signedIn && revoked ? "revoked" : null,
            },
            ["state"] = saved,
        };
    }

    /// <summary>
    /// The file name is Hash(account, 16) + "-" + Hash(model, 24) + ".json". Before sign-in the
    /// account part is "" or the last saved scope.
    /// </summary>
    private string StateFile() => Path.Combine(dataFolder, "state",
        PanelRules.Hash("account:" + scopeAccount, 16) + "-" + PanelRules.Hash("model:" + scopeModel, 24) + ".json");

    private Task<object?> SetState(Dictionary<string, object?> p)
    {
        Dictionary<string, object?>? state = J.Obj(p, "state");
        if (state == null) throw new ApiError("invalid_request");
        // setState can arrive before any getState has set the model scope.
        if (scopeModel == null) scopeModel = (host.Model() ?? new ModelInfo()).Key ?? "";

        string text = Json.Write(state);
        // The limit is 8,388,608 characters of JSON text, not bytes.
        if (text.Length > 8 * 1024 * 1024) throw new ApiError("invalid_request", reason: "too_large");

        // The panel saves on every change; the lock keeps concurrent writes
        // from interleaving.
        // The path is taken now, so a later account or model switch cannot move this state into
        // another scope's file.
        string path = StateFile();
        return Task.Run<object?>(() =>
        {
            lock (gate) WriteAtomic(path, text);
            return new Dictionary<string, object?>();
        });
    }

    /// <summary>Write-then-rename, because the panel deserialises whatever it reads.</summary>
    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temp name per call, so concurrent writers to one path never share a temp file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
        try
        {
            // File.Replace needs an existing target, so the first write uses Move. No backup file
            // is kept.
            if (File.Exists(path)) File.Replace(temp, path, null!);
            else File.Move(temp, path);
        }
        finally
        {
            // After a successful Replace or Move the temp is gone; this only cleans up after a
            // failure.
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
        }
    }

    private static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The panel fetched the office; from here state is scoped to the
    /// account it belongs to. The office id only names the folder, hashed.
    /// </summary>
    private void Account(object? office)
    {
        // The office id is preferred; the account email is the fallback.
        string? account = J.Str(J.Obj(office, "office"), "id")
                       ?? J.Str(J.Obj(office, "account"), "email");
        if (string.IsNullOrEmpty(account)) return;
        // scopeAccount holds this hash, not the raw id, and account.txt stores the same value.
        string hashed = PanelRules.Hash("office:" + account, 32);
        if (hashed == scopeAccount) return;

        // Two users at one workstation must never see each other's state.
        // The lock keeps a pending setState from landing under the wrong
        // account; a switch between accounts makes the panel reload.
        string oldScope = scopeAccount!;
        lock (gate)
        {
            // The old file name must be taken before scopeAccount changes, since StateFile() reads
            // it.
            string legacy = StateFile();
            scopeAccount = hashed;
            try { WriteAtomic(Path.Combine(dataFolder, "account.txt"), hashed); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            // A scope that has nothing of its own inherits the workstation's
            // pre-login state - logging in must not look like the data was lost.
            if (oldScope.Length == 0 && File.Exists(legacy) && !File.Exists(StateFile()))
                try { File.Move(legacy, StateFile()); } catch (IOException) { }
        }
        // Raised outside the lock, and only for a real switch from one account to another.
        if (oldScope.Length != 0) ReloadRequested?.Invoke();
    }

    // ------------------------------------------------------------------ refs

    private string NewRef(string kind) => kind + "-" + Guid.NewGuid().ToString("N");

    /// <summary>Picked files are persisted: a restart must not orphan the panel's refs.</summary>
    private string? PickedPath(string? fileRef)
    {
        lock (gate)
        {
            if (picked == null)
            {
                // The map is set before the read, so a missing or unreadable file leaves it empty
                // and is not read again.
                picked = [];
                string? text = ReadText(Path.Combine(workFolder, "picked.json"));
                if (text != null)
                    try
                    {
                        foreach (KeyValuePair<string, object?> kv in J.Obj(Json.Parse(text)) ?? [])
                            if (kv.Value is string stored) picked[kv.Key] = stored;
                    }
                    catch (FormatException) { }
            }
            // A null ref only forces the load.
            return fileRef != null && picked.TryGetValue(fileRef, out string? path) ? path : null;
        }
    }

    private void RememberPicked(string fileRef, string path)
    {
        lock (gate)
        {
            // Monitor locks are reentrant, so the nested lock in PickedPath is fine on this
            // thread.
            PickedPath(null); // load first: the write below must not discard the stored entries
            picked![fileRef] = path;
            WriteAtomic(Path.Combine(workFolder, "picked.json"),
                Json.Write(picked.ToDictionary(p => p.Key, p => (object?)p.Value)));
        }
    }

    /// <summary>
    /// The local copy behind a ref, for the host's own consumers. null is an
    /// honest "not ours".
    /// </summary>
    public string? Resolve(string? fileRef)
    {
        if (!PanelRules.SafeRef(fileRef)) return null;
        string? path;
        // Ref kinds are cap- (a capture in workFolder), anim- (a picked file) and otherwise the
        // dl- refs made by Api. `[3..]` strips that three-character prefix, and any extension
        // matches.
        if (fileRef!.StartsWith("cap-", StringComparison.Ordinal))
            path = Path.Combine(workFolder, fileRef + ".jpg");
        else if (fileRef.StartsWith("anim-", StringComparison.Ordinal)) // picked files only
            path = PickedPath(fileRef);
        else
            path = Directory.EnumerateFiles(mediaFolder, fileRef[3..] + ".*").FirstOrDefault();
        // The file behind a ref may have been removed since; that resolves to null too.
        return path != null && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Start-up janitor for the transient local files:
    ///   captures - only refs no saved state still references, and at least
    ///              an hour old;
    ///   *.tmp and downloaded media - older than a week;
    ///   picked refs the state no longer holds.
    /// </summary>
    public int Sweep(DateTime nowUtc)
    {
        HashSet<string> used = [];
        try
        {
            foreach (string file in Directory.EnumerateFiles(Path.Combine(dataFolder, "state"), "*.json"))
                used.UnionWith(PanelRules.RefsIn(ReadText(file)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; } // keep everything

        int removed = 0;
        foreach (FileInfo f in SafeFiles(workFolder, "cap-*.jpg"))
        {
            string id = Path.GetFileNameWithoutExtension(f.Name);
            // The hour spares a capture whose ref the panel has not yet written into saved state.
            if (used.Contains(id) || nowUtc - f.LastWriteTimeUtc < TimeSpan.FromHours(1)) continue;
            try { f.Delete(); removed++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Everything in the media folder goes after a week, referenced or not. Download fetches it
        // again on the next request.
        foreach (FileInfo f in SafeFiles(workFolder, "*.tmp").Concat(SafeFiles(mediaFolder, "*")))
        {
            if (nowUtc - f.LastWriteTimeUtc < TimeSpan.FromDays(7)) continue;
            try { f.Delete(); removed++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        lock (gate)
        {
            PickedPath(null);
            // Only the mapping is dropped. The user's picked file is never deleted.
            List<string> stale = [.. picked!.Keys.Where(k => !used.Contains(k))];
            if (stale.Count > 0)
            {
                foreach (string k in stale) picked.Remove(k);
                try { WriteAtomic(Path.Combine(workFolder, "picked.json"), Json.Write(picked.ToDictionary(p => p.Key, p => (object?)p.Value))); }
                catch (IOException) { }
            }
        }
        return removed;
    }

    /// <summary>Best-effort directory listing; empty when the folder cannot be read.</summary>
    private static IEnumerable<FileInfo> SafeFiles(string folder, string pattern)
    {
        // GetFiles runs eagerly, so read errors surface inside this try rather than later during
        // enumeration.
        try { return new DirectoryInfo(folder).GetFiles(pattern); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    // ------------------------------------------------------------------ handlers

    private async Task<object?> ListViews()
    {
        object? listing = await host.ListViews().ConfigureAwait(true);
        return listing ?? new Dictionary<string, object?> { ["projectName"] = "", ["views"] = new List<object?>() };
    }

    private async Task<object?> Capture(Dictionary<string, object?> p)
    {
        string? viewId = J.Str(p, "viewId");
        // An empty id or one longer than 200 chars is rejected before any file is reserved.
        if (string.IsNullOrEmpty(viewId) || viewId.Length > 200) throw new ApiError("invalid_request");

        string fileRef = NewRef("cap");
        string path = Path.Combine(workFolder, fileRef + ".jpg");
        CaptureResult? shot;
        try
        {
            shot = await host.Capture(viewId, path).ConfigureAwait(true);
        }
        catch (ApiError) { throw; }
        catch (Exception e)
        {
            // This can leave a half-written file at the ref
            log("Arch: capture failed (" + e.GetType().Name + ")");
            TryDelete(path);
            throw new ApiError("capture_failed");
        }

        // No image is an ok reply with empty = true, and the reserved file is removed.
        if (shot == null || shot.Empty || !File.Exists(path))
        {
            TryDelete(path); // rule: no empty image as success
            return new Dictionary<string, object?> { ["empty"] = true };
        }

        // A missing preview just means the page keeps its placeholder.
        return new Dictionary<string, object?>
        {
            ["fileRef"] = fileRef,
            ["preview"] = shot.Preview ?? "",
            ["sizeBytes"] = (double)new FileInfo(path).Length,
            ["width"] = shot.Width,
            ["height"] = shot.Height,
        };
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // --------------------------------------------------------- save to host

    private async Task<object?> Place(Dictionary<string, object?> p)
    {
        string? path = J.Str(p, "path");
        // Only /files/ routes that the GET rules allow can be placed.
        if (path == null || !path.StartsWith("/files/", StringComparison.Ordinal)
                        || !PanelRules.Allowed("GET", path))
            throw new ApiError("invalid_request");

        string name = (J.Str(p, "name") ?? "").Trim();
        string label = J.Str(p, "label") ?? "Arch · " + name;
        string local = await Download(path).ConfigureAwait(true);

        string finalLabel;
        try { finalLabel = await host.Place(local, name, PanelRules.ViewName(label)).ConfigureAwait(true); }
        catch (ApiError) { throw; }
        catch (OperationCanceledException) { throw new ApiError("cancelled"); }
        catch (Exception e)
        {
            log("Arch: place failed (" + e.GetType().Name + ")");
            throw new ApiError("place_failed");
        }
        return new Dictionary<string, object?> { ["label"] = finalLabel };
    }

    private async Task<object?> PickFile(Dictionary<string, object?> p)
    {
        PickedFile? file = await host.PickFile(J.Str(p, "purpose") ?? "animation").ConfigureAwait(true);
        // No file chosen is an ok reply with a null result.
        if (file == null || string.IsNullOrEmpty(file.Path)) return null;
        // 268,435,456 bytes is 256 MiB.
        if (file.Size > 268435456L) throw new ApiError("too_large", reason: "animation_too_large");

        string fileRef = NewRef("anim");
        RememberPicked(fileRef, file.Path);
        return new Dictionary<string, object?>
        {
            ["fileRef"] = fileRef,
            ["name"] = file.Name ?? Path.GetFileName(file.Path),
            ["contentType"] = file.ContentType ?? "video/x-msvideo",
            ["sizeBytes"] = (double)file.Size,
            ["durationMs"] = file.DurationMs,
            ["poster"] = file.Poster ?? "", // "" when none could be taken
        };
    }

    private async Task<object?> SaveFiles(Dictionary<string, object?> p)
    {
        List<Dictionary<string, object?>> files = [.. J.List(p, "files").OfType<Dictionary<string, object?>>()];
        // Between 1 and 200 files per call.
        if (files.Count == 0 || files.Count > 200) throw new ApiError("invalid_request");
        // Every path is checked before any folder is made or download starts, so one bad entry
        // rejects the batch with no side effects. An empty path is allowed here and counted as
        // failed below.
        foreach (Dictionary<string, object?> f in files)
        {
            string? path = J.Str(f, "path");
            if (!string.IsNullOrEmpty(path) && (!path.StartsWith("/files/", StringComparison.Ordinal) || !PanelRules.Allowed("GET", path)))
                throw new ApiError("invalid_request");
        }

        string folderName = PanelRules.SafeName(J.Str(p, "folder"), "Arch", 100);
        string? parent = (host.Model() ?? new ModelInfo()).Folder;
        // An unsaved model has no folder, so the user is asked. Cancelling that dialog is an ok
        // reply with cancelled = true, not an error.
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
        {
            parent = await host.PickFolder(folderName).ConfigureAwait(true);
            if (string.IsNullOrEmpty(parent)) return new Dictionary<string, object?> { ["cancelled"] = true };
        }
        string target = Path.Combine(parent, folderName);
        Directory.CreateDirectory(target);

        int saved = 0, failed = 0;
        string? missing = null;
        foreach (Dictionary<string, object?> f in files)
        {
            string? path = J.Str(f, "path");
            if (string.IsNullOrEmpty(path))
            {
                failed++; // nothing server-side to copy (never produced)
                missing ??= "not_found";
                continue;
            }
            try
            {
                string local = await Download(path).ConfigureAwait(true);
                string name = PanelRules.SaveName(J.Str(f, "name"), Path.GetExtension(local));
                await Task.Run(() =>
                {
                    // Unique and Copy run under one lock. Copy never overwrites an existing file.
                    lock (gate) // two Saves could race the same name
                    {
                        string dest = PanelRules.Unique(target, name);
                        File.Copy(local, dest, false);
                    }
                }).ConfigureAwait(true);
                saved++;
            }
            catch (ApiError e) when (e.Code is "not_found" or "forbidden")
            {
                failed++;
                missing ??= e.Code;
            }
        }
        // A total miss stays an error; a partial miss still reports what was saved.
        if (saved == 0 && failed > 0) throw new ApiError(missing ?? "not_found");

        var result = new Dictionary<string, object?> { ["saved"] = saved, ["folderName"] = folderName };
        if (failed > 0) result["failed"] = failed;
        return result;
    }

    private object? OpenUrl(Dictionary<string, object?> p)
    {
        // A full URL is opened only when the API base accepts it; otherwise a
        // known target is built.
        string? url = J.Str(p, "url");
        // A URL is opened directly only when it is shorter than 2,000 chars and the API base
        // accepts it.
        if (url != null && url.Length < 2000 && api.Base.IsOpenable(url))
        {
            host.OpenBrowser(url);
            return new Dictionary<string, object?>();
        }
        string target = J.Str(p, "target") ?? "";
        string? built = DefaultUrl(target, host.Language);
        if (built == null) throw new ApiError("invalid_request", reason: "url_not_allowed");
        host.OpenBrowser(built);
        return new Dictionary<string, object?>();
    }

    /// <summary>The panel's default link targets, each under the host (never a path the panel chose).</summary>
    public string? DefaultUrl(string target, string? lang)
    {
        // help, update and changelog share one page, chosen by language: pt, es, or English
        // otherwise.
        string b = api.Base.Value;
        return target switch
        {
            "signup"  => b + "/login",
            "pricing" => b + "/pricing",
            "app"     => b + "/",
            "help" or "update" or "changelog" => lang switch
            {
                "pt" => b + "/render-ia-revit",
                "es" => b + "/es/render-ia-revit",
                _    => b + "/en/ai-rendering-revit",
            },
            _ => null,
        };
    }

    // ------------------------------------------------------------------ api proxy

    private async Task<object?> Api(Dictionary<string, object?> p)
    {
        // A missing method defaults to GET and is upper-cased before the route check.
        string method = (J.Str(p, "method") ?? "GET").ToUpperInvariant();
        string? path = J.Str(p, "path");
        Dictionary<string, object?> options = J.Obj(p, "options") ?? [];
        object? body = J.Get(p, "body");

        // The panel's routes and nothing else: no asset hosts, no arbitrary URLs.
        if (!PanelRules.SafePath(path)) throw new ApiError("invalid_request", reason: "bad_path");
        if (!PanelRules.Allowed(method, path)) throw new ApiError("forbidden", reason: "not_allowed");
        // `bare` drops the query only for route comparisons; the full path, query included, is
        // what gets sent.
        string bare = path!.Split('?')[0];

        Dictionary<string, string?> headers = [];
        string? idem = J.Str(options, "idempotencyKey");
        // The idempotency key is forwarded only when it passes SafeKey; otherwise it is dropped
        // silently.
        if (PanelRules.SafeKey(idem)) headers["Idempotency-Key"] = idem;
        if (J.Bool(options, "noCache")) headers["Cache-Control"] = "no-cache";

        object? auth = J.Get(options, "auth");
        // Only a literal boolean false turns auth off. Public routes are never authenticated.
        bool authenticate = auth is not false && !PanelRules.Public(bare);

        // The config call always goes out unauthenticated with client=revit, whatever query the
        // panel sent.
        if (bare == "/api/v1/plugin/config")
            return await Call(() => api.Request("GET", "/api/v1/plugin/config?client=revit", null, null, false, false, headers, ArchApi.Timeout)).ConfigureAwait(true);

        // Login. The started device code stays on this side; the panel only
        // ever sees a handle for it.
        if (bare == "/api/v1/device/start") return await DeviceStart(body).ConfigureAwait(true);
        if (bare == "/api/v1/device/token") return await DeviceToken(body).ConfigureAwait(true);
        if (bare == "/api/v1/device/tokens/current")
        {
            // The token is dropped whether or not the server was reachable.
            return await SignOut().ConfigureAwait(true);
        }

        // Binary upload from a file ref: the panel cannot hand bytes across.
        if (J.Bool(options, "binary") && method == "POST")
            return await Upload(path!, body, options, headers).ConfigureAwait(true);

        // File URL: download (authenticated) and name the local file for the page.
        if (method == "GET" && bare.StartsWith("/files/", StringComparison.Ordinal))
        {
            string local = await Download(path!).ConfigureAwait(true);
            return new Dictionary<string, object?>
            {
                ["url"] = host.MediaUrl(Path.GetFileName(local)),
                ["fileRef"] = "dl-" + Path.GetFileNameWithoutExtension(local),
            };
        }

        // A body is forwarded only when it is a JSON object or array. A POST without one sends {},
        // and other methods send no body.
        object? json = body is Dictionary<string, object?> or List<object?> ? body
                     : method == "POST" ? new Dictionary<string, object?>()
                     : null;

        object? result = await Call(() =>
            api.Request(method, path!, json, null, authenticate, false, headers, ArchApi.Timeout)).ConfigureAwait(true);

        // Keep the account scope current.
        if (bare == "/api/v1/offices/me") Account(result);
        return result;
    }

    /// <summary>Run an API call off the UI thread and note the failures the host reacts to.</summary>
    private async Task<object?> Call(Func<object?> call)
    {
        try
        {
            return await Task.Run(call).ConfigureAwait(true);
        }
        catch (ApiError e)
        {
            // Read by GetState; cleared on sign-in and sign-out.
            if (e.Code == "revoked") revoked = true;

            // When the host comes back, the panel is told so it re-reads state.
            if (e.Code == "network") Probe();

            // Everything passes through with its code.
            throw;
        }
    }

    /// <summary>
    /// Quiet health probing after a network failure: one probe at a time,
    /// and it reports exactly once when the host answers - any status,
    /// because the only question is whether the network is back. Fast at
    /// first, then backed off, and given up after <see cref="ProbeMax"/> tries.
    /// </summary>
    private void Probe()
    {
        // Only the caller that flips 0 to 1 starts a probe; later network failures return here
        // while one is running.
        if (Interlocked.CompareExchange(ref probing, 1, 0) != 0) return;
        int tries = 0;
        // The timer is created with infinite due times, so the callback cannot run before `timer`
        // is assigned; it is first armed below.
        System.Threading.Timer timer = null!;
        timer = new System.Threading.Timer(_ =>
        {
            // Only "network" counts as still-down - any other failure means
            // the server has answered.
            bool reachable = false;
            try { api.Config("revit"); reachable = true; }
            catch (ApiError e) { reachable = e.Code != "network"; }
            catch (Exception e) { log("Arch: probe " + e.GetType().Name); } // an escaping exception on a Timer thread ends the process

            // `++tries` is evaluated only when the probe failed, because of short-circuiting.
            if (reachable || ++tries >= ProbeMax)
            {
                timer.Dispose();
                // The flag is cleared before Online fires, so a call that fails again from a
                // handler can start a new probe.
                Interlocked.Exchange(ref probing, 0);
                if (reachable)
                {
                    log("Arch: online again");
                    Online?.Invoke();
                }
                return;
            }
            // One-shot timer re-armed after each failed probe. The first 100 waits are 3 s and the
            // rest 15 s, so 100 × 3 s + 460 × 15 s gives about 7,200 s, roughly two hours before
            // giving up at 560 tries.
            timer.Change(tries < ProbeFastTries ? ProbeFastMs : ProbeLastMs, Timeout.Infinite);
        }, null, Timeout.Infinite, Timeout.Infinite);
        timer.Change(ProbeFastMs, Timeout.Infinite);
    }

    private async Task<object?> DeviceStart(object? body)
    {
        // The server expects name and client; the device name is filled in
        // here rather than by the panel.
        Dictionary<string, object?> sent = new(J.Obj(body) ?? [])
        {
            ["name"] = host.DeviceName(),
            ["client"] = "revit",
        };
        // The host language is used only when the panel sent no string lang.
        if (J.Get(sent, "lang") is not string) sent["lang"] = host.Language ?? "en";
        object? started = await Call(() =>
            api.Request("POST", "/api/v1/device/start", sent, null, false, false, null, ArchApi.Timeout)).ConfigureAwait(true);
        Dictionary<string, object?>? fields = J.Obj(started);
        string? code = J.Str(fields, "deviceCode");
        if (fields == null || string.IsNullOrEmpty(code)) throw new ApiError("internal");

        string handle = "dc-" + Guid.NewGuid().ToString("N");
        lock (gate)
        {
            // Clearing invalidates any earlier handle; polling with it then yields expired_token.
            deviceCodes.Clear();              // one login at a time
            deviceCodes[handle] = code;
        }

        // The server's fields are passed on, with the device code replaced by the handle.
        return new Dictionary<string, object?>(fields) { ["deviceCode"] = handle };
    }

    private async Task<object?> DeviceToken(object? body)
    {
        string? code;
        string? handle = J.Str(body, "deviceCode");
        lock (gate)
        {
            // An unknown handle looks to the panel the same as a code the server let expire.
            if (handle == null || !deviceCodes.TryGetValue(handle, out code))
                throw new ApiError("expired_token");
        }

        object? granted = await Call(() =>
            api.Request("POST", "/api/v1/device/token", new Dictionary<string, object?> { ["deviceCode"] = code }, null, false, false, null, ArchApi.Timeout)).ConfigureAwait(true);
        string? token = J.Str(granted, "token");
        if (string.IsNullOrEmpty(token)) throw new ApiError("internal");

        // The handle is removed only after a token arrives. Any ApiError from the poll leaves it
        // in place, so the panel can poll again with the same handle.
        lock (gate) deviceCodes.Remove(handle);
        // A failed save still completes sign-in; the token lasts for this session.
        if (!store.Save(token)) log("Arch: the token could not be written to disk (kept for this session)");
        revoked = false;

        // Nothing else: the panel re-reads membership itself.
        return new Dictionary<string, object?> { ["authenticated"] = true };
    }

    private async Task<object?> SignOut()
    {
        string? token = store.Load();
        try
        {
            if (!string.IsNullOrEmpty(token))
                await Task.Run(() => api.Logout(token)).ConfigureAwait(true);
        }
        catch (ApiError) { }
        finally
        {
            // Drop the token whether or not the server agreed: a signed-out
            // panel that still holds a token loses the next sign-in.
            if (store.Load() == token) store.Clear();
            revoked = false;
        }
        return new Dictionary<string, object?>();
    }

    // ---------------------------------------------------------------- uploads

    private async Task<object?> Upload(string path, object? body,
        Dictionary<string, object?> options, Dictionary<string, string?> headers)
    {
        // Only the panel's image upload shape is reachable.
        Match r = Regex.Match(path, @"\A/api/v1/projects/([A-Za-z0-9_-]+)/rooms/([A-Za-z0-9_-]+)/images\z");
        if (!r.Success) throw new ApiError("invalid_request", reason: "not_an_upload");

        string? local = Resolve(J.Str(body, "fileRef"));
        if (local == null) throw new ApiError("not_found", reason: "file_gone");

        string contentType = J.Str(options, "contentType") ?? "image/jpeg";
        if (!PanelRules.UploadType(contentType)) throw new ApiError("invalid_request", reason: "content_type");

        string filename = PanelRules.SafeName(J.Str(options, "filename") ?? Path.GetFileName(local), "arch", 150);
        long size = new FileInfo(local).Length;
        // An empty file counts as gone, not as a zero-byte upload.
        if (size <= 0) throw new ApiError("not_found", reason: "file_gone");
        // 268,435,456 bytes is 256 MiB.
        if (size > 268435456L) throw new ApiError("too_large");

        // Files up to SingleUploadMax go in one request; larger ones go through Chunked.
        if (size <= PanelRules.SingleUploadMax)
        {
            headers["Content-Type"] = contentType;
            headers["x-filename"] = Uri.EscapeDataString(filename);
            // 8 MiB gives 128 s, raised to 180; 32 MiB gives 33,554,432 / 65,536 = 512 s.
            int timeout = (int)Math.Max(ArchApi.UploadTimeout, size / (64 * 1024)); // at least 180 s, 1 s per 64 KiB
            return await Call(() => api.Request("POST", path, null, File.ReadAllBytes(local), true, false, headers, timeout)).ConfigureAwait(true);
        }
        return await Chunked(r.Groups[1].Value, r.Groups[2].Value, local, filename, size, headers).ConfigureAwait(true);
    }

    /// <summary>
    /// Resumable chunked upload: start, PUT each missing chunk, finalise. The
    /// server's upload id is shape-checked before it goes into a path.
    /// </summary>
    private Task<object?> Chunked(string project, string room, string local,
        string filename, long size, Dictionary<string, string?> headers) => Call(() =>
    {
        Dictionary<string, string?> meta = [];
        // Only the idempotency key carries over to the session start, not the single-upload
        // headers.
        if (headers.TryGetValue("Idempotency-Key", out string? idem)) meta["Idempotency-Key"] = idem;

        Dictionary<string, object?> session = J.Obj(api.Request("POST",
            "/api/v1/projects/" + project + "/rooms/" + room + "/uploads",
            new Dictionary<string, object?> { ["kind"] = "image", ["filename"] = filename, ["sizeBytes"] = (double)size },
            null, true, false, meta, ArchApi.Timeout))!;
        string? uploadId = J.Str(session, "uploadId");
        long chunkBytes = (long)(J.Num(session, "chunkBytes") ?? 0);
        int total = (int)(J.Num(session, "totalChunks") ?? 0);
        if (uploadId == null || chunkBytes <= 0 || total <= 0
            || !Regex.IsMatch(uploadId, @"\A[A-Za-z0-9_-]{1,80}\z"))
            throw new ApiError("internal");

        HashSet<int> received = [.. J.List(session, "received").OfType<double>().Select(d => (int)d)];

        // When the session is already complete, it goes straight to finalising.
        if (J.Bool(session, "complete") != true)
        {
            // One chunk at a time, so a large image never sits in memory whole.
            using FileStream source = new(local, FileMode.Open, FileAccess.Read, FileShare.Read);
            for (int index = 0; index < total; index++)
            {
                if (received.Contains(index)) continue; // a retry resumes, it never re-sends

                // The last chunk is the remainder. Size 10 MiB with 4 MiB chunks and 3 chunks
                // gives 4, 4, then min(4, 10 − 8) = 2 MiB.
                int want = (int)Math.Min(chunkBytes, size - chunkBytes * index);
                byte[] buffer = new byte[want];
                // Position is set explicitly because chunks the server already holds are skipped.
                source.Position = chunkBytes * index;
                int filled = 0;
                // Read may return fewer bytes than asked, so it loops until the chunk is full. End
                // of file first is an IOException, which Call does not catch and Handle turns into
                // "internal".
                while (filled < want)
                {
                    int read = source.Read(buffer, filled, want - filled);
                    if (read <= 0) throw new IOException("short read");
                    filled += read;
                }
                api.Request("PUT", "/api/v1/projects/" + project + "/uploads/" + uploadId + "?chunk=" + index,
                    null, buffer, true, false, new Dictionary<string, string?> { ["Content-Type"] = "application/octet-stream" }, 600);
            }
        }

        Dictionary<string, object?>? complete = J.Obj(api.Request("POST",
            "/api/v1/projects/" + project + "/uploads/" + uploadId, new Dictionary<string, object?>(), null, true, false, null, ArchApi.Timeout));
        // The finalise reply's targetId wins; the session's is the fallback.
        string? imageId = J.Str(complete, "targetId") ?? J.Str(session, "targetId");
        if (imageId == null) throw new ApiError("internal");
        return new Dictionary<string, object?> { ["imageId"] = imageId };
    });

    /// <summary>
    /// Authenticated download into the media folder. Named by a hash of the
    /// path, and only a safe media extension is kept - anything else lands
    /// as .bin.
    /// </summary>
    private async Task<string> Download(string path)
    {
        // The extension comes from the path without its query and is lower-cased before the check.
        string ext = (Path.GetExtension(path.Split('?')[0]) ?? "").ToLowerInvariant();
        if (!Regex.IsMatch(ext, @"\A\.(jpg|jpeg|png|webp|mp4|mov|gif)\z")) ext = ".bin";
        // The query string is part of the hashed path, so the same file under different queries
        // gets separate local copies.
        string local = Path.Combine(mediaFolder, PanelRules.Hash("file:" + path, 32) + ext);
        // Any non-empty file already at this name is reused without asking the server again.
        if (File.Exists(local) && new FileInfo(local).Length > 0) return local;

        object? bytes = await Call(() =>
            api.Request("GET", path, null, null, true, true, null, 300)).ConfigureAwait(true);
        // An empty body is reported as not_found, and nothing is written.
        if (bytes is not byte[] data || data.Length == 0)
            throw new ApiError("not_found");
        // Move under the lock: two downloads of the same file must not race.
        await Task.Run(() =>
        {
            string temp = local + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, data);
            lock (gate)
            {
                // If another download of the same path landed first, this copy is discarded and
                // theirs is kept.
                if (File.Exists(local)) { File.Delete(temp); return; }
                File.Move(temp, local);
            }
        }).ConfigureAwait(true);
        return local;
    }
}
