/*
 * Sends every call to the plugin service through Request. Each endpoint method builds a path, a
 * body and optional headers, then calls Request. Request adds the client headers and the stored
 * bearer token, sends through the injected Transport or the default Send, and turns the answer
 * into parsed JSON, raw bytes or an ApiError. Errors pass through Read, which picks the code, and
 * Fail, which reads Retry-After and logs the request id. Send never throws: any exception becomes
 * status 0, which Read maps to "network".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Arch.Core
{
    public sealed class ArchApi
    {
        /// <summary>
        /// Both are in seconds. UploadTimeout is used only by Upload.
        /// </summary>
        public const int Timeout = 60, UploadTimeout = 180;
        public static readonly string[] Passing = { "busy", "unavailable", "limit_reached", "network", "internal" };
        public BaseUrl Base { get; }
        public string UserAgent { get; }
        public string Language { get; }
        private readonly TokenStore store;
        private readonly Transport send;
        private readonly Action<string> log;
        public ArchApi(TokenStore store, BaseUrl baseUrl, string userAgent, string language, Action<string> log, Transport send = null)
        {
            this.store = store; Base = baseUrl; UserAgent = userAgent; Language = language;
            // The default log does nothing, so callers may pass null. Tests can pass their own
            // Transport instead of the real Send.
            this.log = log ?? (_ => { }); this.send = send ?? Send;
        }
        /// <summary>
        /// Redirects are not followed, so a 3xx answer reaches Read, which turns it into
        /// "internal". The client timeout is infinite because each call cancels itself through its
        /// own CancellationTokenSource.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private static HttpAnswer Send(string method, string url, byte[] body, IDictionary<string, string> headers, int timeoutSeconds)
        {
            // Any exception, including the timeout firing, is caught below and comes back as
            // status 0 with an empty body and no headers.
            try
            {
                // SendAsync buffers the whole response by default, so this token bounds the body
                // download as well as the headers.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
                using (var req = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    // Content-Type belongs on the content headers, so it is attached only when
                    // there is a body, and the loop below skips it.
                    if (body != null) { req.Content = new ByteArrayContent(body); if (headers.TryGetValue("Content-Type", out var type)) req.Content.Headers.TryAddWithoutValidation("Content-Type", type); }
                    foreach (var pair in headers.Where(h => h.Key != "Content-Type"))
                        req.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                    using (var response = Http.SendAsync(req, cts.Token).GetAwaiter().GetResult())
                    {
                        byte[] data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        // The dictionary is case-insensitive so that "Retry-After" and
                        // "X-Request-Id" are found whatever casing the server uses. Multi-valued
                        // headers are joined with commas, and a content header replaces a response
                        // header of the same name.
                        var got = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var pair in response.Headers.Concat(response.Content.Headers))
                            got[pair.Key] = string.Join(",", pair.Value);
                        return new HttpAnswer { Status = (int)response.StatusCode, Body = data, Headers = got };
                    }
                }
            }
            catch (Exception) { return new HttpAnswer { Status = 0, Body = new byte[0], Headers = new Dictionary<string, string>() }; }
        }
        // The single network gateway: bearer, client headers
        // and revoked-token deletion only for the token that was sent.
        public object Request(string method, string path, object json = null, byte[] raw = null, bool auth = true, bool binary = false, IDictionary<string, string> headers = null, int timeout = Timeout)
        {
            // The path is joined directly onto Base.Value. Without a leading slash, a path such as
            // "api" would merge into the host name.
            if (path == null || !path.StartsWith("/") || path.StartsWith("//")) throw new ArgumentException("Invalid path");
            // The caller's headers are copied first, so X-Arch-Plugin and Accept-Language always
            // overwrite theirs. "pt" maps to "pt-BR", "es" to "es", and anything else, including
            // null, to "en".
            var h = new Dictionary<string, string>(headers ?? new Dictionary<string, string>())
            {
                ["X-Arch-Plugin"] = UserAgent,
                ["Accept-Language"] = Language == "pt" ? "pt-BR" : Language == "es" ? "es" : "en",
            };
            // The token that was actually sent is kept for the 401 check below. An empty or null
            // token sends no Authorization header and replaces none the caller gave.
            string sent = auth ? store.Load() : null;
            if (!string.IsNullOrEmpty(sent)) h["Authorization"] = "Bearer " + sent;
            byte[] content = raw;
            // If both json and raw are given, the JSON body wins and raw is dropped.
            if (json != null) { content = Encoding.UTF8.GetBytes(Json.Write(json)); h["Content-Type"] = "application/json"; }
            var answer = send(method, Base.Value + path, content, h, timeout);
            // This branch runs only when a token went out. A 401 on a call without a token falls
            // through to Read instead.
            if (answer.Status == 401 && auth && !string.IsNullOrEmpty(sent))
            {
                // The store is cleared only if it still holds the sent token, so a token saved
                // meanwhile by another login survives.
                if (store.Load() == sent) store.Clear();
                throw Fail(new ApiError("revoked", 401), answer.Headers);
            }
            if (answer.Status >= 200 && answer.Status < 300)
            {
                // Only a GET returns raw bytes; a binary POST is still parsed as JSON. An empty
                // success body becomes an empty dictionary, and an unparseable one becomes
                // "internal" with the real status.
                if (binary && method == "GET") return answer.Body;
                try
                {
                    return answer.Body == null || answer.Body.Length == 0 ? new Dictionary<string, object>() : Json.Parse(Encoding.UTF8.GetString(answer.Body));
                }
                catch (FormatException) { throw Fail(new ApiError("internal", answer.Status), answer.Headers); }
            }
            throw Fail(Read(answer.Status, answer.Body, auth), answer.Headers);
        }
        /// <summary>
        /// Chooses the error code. Status 0 gives "network", and 401 with auth requested but no
        /// token sent gives "revoked". A body of {"error":"busy"} gives code "busy". An object
        /// under "error" supplies code, reason and message. Status 426 or reason "plugin_outdated"
        /// forces "plugin_outdated", reason "plugin_disabled" forces "plugin_disabled", and 3xx
        /// gives "internal". A body that is not JSON leaves code "internal".
        /// </summary>
        private ApiError Read(int status, byte[] data, bool auth)
        {
            if (status == 0) return new ApiError("network", 0);
            if (status == 401 && auth) return new ApiError("revoked", 401);
            object payload = null;
            try { payload = J.Get(Json.Parse(Encoding.UTF8.GetString(data ?? new byte[0])), "error"); }
            catch (FormatException) { }
            var obj = payload as Dictionary<string, object> ?? new Dictionary<string, object>();
            string code = payload as string ?? J.Str(obj, "code") ?? "internal";
            string reason = J.Str(obj, "reason");
            if (status == 426 || reason == "plugin_outdated") code = "plugin_outdated";
            else if (reason == "plugin_disabled") code = "plugin_disabled";
            else if (status >= 300 && status < 400) code = "internal";
            return new ApiError(code, status, reason, J.Str(obj, "message"), obj);
        }
        /// <summary>
        /// Only whole seconds in Retry-After are read; a negative value is clamped to 0, and the
        /// HTTP-date form fails int.TryParse and is ignored. The logged id is cut to its first 80
        /// characters.
        /// </summary>
        private ApiError Fail(ApiError error, Dictionary<string, string> headers)
        {
            headers = headers ?? new Dictionary<string, string>();
            if (headers.TryGetValue("Retry-After", out var value) && int.TryParse(value, out int seconds))
                error.RetryAfter = Math.Max(0, seconds);
            // Request-Id is the support correlation key.
            headers.TryGetValue("X-Request-Id", out var raw);
            var id = raw ?? "";
            log("Arch: " + error.Code + " request_id=" + (id.Length > 80 ? id.Substring(0, 80) : id));
            return error;
        }
        public void Log(string line) { log(line); }
        /// <summary>
        /// Escaping keeps each id in one path segment, so "a/b" becomes "a%2Fb". A null id becomes
        /// "".
        /// </summary>
        private static string Id(string value) { return Uri.EscapeDataString(value ?? ""); }
        /// <summary>
        /// The caller's key is sent as Idempotency-Key; NewKey produces a fresh one.
        /// </summary>
        private static Dictionary<string, string> Key(string key) { return new Dictionary<string, string> { ["Idempotency-Key"] = key }; }
        public object Config(string program)
        {
            // Config is fetched without a token and with no-cache.
            return Request("GET", "/api/v1/plugin/config?client=" + program, null, null, false, false, new Dictionary<string, string> { ["Cache-Control"] = "no-cache" }, Timeout);
        }
        public object DeviceStart(string name, string client = "revit")
        {
            // The device endpoints run before any token exists, so they send auth false.
            return Request("POST", "/api/v1/device/start", new Dictionary<string, object> { ["name"] = name, ["client"] = client }, null, false, false, null, Timeout);
        }
        public object DeviceToken(string deviceCode)
        {
            return Request("POST", "/api/v1/device/token", new Dictionary<string, object> { ["deviceCode"] = deviceCode }, null, false, false, null, Timeout);
        }
        public object Logout(string token)
        {
            // With auth false, the stored token is not attached and a 401 here does not clear the
            // store. The token to revoke is passed in explicitly.
            return Request("DELETE", "/api/v1/device/tokens/current", null, null, false, false, new Dictionary<string, string> { ["Authorization"] = "Bearer " + token }, Timeout);
        }
        public object Office() { return Request("GET", "/api/v1/offices/me", null, null, true, false, null, Timeout); }
        public object CreateProject(string name, string room, string key)
        {
            return Request("POST", "/api/v1/projects", new Dictionary<string, object> { ["client"] = name, ["rooms"] = new List<object> { room } }, null, true, false, Key(key), Timeout);
        }
        public object Project(string id) { return Request("GET", "/api/v1/projects/" + Id(id), null, null, true, false, null, Timeout); }
        public object CreateRoom(string id, string room, string key)
        {
            return Request("POST", "/api/v1/projects/" + Id(id) + "/rooms", new Dictionary<string, object> { ["name"] = room }, null, true, false, Key(key), Timeout);
        }
        public object Upload(string id, string room, byte[] png, string filename, string key)
        {
            // The PNG goes as the raw body, and the Content-Type given here is moved onto the
            // content by Send. This is the only call that uses the longer upload timeout.
            var h = Key(key); h["Content-Type"] = "image/png"; h["x-filename"] = filename;
            return Request("POST", "/api/v1/projects/" + Id(id) + "/rooms/" + Id(room) + "/images", null, png, true, false, h, UploadTimeout);
        }
        public object Generate(string id, string image, Dictionary<string, object> choices, string key)
        {
            return Request("POST", "/api/v1/projects/" + Id(id) + "/images/" + Id(image) + "/generations", choices, null, true, false, Key(key), Timeout);
        }
        public byte[] Image(string path)
        {
            // Only paths under /files/ are accepted. Because the call is a binary GET, Request
            // returns the body bytes and the cast holds.
            if (path == null || !path.StartsWith("/files/") || path.StartsWith("//")) throw new ArgumentException("Invalid image path");
            return (byte[])Request("GET", path, null, null, true, true, null);
        }
        public static string NewKey() { return Guid.NewGuid().ToString(); }
    }
}
