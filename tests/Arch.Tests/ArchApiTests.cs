/*
 * Tests for ArchApi. The first test drives Request through a Rig whose Answer callback returns one
 * canned reply per call, and checks which ApiError code each kind of failed reply becomes. Fails
 * sets that reply and returns the error thrown by a GET of the office endpoint. The second test
 * sends one real request over loopback to an HttpListener and checks the headers and body that
 * arrive there.
 */
using System.Net;
using System.Text;
using Arch.Core;

namespace Arch.Tests;

public class ArchApiTests
{
    static ApiError Fails(Rig rig, HttpAnswer answer, bool auth = true)
    {
        rig.Answer = _ => answer;
        return Assert.Throws<ApiError>(() => rig.Api.Request("GET", "/api/v1/offices/me", auth: auth));
    }

    [Fact]
    public void Request_MapsEveryKindOfFailure()
    {
        using var rig = new Rig();
        Assert.Equal("network", Fails(rig, Rig.Reply(0, Array.Empty<byte>())).Code);
        Assert.Equal("revoked", Fails(rig, Rig.Reply(401, Rig.Error("unauthenticated"))).Code);

        // Once a token is saved, a 401 also deletes it from the store, which the Load check
        // confirms.
        rig.Store.Save("token");
        Assert.Equal("revoked", Fails(rig, Rig.Reply(401, Rig.Error("unauthenticated"))).Code);
        Assert.Null(rig.Store.Load());

        // For 426, the object form of error passes its message to ServerMessage, and the bare
        // string form gives the same code. A 403 is mapped by the error's reason, not by its code.
        var outdated = Fails(rig, Rig.Reply(426, new Dictionary<string, object?> { ["error"] = new Dictionary<string, object?> { ["code"] = "x", ["message"] = "Update" } }));
        Assert.Equal(("plugin_outdated", 426, "Update"), (outdated.Code, outdated.Status, outdated.ServerMessage));
        Assert.Equal("plugin_outdated", Fails(rig, Rig.Reply(426, new Dictionary<string, object?> { ["error"] = "upgrade_required" })).Code);
        Assert.Equal("internal", Fails(rig, Rig.Reply(302, new Dictionary<string, object?> { ["error"] = "moved" })).Code);
        Assert.Equal("plugin_disabled", Fails(rig, Rig.Reply(403, new Dictionary<string, object?> { ["error"] = new Dictionary<string, object?> { ["code"] = "forbidden", ["reason"] = "plugin_disabled" } })).Code);
        Assert.Equal("busy", Fails(rig, Rig.Reply(503, new Dictionary<string, object?> { ["error"] = "busy" })).Code);
        Assert.Equal(30, Fails(rig, Rig.Reply(429, Rig.Error("limit_reached"), new() { ["Retry-After"] = "30" })).RetryAfter);
        Assert.Equal("internal", Fails(rig, Rig.Reply(302, Rig.Error("moved"))).Code);
        // A body that is not JSON gives internal, even under a 200 status.
        Assert.Equal("internal", Fails(rig, Rig.Reply(500, Encoding.UTF8.GetBytes("<html>"))).Code);
        Assert.Equal("internal", Fails(rig, Rig.Reply(200, Encoding.UTF8.GetBytes("{oops"))).Code);

        // A 204 with no body returns an empty dictionary, not null.
        rig.Answer = _ => Rig.Reply(204, Array.Empty<byte>());
        Assert.Empty(Assert.IsType<Dictionary<string, object?>>(rig.Api.Request("POST", "/api/v1/projects", new Dictionary<string, object?>())));
        // As a URL, //elsewhere.test/x names another host, so Request refuses it before sending
        // anything; Image likewise refuses an API path.
        Assert.Throws<ArgumentException>(() => rig.Api.Request("GET", "//elsewhere.test/x"));
        Assert.Throws<ArgumentException>(() => rig.Api.Image("/api/v1/offices/me"));
    }

    [Fact]
    public async Task Request_GoesOverLoopbackThroughItsOwnHttpClient()
    {
        using var listener = new HttpListener();
        int port = 0;
        // Random.Next's upper bound is exclusive, so ports fall in 20000–59999. A taken port makes
        // Start throw, and up to 20 ports are tried.
        for (int tries = 0; tries < 20 && !listener.IsListening; tries++)
        {
            port = Random.Shared.Next(20000, 60000);
            listener.Prefixes.Clear();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); } catch (HttpListenerException) { }
        }
        string? agent = null, language = null, body = null;
        // Serves exactly one request on a pool thread, so the blocking Request call below can get
        // its answer.
        var served = Task.Run(() =>
        {
            var context = listener.GetContext();
            agent = context.Request.Headers["X-Arch-Plugin"];
            language = context.Request.Headers["Accept-Language"];
            body = new StreamReader(context.Request.InputStream).ReadToEnd();
            byte[] reply = Encoding.UTF8.GetBytes("{\"id\":\"p1\",\"rooms\":[]}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(reply);
            context.Response.Close();
        });
        // The language pt goes out as Accept-Language pt-BR, and the agent string goes out as
        // X-Arch-Plugin.
        var api = new ArchApi(new TokenStore(Path.GetTempPath(), "arch-none.dpapi"), new BaseUrl($"http://127.0.0.1:{port}"), "agent/1", "pt", null);

        var project = api.Request("POST", "/api/v1/projects", new Dictionary<string, object?> { ["client"] = "Casa" }, auth: false);

        // WaitAsync throws TimeoutException if serving takes longer than 10 seconds.
        await served.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("p1", J.Str(project, "id"));
        Assert.Equal(("agent/1", "pt-BR", "{\"client\":\"Casa\"}"), (agent, language, body));
    }
}
