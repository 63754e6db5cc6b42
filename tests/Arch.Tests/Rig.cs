/*
 * Builds a Bridge over a real TokenStore and ArchApi, with two test doubles in place of Revit and
 * the network: FakeHost answers host calls and records what it was asked, and Send records each
 * HTTP request and answers through the replaceable Answer function. Tests post panel messages with
 * Call or CallApi, which write the JSON envelope, pass it to Bridge.Handle and parse the reply.
 * Result and Code then read the reply's success or error fields. All files live under a per-rig
 * Root that Dispose removes.
 */
using System.Text;
using Arch.Core;

namespace Arch.Tests;

/// <summary>A bridge as ArchApp joins it, with a host double and a Transport that answers in the test.</summary>
sealed class Rig : IDisposable
{
    /// <summary>
    /// Send cuts this many characters off every URL, so Sent.Path holds only the path and query.
    /// </summary>
    public const string Base = "http://127.0.0.1:5080";
    /// <summary>
    /// A fresh folder per rig, so parallel tests never share token or media files.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "arch-test-" + Guid.NewGuid().ToString("N"));
    public readonly List<Sent> Requests = [];
    /// <summary>
    /// By default every request gets a 200 with an empty JSON object; tests assign their own
    /// function to script errors or bodies.
    /// </summary>
    public Func<Sent, HttpAnswer> Answer = _ => Reply(200, new Dictionary<string, object?>());
    public readonly TokenStore Store;
    public readonly FakeHost Host = new();
    public readonly ArchApi Api;
    public readonly Bridge Bridge;
    /// <summary>
    /// Message counter; Call increments it before use, so the first id is "1".
    /// </summary>
    int next;

    public sealed record Sent(string Method, string Path, byte[]? Body, IDictionary<string, string> Headers)
    {
        /// <summary>
        /// Reads Body as UTF-8 JSON; it assumes the request had a body.
        /// </summary>
        public object? Json => Arch.Core.Json.Parse(Encoding.UTF8.GetString(Body!));
    }

    public Rig()
    {
        Store = new TokenStore(Path.Combine(Root, "data"), null);
        // Send is passed as the transport, so every API call lands in Requests instead of going to
        // the network.
        Api = new ArchApi(Store, new BaseUrl(Base), "test-agent", "en", null, Send);
        // Store and Bridge share Root/data, while work and media files get their own subfolders.
        Bridge = new Bridge(Api, Store, Host, Path.Combine(Root, "data"), Path.Combine(Root, "work"), Path.Combine(Root, "media"));
    }

    HttpAnswer Send(string method, string url, byte[] body, IDictionary<string, string> headers, int timeout)
    {
        // Headers are copied into a new dictionary, so the record keeps what was sent even if the
        // caller's dictionary changes afterwards.
        var sent = new Sent(method, url[Base.Length..], body, new Dictionary<string, string>(headers));
        // Locked so that requests made from several tasks at once append without clashing.
        lock (Requests) Requests.Add(sent);
        return Answer(sent);
    }

    /// <summary>
    /// A byte array body is passed through unchanged, which allows non-JSON replies; any other
    /// value is written as JSON text in UTF-8.
    /// </summary>
    public static HttpAnswer Reply(int status, object? json, Dictionary<string, string>? headers = null) => new()
    {
        Status = status,
        Body = json is byte[] raw ? raw : Encoding.UTF8.GetBytes(Json.Write(json)),
        Headers = headers ?? [],
    };

    /// <summary>
    /// Builds {"error":{"code":code}}, the same shape Code reads back from a bridge reply.
    /// </summary>
    public static Dictionary<string, object?> Error(string code) => new() { ["error"] = new Dictionary<string, object?> { ["code"] = code } };

    /// <summary>One message as the panel posts it; the parsed reply.</summary>
    public async Task<Dictionary<string, object?>> Call(string type, Dictionary<string, object?>? payload = null)
    {
        string id = (++next).ToString();
        // The payload defaults to an empty object, so every message carries id, type and payload.
        string? reply = await Bridge.Handle(Json.Write(new Dictionary<string, object?> { ["id"] = id, ["type"] = type, ["payload"] = payload ?? [] }));
        var parsed = J.Obj(Json.Parse(reply!))!;
        // The bridge must echo the message id, which is how the panel matches replies to requests.
        Assert.Equal(id, J.Str(parsed, "id"));
        return parsed;
    }

    /// <summary>
    /// Wraps an HTTP call as an "api" message; options default to an empty object.
    /// </summary>
    public Task<Dictionary<string, object?>> CallApi(string method, string path, object? body = null, Dictionary<string, object?>? options = null) =>
        Call("api", new() { ["method"] = method, ["path"] = path, ["body"] = body, ["options"] = options ?? [] });

    public static object? Result(Dictionary<string, object?> reply)
    {
        // On failure the whole reply is printed as the assertion message.
        Assert.True(J.Bool(reply, "ok"), Json.Write(reply));
        return J.Get(reply, "result");
    }

    /// <summary>
    /// Null when the reply has no error object or no code.
    /// </summary>
    public static string? Code(Dictionary<string, object?> reply) => J.Str(J.Obj(reply, "error"), "code");

    public string Write(string name, int size)
    {
        Directory.CreateDirectory(Root);
        string path = Path.Combine(Root, name);
        // Bytes cycle through 0 to 250, so a 300-byte file ends with bytes 0 to 48 repeated.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i % 251)).ToArray());
        return path;
    }

    public void Dispose()
    {
        // An IOException is ignored, so a file still held open does not fail an otherwise passing
        // test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    public sealed class FakeHost : IBridgeHost
    {
        /// <summary>
        /// Fixed model details; tests may replace Info to simulate another or an unsaved model.
        /// </summary>
        public ModelInfo Info = new() { FileName = "House.rvt", Title = "House", Key = "c:\\models\\house.rvt" };
        /// <summary>
        /// Returned by PickFile whatever the purpose; null, as for a cancelled dialog, until a test
        /// sets it.
        /// </summary>
        public PickedFile? Picked;
        public readonly List<string> Opened = [];
        public readonly List<string> Placed = [];

        public string AppVersion => "2025";
        public string Language => "en";
        public string DeviceName() => "Revit 2025 – PC";
        public ModelInfo Model() => Info;

        public Task<Dictionary<string, object?>> ListViews() =>
            Task.FromResult(new Dictionary<string, object?> { ["projectName"] = "House", ["views"] = new List<object?>() });

        public Task<CaptureResult> Capture(string viewId, string jpegPath)
        {
            // "v-empty" yields an empty capture and writes no file; any other view writes four
            // bytes and reports a 4 by 3 image with an empty base64 preview.
            if (viewId == "v-empty") return Task.FromResult(new CaptureResult { Empty = true });
            File.WriteAllBytes(jpegPath, [0xFF, 0xD8, 0xFF, 0xD9]);
            return Task.FromResult(new CaptureResult { Preview = "data:image/jpeg;base64,", Width = 4, Height = 3 });
        }

        public Task<string> Place(string imagePath, string name, string label)
        {
            Placed.Add(imagePath + "|" + name + "|" + label);
            // Always answers as if the label were already taken, returning it with " (2)"
            // appended.
            return Task.FromResult(label + " (2)");
        }

        public Task<PickedFile?> PickFile(string purpose) => Task.FromResult(Picked);
        /// <summary>
        /// Always null, as if the user cancelled the folder picker.
        /// </summary>
        public Task<string?> PickFolder(string folderName) => Task.FromResult<string?>(null);
        public void OpenBrowser(string url) => Opened.Add(url);
        public string MediaUrl(string fileName) => "https://media.test/" + fileName;
    }
}
