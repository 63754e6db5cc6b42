using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Arch.Core;

/// <summary>
/// The pure rules the bridge applies to what the panel sends: routes, paths, keys, refs and the
/// names of files and views.
/// </summary>
public static class PanelRules
{
    /// <summary>The largest file sent in one request; anything larger goes in chunks.</summary>
    public const long SingleUploadMax = 32L * 1024 * 1024;

    private const string Id = "[A-Za-z0-9_-]+";

    private static Regex Exact(string pattern) => new(@"\A" + pattern + @"\z", RegexOptions.CultureInvariant);

    /// <summary>The panel's routes and no others.</summary>
    private static readonly (string Method, Regex Path)[] Routes =
    [
        ("GET", Exact("/api/v1/plugin/config")),
        ("POST", Exact("/api/v1/device/start")),
        ("POST", Exact("/api/v1/device/token")),
        ("DELETE", Exact("/api/v1/device/tokens/current")),
        ("GET", Exact("/api/v1/offices/me")),
        ("POST", Exact("/api/v1/projects")),
        ("GET", Exact("/api/v1/projects/" + Id)),
        ("POST", Exact("/api/v1/projects/" + Id + "/rooms")),
        ("POST", Exact("/api/v1/projects/" + Id + "/rooms/" + Id + "/images")),
        ("POST", Exact("/api/v1/projects/" + Id + "/images/" + Id + "/generations")),
        ("GET", Exact("/files(/[A-Za-z0-9_.-]+)+")),
    ];

    private static readonly HashSet<string> PublicRoutes =
        ["/api/v1/plugin/config", "/api/v1/device/start", "/api/v1/device/token"];

    private const string RefPattern = "(cap|anim|dl)-[0-9a-f]{32}";
    private static readonly Regex Ref = new(RefPattern, RegexOptions.CultureInvariant);
    private static readonly Regex WholeRef = Exact(RefPattern);
    private static readonly Regex Key = Exact("[A-Za-z0-9_-]{1,100}");
    private static readonly Regex Reserved = new(@"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Hash(string text, int length)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""));
        return Convert.ToHexString(digest).ToLowerInvariant()[..Math.Min(length, 64)];
    }

    public static bool SafeRef(string? fileRef) => fileRef != null && WholeRef.IsMatch(fileRef);

    public static IEnumerable<string> RefsIn(string? text) =>
        text == null ? [] : Ref.Matches(text).Select(m => m.Value);

    public static bool Allowed(string method, string? path)
    {
        if (path == null) return false;
        string bare = path.Split('?')[0];
        if (bare.Split('/').Any(s => s is "." or "..")) return false;
        return Routes.Any(r => r.Method == method && r.Path.IsMatch(bare));
    }

    public static bool Public(string bare) => PublicRoutes.Contains(bare);

    public static bool SafePath(string? path)
    {
        if (path == null || path.Length > 2000 || !path.StartsWith('/') || path.StartsWith("//")) return false;
        if (path.Any(c => c <= ' ' || c > '~' || c == '\\' || c == '#')) return false;
        return path.Split('?')[0].Split('/').Skip(1).All(s => s is not ("" or "." or ".."));
    }

    public static bool SafeKey(string? key) => key != null && Key.IsMatch(key);

    /// <summary>A name Revit accepts for a view.</summary>
    public static string ViewName(string? label)
    {
        string name = new string((label ?? "").Where(c => "\\:{}[]|;<>?~`".IndexOf(c) < 0).ToArray()).Trim();
        return name.Length == 0 ? "Arch" : name;
    }

    /// <summary>A Windows file name from the panel's text, the same on every OS.</summary>
    public static string SafeName(string? name, string fallback, int max)
    {
        string safe = new string((name ?? "").Where(c => c >= ' ' && "<>:\"/\\|?*".IndexOf(c) < 0).ToArray()).Trim(' ', '.');
        if (safe.Length > max) safe = safe[..max].TrimEnd(' ', '.');
        return safe.Length == 0 || Reserved.IsMatch(safe) ? fallback : safe;
    }

    public static string SaveName(string? name, string ext)
    {
        string stem = name ?? "";
        if (ext.Length > 0 && stem.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) stem = stem[..^ext.Length];
        return SafeName(stem, "Arch", 150) + ext;
    }

    /// <summary>folder/name when free, else "stem (2).ext", "stem (3).ext", …</summary>
    public static string Unique(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        for (int n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, stem + " (" + n + ")" + ext);
        return path;
    }

    private static readonly Dictionary<string, string> VideoTypes = new()
    {
        [".avi"] = "video/x-msvideo",
        [".mp4"] = "video/mp4",
        [".mov"] = "video/quicktime",
    };

    public static bool UploadType(string? type) =>
        type is "image/jpeg" or "image/png" or "image/webp" || VideoTypes.ContainsValue(type ?? "");

    public static string? VideoType(string? path) =>
        VideoTypes.TryGetValue((Path.GetExtension(path ?? "") ?? "").ToLowerInvariant(), out string? type) ? type : null;

    /// <summary>The duration the file's own header gives, in milliseconds; 0 when it can't be read.</summary>
    public static double VideoDurationMs(string? path)
    {
        try
        {
            using var stream = new FileStream(path!, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream);
            byte[] head = reader.ReadBytes(12);
            if (head.Length == 12 && Encoding.ASCII.GetString(head, 0, 4) == "RIFF" && Encoding.ASCII.GetString(head, 8, 4) == "AVI ")
                return AviDuration(reader);
            // MP4 and MOV: moov, then its mvhd.
            long[]? moov = Box(reader, 0, stream.Length, "moov");
            long[]? mvhd = moov == null ? null : Box(reader, moov[0], moov[1], "mvhd");
            if (mvhd == null) return 0;
            stream.Position = mvhd[0];
            int version = reader.ReadByte();
            stream.Position += 3 + (version == 1 ? 16 : 8);
            uint scale = BigEndian(reader.ReadBytes(4));
            ulong duration = version == 1 ? BigEndian64(reader) : BigEndian(reader.ReadBytes(4));
            return scale == 0 ? 0 : duration * 1000.0 / scale;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>AVI's main header: microseconds per frame times total frames.</summary>
    private static double AviDuration(BinaryReader reader)
    {
        byte[] data = reader.ReadBytes(64 * 1024);
        int at = Encoding.ASCII.GetString(data).IndexOf("avih", StringComparison.Ordinal);
        if (at < 0 || at + 28 > data.Length) return 0;
        return (double)BitConverter.ToUInt32(data, at + 8) * BitConverter.ToUInt32(data, at + 24) / 1000.0;
    }

    /// <summary>The payload start and end of the first box of that type between start and end.</summary>
    private static long[]? Box(BinaryReader reader, long start, long end, string type)
    {
        for (long at = start; at + 8 <= end;)
        {
            reader.BaseStream.Position = at;
            long size = BigEndian(reader.ReadBytes(4));
            string name = Encoding.ASCII.GetString(reader.ReadBytes(4));
            long header = 8;
            if (size == 1) { size = (long)BigEndian64(reader); header = 16; }
            else if (size == 0) size = end - at;
            if (size < header) return null;
            if (name == type) return [at + header, Math.Min(end, at + size)];
            at += size;
        }
        return null;
    }

    private static ulong BigEndian64(BinaryReader reader) => ((ulong)BigEndian(reader.ReadBytes(4)) << 32) | BigEndian(reader.ReadBytes(4));

    private static uint BigEndian(byte[] b) =>
        b.Length < 4 ? throw new EndOfStreamException() : (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
}
