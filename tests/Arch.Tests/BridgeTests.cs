/*
 * Tests for Bridge, which answers the panel's messages, run through a Rig that provides the host,
 * the token store and the server's answers. rig.Call sends a message of a given type, and
 * rig.CallApi sends an API call with method, path, body and options. Rig.Result and Rig.Code read
 * a reply's result or its error code. rig.Requests records what reached the server, so an empty
 * list shows a call was refused locally.
 */
using Arch.Core;

namespace Arch.Tests;

public class BridgeTests
{
    /// <summary>
    /// State wraps a value as {state:{v:value}}, the shape setState takes, and Saved reads v back
    /// out of a getState result. Office builds an offices/me reply whose id tells the bridge which
    /// account is signed in.
    /// </summary>
    static Dictionary<string, object?> State(object? value) => new() { ["state"] = new Dictionary<string, object?> { ["v"] = value } };
    static Dictionary<string, object?> Office(string id) => new() { ["office"] = new Dictionary<string, object?> { ["id"] = id } };
    static object? Saved(object? result) => J.Get(J.Obj(result, "state"), "v");

    [Fact]
    public async Task State_IsScopedPerAccountAndModel_AndTheFirstSignInInheritsThePreLoginState()
    {
        using var rig = new Rig();
        Rig.Result(await rig.Call("setState", State("before")));
        Assert.Equal("before", Saved(Rig.Result(await rig.Call("getState"))));

        string office = "o1";
        // The lambda reads office each time it answers, so reassigning office further down changes
        // the account that the next offices/me reply reports.
        rig.Answer = _ => Rig.Reply(200, Office(office));
        rig.Store.Save("token");
        // The first offices/me call made with a token signs o1 in, and the state saved before
        // sign-in carries over to that account.
        Rig.Result(await rig.CallApi("GET", "/api/v1/offices/me"));
        Assert.Equal("before", Saved(Rig.Result(await rig.Call("getState"))));

        // A different model key sees no state; the original key is restored before the account
        // switch below.
        rig.Host.Info = new ModelInfo { Key = "other" };
        Assert.Null(Saved(Rig.Result(await rig.Call("getState"))));
        rig.Host.Info = new ModelInfo { Key = "c:\\models\\house.rvt" };

        // Another account sees nothing of the first, and the panel is told to reload.
        int reloads = 0;
        rig.Bridge.ReloadRequested += () => reloads++;
        office = "o2";
        Rig.Result(await rig.CallApi("GET", "/api/v1/offices/me"));
        Assert.Equal(1, reloads);
        Assert.Null(Saved(Rig.Result(await rig.Call("getState"))));
        Assert.Equal("invalid_request", Rig.Code(await rig.Call("setState", [])));
    }

    [Fact]
    public async Task Api_RefusesBadPathsAndOtherRoutes_AndForwardsOnlySafeIdempotencyKeys()
    {
        using var rig = new Rig();
        // Malformed paths and absolute URLs give invalid_request, while well-formed paths on
        // routes the bridge does not relay give forbidden. None of these four calls reaches the
        // server.
        Assert.Equal("invalid_request", Rig.Code(await rig.CallApi("GET", "/api/v1/../offices/me")));
        Assert.Equal("invalid_request", Rig.Code(await rig.CallApi("GET", "https://elsewhere.test/x")));
        Assert.Equal("forbidden", Rig.Code(await rig.CallApi("PUT", "/api/v1/projects")));
        Assert.Equal("forbidden", Rig.Code(await rig.CallApi("POST", "/api/v1/projects/p1/uploads/u1")));
        Assert.Empty(rig.Requests);

        rig.Store.Save("token");
        // A key like key-1 is forwarded, a key containing spaces is dropped, and the null body
        // goes out as {}.
        Rig.Result(await rig.CallApi("POST", "/api/v1/projects", new Dictionary<string, object?> { ["client"] = "House" }, new() { ["idempotencyKey"] = "key-1" }));
        Rig.Result(await rig.CallApi("POST", "/api/v1/projects", null, new() { ["idempotencyKey"] = "not a key" }));
        Assert.Equal("key-1", rig.Requests[0].Headers["Idempotency-Key"]);
        Assert.Equal("Bearer token", rig.Requests[0].Headers["Authorization"]);
        Assert.Equal("House", J.Str(rig.Requests[0].Json, "client"));
        Assert.False(rig.Requests[1].Headers.ContainsKey("Idempotency-Key"));
        Assert.Equal("{}", System.Text.Encoding.UTF8.GetString(rig.Requests[1].Body!));
    }

    [Fact]
    public async Task Config_IsAlwaysUnauthenticatedForThisClient()
    {
        using var rig = new Rig();
        rig.Store.Save("token");
        // The client query is forced to revit, and the stored token is left off the request.
        Rig.Result(await rig.CallApi("GET", "/api/v1/plugin/config?client=other"));
        Assert.Equal("/api/v1/plugin/config?client=revit", rig.Requests[0].Path);
        Assert.False(rig.Requests[0].Headers.ContainsKey("Authorization"));
    }

    [Fact]
    public async Task DeviceLogin_HandsOutAHandle_SavesTheToken_AndSignOutClearsIt()
    {
        using var rig = new Rig();
        rig.Answer = sent => sent.Path switch
        {
            "/api/v1/device/start" => Rig.Reply(200, new Dictionary<string, object?> { ["deviceCode"] = "server-code", ["userCode"] = "ABCD" }),
            "/api/v1/device/token" => Rig.Reply(200, new Dictionary<string, object?> { ["token"] = "granted" }),
            _ => Rig.Reply(200, null),
        };
        var started = Rig.Result(await rig.CallApi("POST", "/api/v1/device/start", new Dictionary<string, object?>()));
        // The panel gets a dc- handle instead of the server's device code, and the bridge adds
        // name and client to the start body.
        string handle = J.Str(started, "deviceCode")!;
        Assert.StartsWith("dc-", handle);
        Assert.Equal("ABCD", J.Str(started, "userCode"));
        Assert.Equal("Revit 2025 – PC", J.Str(rig.Requests[0].Json, "name"));
        Assert.Equal("revit", J.Str(rig.Requests[0].Json, "client"));

        // An unknown handle fails with expired_token without sending any request. That is why
        // Requests[1] is the call for the real handle, which goes out with server-code.
        Assert.Equal("expired_token", Rig.Code(await rig.CallApi("POST", "/api/v1/device/token", new Dictionary<string, object?> { ["deviceCode"] = "dc-other" })));
        Rig.Result(await rig.CallApi("POST", "/api/v1/device/token", new Dictionary<string, object?> { ["deviceCode"] = handle }));
        Assert.Equal("server-code", J.Str(rig.Requests[1].Json, "deviceCode"));
        // The granted token is saved, yet the getState output does not contain it; only
        // session.authenticated shows it.
        Assert.DoesNotContain("granted", Json.Write(Rig.Result(await rig.Call("getState"))));
        Assert.True(J.Bool(J.Obj(Rig.Result(await rig.Call("getState")), "session"), "authenticated"));

        // Sign-out sends the saved token one more time, then clears both the store and the
        // session.
        Rig.Result(await rig.CallApi("DELETE", "/api/v1/device/tokens/current"));
        Assert.Equal("Bearer granted", rig.Requests[^1].Headers["Authorization"]);
        Assert.Null(rig.Store.Load());
        Assert.False(J.Bool(J.Obj(Rig.Result(await rig.Call("getState")), "session"), "authenticated"));
    }

    [Fact]
    public async Task Unauthorized_MarksTheSessionRevoked()
    {
        using var rig = new Rig();
        rig.Store.Save("token");
        rig.Answer = _ => Rig.Reply(401, Rig.Error("unauthenticated"));
        Assert.Equal("revoked", Rig.Code(await rig.CallApi("GET", "/api/v1/offices/me")));
        var session = J.Obj(Rig.Result(await rig.Call("getState")), "session");
        Assert.False(J.Bool(session, "authenticated"));
        Assert.Equal("revoked", J.Str(session, "reason"));
    }

    [Fact]
    public async Task Upload_SendsACaptureInOneRequest()
    {
        using var rig = new Rig();
        rig.Answer = _ => Rig.Reply(200, new Dictionary<string, object?> { ["imageId"] = "i1" });
        // v-empty returns an empty flag rather than a file, while v-1 returns a 4-byte capture
        // whose fileRef the upload then names.
        Assert.True(J.Bool(Rig.Result(await rig.Call("capture", new() { ["viewId"] = "v-empty" })), "empty"));
        var shot = Rig.Result(await rig.Call("capture", new() { ["viewId"] = "v-1" }));
        Assert.Equal(4.0, J.Num(shot, "sizeBytes"));

        // binary makes the bridge send the referenced file's bytes as the body. filename goes out
        // percent-encoded in x-filename, with the space becoming %20.
        var options = new Dictionary<string, object?> { ["binary"] = true, ["contentType"] = "image/jpeg", ["filename"] = "Sala 1.jpg", ["idempotencyKey"] = "k1" };
        var body = new Dictionary<string, object?> { ["fileRef"] = J.Str(shot, "fileRef") };
        Assert.Equal("i1", J.Str(Rig.Result(await rig.CallApi("POST", "/api/v1/projects/p1/rooms/r1/images", body, options)), "imageId"));
        var sent = rig.Requests.Single();
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, sent.Body);
        Assert.Equal("image/jpeg", sent.Headers["Content-Type"]);
        Assert.Equal("Sala%201.jpg", sent.Headers["x-filename"]);

        // text/html is refused as a content type, and a well-formed cap- ref with no capture
        // behind it gives not_found.
        options["contentType"] = "text/html";
        Assert.Equal("invalid_request", Rig.Code(await rig.CallApi("POST", "/api/v1/projects/p1/rooms/r1/images", body, options)));
        body["fileRef"] = "cap-" + new string('0', 32);
        Assert.Equal("not_found", Rig.Code(await rig.CallApi("POST", "/api/v1/projects/p1/rooms/r1/images", body, options)));
    }

    [Fact]
    public async Task Upload_OfALargePickedFileGoesInChunks_AndAResumedSessionSkipsReceivedChunks()
    {
        using var rig = new Rig();
        int size = (int)PanelRules.SingleUploadMax + 10;
        rig.Host.Picked = new PickedFile { Path = rig.Write("walk.mp4", size), Name = "walk.mp4", ContentType = "video/mp4", Size = size };
        // The purpose sets the ref's prefix (anim- for animation), and the ref resolves to the
        // picked file where it is, not to a copy.
        var picked = Rig.Result(await rig.Call("pickFile", new() { ["purpose"] = "animation" }));
        Assert.StartsWith("anim-", J.Str(picked, "fileRef"));
        Assert.Equal(rig.Host.Picked.Path, rig.Bridge.Resolve(J.Str(picked, "fileRef")));

        // The chunk size comes from the server's chunkBytes, 16 × 1024 × 1024 = 16,777,216.
        // received [0] marks chunk 0 as already stored, so only chunks 1 and 2 are PUT before the
        // final POST, whose targetId comes back as imageId.
        long chunk = 16 * 1024 * 1024;
        rig.Answer = sent => sent.Method switch
        {
            "PUT" => Rig.Reply(200, new Dictionary<string, object?>()),
            _ when sent.Path.EndsWith("/uploads") => Rig.Reply(200, new Dictionary<string, object?>
            {
                ["uploadId"] = "u1", ["chunkBytes"] = chunk, ["totalChunks"] = 3, ["received"] = new List<object?> { 0.0 },
            }),
            _ => Rig.Reply(200, new Dictionary<string, object?> { ["targetId"] = "i9" }),
        };
        var body = new Dictionary<string, object?> { ["fileRef"] = J.Str(picked, "fileRef") };
        var options = new Dictionary<string, object?> { ["binary"] = true, ["contentType"] = "video/mp4", ["filename"] = "walk.mp4", ["idempotencyKey"] = "k" };
        Assert.Equal("i9", J.Str(Rig.Result(await rig.CallApi("POST", "/api/v1/projects/p1/rooms/r1/images", body, options)), "imageId"));

        // The session is created under the room, the missing chunks are PUT by index, and the
        // session is finished at its own path. The session request carries the idempotency key and
        // the full size.
        Assert.Equal(["/api/v1/projects/p1/rooms/r1/uploads", "/api/v1/projects/p1/uploads/u1?chunk=1", "/api/v1/projects/p1/uploads/u1?chunk=2", "/api/v1/projects/p1/uploads/u1"],
            rig.Requests.Select(r => r.Path));
        Assert.Equal("k", rig.Requests[0].Headers["Idempotency-Key"]);
        Assert.Equal((double)size, J.Num(rig.Requests[0].Json, "sizeBytes"));
        // Chunk 1 is full and chunk 2 holds the rest, size − 33,554,432 bytes. The expected first
        // byte, chunk % 251, shows chunk 1 was read from file offset 16,777,216, not from 0.
        Assert.Equal(chunk, rig.Requests[1].Body!.Length);
        Assert.Equal(size - 2 * chunk, rig.Requests[2].Body!.Length);
        Assert.Equal((byte)(chunk % 251), rig.Requests[1].Body![0]);

        rig.Host.Picked = null;
        Assert.Null(Rig.Result(await rig.Call("pickFile")));
    }

    [Fact]
    public async Task Download_LandsInTheMediaFolder_AndIsReused()
    {
        using var rig = new Rig();
        // The second GET of the same path reuses the stored file, so only one request is made.
        rig.Answer = _ => Rig.Reply(200, new byte[] { 1, 2, 3 });
        var first = Rig.Result(await rig.CallApi("GET", "/files/out/render.png"));
        var again = Rig.Result(await rig.CallApi("GET", "/files/out/render.png"));
        Assert.Single(rig.Requests);
        string fileRef = J.Str(first, "fileRef")!;
        Assert.Equal(fileRef, J.Str(again, "fileRef"));
        // The file is stored in the media folder with the remote path's extension and is served at
        // the rig's media base plus its file name. A dl- ref that contains path segments resolves
        // to null.
        string local = rig.Bridge.Resolve(fileRef)!;
        Assert.Equal(Path.Combine(rig.Root, "media"), Path.GetDirectoryName(local));
        Assert.Equal(".png", Path.GetExtension(local));
        Assert.Equal("https://media.test/" + Path.GetFileName(local), J.Str(first, "url"));
        Assert.Null(rig.Bridge.Resolve("dl-../../x"));

        rig.Answer = _ => Rig.Reply(200, Array.Empty<byte>());
        Assert.Equal("not_found", Rig.Code(await rig.CallApi("GET", "/files/empty.png")));
    }

    [Fact]
    public async Task Place_DownloadsTheResultAndHandsTheHostAViewName()
    {
        using var rig = new Rig();
        rig.Answer = _ => Rig.Reply(200, new byte[] { 1 });
        // The name is trimmed and :, { and } are dropped from the label, so the host is handed
        // Kitchen and Arch Kitchen while the panel gets back Arch Kitchen (2). An API path cannot
        // be placed.
        var placed = Rig.Result(await rig.Call("place", new() { ["path"] = "/files/r.jpg", ["name"] = " Kitchen ", ["label"] = "Arch: {Kitchen}" }));
        Assert.Equal("Arch Kitchen (2)", J.Str(placed, "label"));
        Assert.EndsWith("|Kitchen|Arch Kitchen", rig.Host.Placed.Single());
        Assert.Equal("invalid_request", Rig.Code(await rig.Call("place", new() { ["path"] = "/api/v1/offices/me" })));
    }

    [Fact]
    public async Task SaveFiles_ReportsPartialFailure_AndACancelledFolderPick()
    {
        using var rig = new Rig();
        rig.Answer = sent => sent.Path == "/files/gone.png" ? Rig.Reply(404, Rig.Error("not_found")) : Rig.Reply(200, new byte[] { 7 });
        string folder = Path.Combine(rig.Root, "models");
        Directory.CreateDirectory(folder);
        rig.Host.Info.Folder = folder;
        var files = new List<object?>
        {
            new Dictionary<string, object?> { ["path"] = "/files/a.png", ["name"] = "Living" },
            new Dictionary<string, object?> { ["path"] = "/files/b.png", ["name"] = "Living.png" },
            new Dictionary<string, object?> { ["path"] = "/files/gone.png", ["name"] = "Gone" },
        };
        // Living and Living.png both map to Living.png, so one of them is saved as Living (2).png
        // inside Renders under the model folder. The 404 for gone.png counts as one failure, not
        // as a failed call.
        var saved = Rig.Result(await rig.Call("saveFiles", new() { ["files"] = files, ["folder"] = "Renders" }));
        Assert.Equal(2.0, J.Num(saved, "saved"));
        Assert.Equal(1.0, J.Num(saved, "failed"));
        Assert.Equal(["Living (2).png", "Living.png"], Directory.GetFiles(Path.Combine(folder, "Renders")).Select(Path.GetFileName).Order());

        // When every file fails, the call itself fails with not_found; an API path among the files
        // gives invalid_request.
        Assert.Equal("not_found", Rig.Code(await rig.Call("saveFiles", new() { ["files"] = files.GetRange(2, 1) })));
        Assert.Equal("invalid_request", Rig.Code(await rig.Call("saveFiles", new() { ["files"] = new List<object?> { new Dictionary<string, object?> { ["path"] = "/api/v1/offices/me" } } })));

        // With no model folder, the host's folder pick gives nothing, which is reported as
        // cancelled rather than as an error.
        rig.Host.Info.Folder = null;
        Assert.True(J.Bool(Rig.Result(await rig.Call("saveFiles", new() { ["files"] = files })), "cancelled"));
    }

    [Fact]
    public async Task OpenUrl_OpensAllowedUrlsAndBuiltTargets_AndRefusesTheRest()
    {
        using var rig = new Rig();
        // A URL on the allowed site opens unchanged. A target replaces any url with a page built
        // from Rig.Base, and an outside URL without a target is refused.
        Rig.Result(await rig.Call("openUrl", new() { ["url"] = "https://arch.melrolio.ai/account" }));
        Rig.Result(await rig.Call("openUrl", new() { ["url"] = "https://elsewhere.test/", ["target"] = "pricing" }));
        Rig.Result(await rig.Call("openUrl", new() { ["target"] = "help" }));
        Assert.Equal("invalid_request", Rig.Code(await rig.Call("openUrl", new() { ["url"] = "https://elsewhere.test/" })));
        Assert.Equal(["https://arch.melrolio.ai/account", Rig.Base + "/pricing", Rig.Base + "/en/ai-rendering-revit"], rig.Host.Opened);
    }

    [Fact]
    public async Task ListViews_HandsOnTheHostsListing()
    {
        using var rig = new Rig();
        var listing = Rig.Result(await rig.Call("listViews"));
        Assert.Equal("House", J.Str(listing, "projectName"));
        Assert.Empty(J.List(listing, "views"));
    }

    [Fact]
    public async Task Messages_OfUnknownAndRecordTypesAreRefused_AndUnanswerableOnesDropped()
    {
        using var rig = new Rig();
        // An unknown type gives unknown_message, and record gives unavailable with reason
        // not_supported.
        Assert.Equal("unknown_message", Rig.Code(await rig.Call("nope")));
        var record = await rig.Call("record");
        Assert.Equal("unavailable", Rig.Code(record));
        Assert.Equal("not_supported", J.Str(J.Obj(record, "error"), "reason"));
        // Handle returns null, meaning no reply, for a non-object, for a message with only a type,
        // and for text that is not JSON.
        Assert.Null(await rig.Bridge.Handle("[1]"));
        Assert.Null(await rig.Bridge.Handle("{\"type\":\"getState\"}"));
        Assert.Null(await rig.Bridge.Handle("not json"));
    }

    [Fact]
    public async Task Sweep_RemovesOnlyStaleUnreferencedFiles_AndForgetsStalePicks()
    {
        using var rig = new Rig();
        var old = DateTime.UtcNow.AddDays(-8);
        string Capture(string name, DateTime at)
        {
            string path = Path.Combine(rig.Root, "work", name + ".jpg");
            File.WriteAllBytes(path, [1]);
            File.SetLastWriteTimeUtc(path, at);
            return path;
        }
        // kept, unused and fresh are named as capture refs, so Resolve finds them in the work
        // folder. kept and unused are 8 days old, and kept is then saved in state.
        string kept = "cap-" + new string('a', 32), unused = "cap-" + new string('b', 32), fresh = "cap-" + new string('c', 32);
        Capture(kept, old);
        Capture(unused, old);
        Capture(fresh, DateTime.UtcNow);
        string media = Path.Combine(rig.Root, "media", "old.png");
        File.WriteAllBytes(media, [1]);
        File.SetLastWriteTimeUtc(media, old);
        rig.Host.Picked = new PickedFile { Path = rig.Write("v.avi", 1), Size = 1 };
        string pick = J.Str(Rig.Result(await rig.Call("pickFile")), "fileRef")!;
        Rig.Result(await rig.Call("setState", State(kept)));

        // Two files are deleted: the unreferenced stale capture and the stale media file. kept
        // survives because state refers to it, and fresh survives because it is new.
        Assert.Equal(2, rig.Bridge.Sweep(DateTime.UtcNow));
        Assert.NotNull(rig.Bridge.Resolve(kept));
        Assert.Null(rig.Bridge.Resolve(unused));
        Assert.NotNull(rig.Bridge.Resolve(fresh));
        Assert.False(File.Exists(media));
        // The pick's ref is forgotten, while the picked file itself stays on disk.
        Assert.Null(rig.Bridge.Resolve(pick));
        Assert.True(File.Exists(rig.Host.Picked.Path));
    }
}
