/*
 * Checks the pure rule helpers the panel bridge and the Revit side rely on. Covered are version
 * ordering, base URL checks, the JSON reader and writer, panel route and path filters, reference
 * and file-name cleaning, video type and duration reading, Revit naming and view ordering,
 * localized strings and the focus watcher. Each test calls the static rules directly with crafted
 * input; tests that need files build them in their own temporary folder and delete it at the end.
 */
using System.Buffers.Binary;
using Arch.Core;
using Arch.Revit;
using Arch.UI;

namespace Arch.Tests;

public class RulesTests
{
    [Fact]
    public void ArchVersion_OrdersBySemVer()
    {
        // Numeric parts compare by value, so 1 sorts before 10, and a release ranks above its own
        // pre-release.
        Assert.Equal(-1, ArchVersion.Compare("2.1.0", "2.10.0"));
        Assert.Equal(1, ArchVersion.Compare("1.0.0", "1.0.0-rc.1"));
        // A numeric pre-release identifier ranks below an alphanumeric one, and when one list is a
        // prefix of the other, the shorter list ranks lower.
        Assert.Equal(-1, ArchVersion.Compare("1.0.0-alpha.1", "1.0.0-alpha.beta"));
        Assert.Equal(-1, ArchVersion.Compare("1.0.0-alpha", "1.0.0-alpha.1"));
        // Leading space and build metadata after "+" do not affect the order; a "v" prefix makes
        // the text unparseable, so Compare gives null.
        Assert.Equal(0, ArchVersion.Compare(" 1.0.0+a", "1.0.0+b"));
        Assert.Null(ArchVersion.Compare("v1.0.0", "1.0.0"));
        // With the candidate as second argument, these pin the built-in Version at or above 2.1.0
        // and below 2.1.1; a leading zero makes "01.0.0" invalid, never newer.
        Assert.True(ArchVersion.Newer(ArchVersion.Version, "2.1.1"));
        Assert.False(ArchVersion.Newer(ArchVersion.Version, "2.1.0"));
        Assert.False(ArchVersion.Newer(ArchVersion.Version, "01.0.0"));
    }

    [Fact]
    public void BaseUrl_AcceptsTheServiceAndLocalBasesOnly()
    {
        // The trailing slash is trimmed from the stored value.
        Assert.Equal("https://eu.melrolio.ai/v1", new BaseUrl("https://eu.melrolio.ai/v1/").Value);
        Assert.True(new BaseUrl("http://localhost:5080").IsLocal);
        var warned = new List<string>();
        // A lookalike host, plain http to the service, a dotted path, user info, and http to a
        // non-loopback address each fall back to Default and log one warning, giving five.
        foreach (var bad in new[] { "https://evilmelrolio.ai", "http://arch.melrolio.ai", "https://arch.melrolio.ai/a.b", "https://u@arch.melrolio.ai", "http://10.0.0.1:80" })
            Assert.Equal(BaseUrl.Default, new BaseUrl(bad, warned.Add).Value);
        Assert.Equal(5, warned.Count);
        Assert.Equal(BaseUrl.Default, new BaseUrl(null, warned.Add).Value);

        var production = new BaseUrl();
        // A default base opens service pages only; loopback pages open only when the base is
        // itself local, and URLs with user info are refused.
        Assert.True(production.IsOpenable("https://arch.melrolio.ai/pricing"));
        Assert.False(production.IsOpenable("http://127.0.0.1:5080/device"));
        Assert.True(new BaseUrl("http://127.0.0.1:5080").IsOpenable("http://127.0.0.1:5080/device"));
        Assert.False(production.IsOpenable("https://x@melrolio.ai/"));
    }

    [Fact]
    public void Json_RefusesBadText_AndRoundTrips()
    {
        // Each text is rejected for one reason: empty, unclosed, trailing comma, trailing text,
        // leading zero, unknown escape, partial literal, unquoted key, raw newline in a string.
        foreach (var bad in new[] { "", "{", "[1,]", "{\"a\":1}x", "01", "\"\\x\"", "tru", "{a:1}", "\"a\nb\"" })
            Assert.Throws<FormatException>(() => Json.Parse(bad));

        // Escapes are decoded, with the surrogate pair joined into one character, and -1.5e2 is
        // read as the number -150.
        var value = J.Obj(Json.Parse(" {\"s\":\"q\\\"\\\\\\/\\n\\u00e9\\ud83d\\ude00\",\"n\":-1.5e2,\"i\":3,\"t\":true,\"z\":null,\"l\":[{},[]]} "))!;
        Assert.Equal("q\"\\/\né😀", J.Str(value, "s"));
        Assert.Equal(-150.0, J.Num(value, "n"));
        Assert.True(J.Bool(value, "t"));
        Assert.Null(J.Get(value, "z"));
        Assert.Equal(2, J.List(value, "l").Count);
        // The typed getters give an empty list or null when the value has another type, rather
        // than throwing.
        Assert.Empty(J.List(value, "s"));
        Assert.Null(J.Str(value, "n"));
        // The writer escapes quote, backslash and newline but leaves "/" and non-ASCII text as
        // they are, and writes -150.0 without a fraction.
        Assert.Equal("{\"s\":\"q\\\"\\\\/\\né😀\",\"n\":-150,\"i\":3,\"t\":true,\"z\":null,\"l\":[{},[]]}", Json.Write(value));
        Assert.Equal("[1,2.5,\"\\u0001\"]", Json.Write(new object[] { 1L, 2.5, "\u0001" }));
    }

    [Fact]
    public void PanelRules_AllowOnlyThePanelsRoutesAndSafePaths()
    {
        // Ids may hold letters, digits, "_" and "-" but no dot; file paths may hold dots, but not
        // ".." or an empty name; room upload routes are refused.
        Assert.True(PanelRules.Allowed("GET", "/api/v1/plugin/config?client=revit"));
        Assert.True(PanelRules.Allowed("POST", "/api/v1/projects/p_1/images/i-2/generations"));
        Assert.True(PanelRules.Allowed("GET", "/files/a/b.c.png"));
        Assert.False(PanelRules.Allowed("GET", "/files/a/../b.png"));
        Assert.False(PanelRules.Allowed("GET", "/files/"));
        Assert.False(PanelRules.Allowed("POST", "/api/v1/projects/p1/rooms/r1/uploads"));
        Assert.False(PanelRules.Allowed("GET", "/api/v1/projects/p.1"));
        Assert.True(PanelRules.Public("/api/v1/device/token"));
        Assert.False(PanelRules.Public("/api/v1/offices/me"));

        // A "/" inside the query is allowed. Refused are null, a missing leading slash, empty or
        // "." segments, a trailing slash, a space, a backslash, "#", non-ASCII and a
        // 2001-character path.
        Assert.True(PanelRules.SafePath("/api/v1/projects?x=a/b"));
        foreach (var bad in new[] { null, "api", "//x", "/a//b", "/a/./b", "/a/", "/a b", "/a\\b", "/a#b", "/é", "/" + new string('a', 2000) })
            Assert.False(PanelRules.SafePath(bad), bad);
        // GUID text passes; empty keys and keys of 101 characters fail.
        Assert.True(PanelRules.SafeKey(Guid.NewGuid().ToString()));
        Assert.False(PanelRules.SafeKey(new string('a', 101)));
        Assert.False(PanelRules.SafeKey(""));
    }

    [Fact]
    public void PanelRules_HashRefsAndNames()
    {
        // Hash gives the leading hex characters of a digest, cut to the length asked for.
        Assert.Equal("ba7816bf", PanelRules.Hash("abc", 8));
        string cap = "cap-" + new string('0', 32), dl = "dl-" + new string('f', 32);
        // A ref is a lowercase prefix and 32 hex characters; uppercase or any extra leading
        // character fails.
        Assert.True(PanelRules.SafeRef(cap));
        Assert.False(PanelRules.SafeRef(cap.ToUpperInvariant()));
        Assert.False(PanelRules.SafeRef("x" + cap));
        // Refs are collected from the JSON text in order of appearance, including those nested in
        // arrays.
        Assert.Equal([cap, dl], PanelRules.RefsIn("{\"a\":\"" + cap + "\",\"b\":[\"" + dl + "\"]}"));
        Assert.Empty(PanelRules.RefsIn(null));

        // Colons, braces and question marks are dropped and spaces trimmed; a name left empty
        // becomes "Arch".
        Assert.Equal("Arch 3D", PanelRules.ViewName(" Arch: {3D}? "));
        Assert.Equal("Arch", PanelRules.ViewName("[]"));
        Assert.Equal("ab c", PanelRules.SafeName(" .a<b>\u0001 c.. ", "x", 10));
        // Cut to 4 characters "abc." first, then the trailing dot is trimmed, giving "abc".
        Assert.Equal("abc", PanelRules.SafeName("abc.def", "x", 4));
        // A reserved device name or a name with nothing valid left falls back to the given
        // default.
        Assert.Equal("x", PanelRules.SafeName("com1.txt", "x", 10));
        Assert.Equal("x", PanelRules.SafeName("?*", "x", 10));
        // The base name is kept and the extension is replaced by the one given; no name gives
        // "Arch" plus the extension.
        Assert.Equal("Sala.PNG", PanelRules.SaveName("Sala.png", ".PNG"));
        Assert.Equal("Arch.jpg", PanelRules.SaveName(null, ".jpg"));

        string folder = Path.Combine(Path.GetTempPath(), "arch-unique-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a.png"), "");
        File.WriteAllText(Path.Combine(folder, "a (2).png"), "");
        // With a.png and a (2).png taken, counting moves on to 3; a free name comes back
        // unchanged.
        Assert.Equal(Path.Combine(folder, "a (3).png"), PanelRules.Unique(folder, "a.png"));
        Assert.Equal(Path.Combine(folder, "b.png"), PanelRules.Unique(folder, "b.png"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void PanelRules_KnowVideoTypesAndReadDurationsFromTheHeader()
    {
        // The type comes from the extension, ignoring case; an unknown extension gives null.
        Assert.Equal("video/quicktime", PanelRules.VideoType("C:\\w\\Walk.MOV"));
        Assert.Null(PanelRules.VideoType("walk.mkv"));
        Assert.True(PanelRules.UploadType("video/x-msvideo"));
        Assert.False(PanelRules.UploadType("image/gif"));

        string folder = Path.Combine(Path.GetTempPath(), "arch-video-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string Write(string name, byte[] data) { string p = Path.Combine(folder, name); File.WriteAllBytes(p, data); return p; }

        // AVI: 40,000 µs a frame, 250 frames.
        var avi = new byte[88];
        "RIFF\0\0\0\0AVI LIST\0\0\0\0hdrlavih"u8.ToArray().CopyTo(avi, 0);
        // The microseconds per frame go at offset 32 and the frame count at 48: 40,000 µs × 250
        // frames = 10 s, or 10000 ms.
        BinaryPrimitives.WriteUInt32LittleEndian(avi.AsSpan(32), 40000);
        BinaryPrimitives.WriteUInt32LittleEndian(avi.AsSpan(48), 250);
        Assert.Equal(10000, PanelRules.VideoDurationMs(Write("a.avi", avi)));

        // MP4: ftyp, then moov holding mvhd; version 0 (32-bit) and 1 (64-bit) fields.
        byte[] Mp4(int version)
        {
            // Version 1 widens the creation time, modification time and duration to 64 bits:
            // 8+8+4+8 = 28 bytes of fields, against 4×4 = 16 for version 0.
            int fields = version == 1 ? 28 : 16;
            var data = new byte[16 + 8 + 8 + 4 + fields];
            // The ftyp box spans 16 bytes; moov and mvhd then each cover the rest of the file.
            BinaryPrimitives.WriteUInt32BigEndian(data, 16);
            "ftypisom"u8.CopyTo(data.AsSpan(4));
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(16), (uint)(data.Length - 16));
            "moov"u8.CopyTo(data.AsSpan(20));
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(24), (uint)(data.Length - 24));
            "mvhd"u8.CopyTo(data.AsSpan(28));
            // The version byte sits right after the mvhd header, so the time fields start at 36.
            data[32] = (byte)version;
            // The time scale follows the two time fields, and the duration follows the time scale:
            // 1500 / 600 = 2.5 s, or 2500 ms.
            int at = 36 + (version == 1 ? 16 : 8);
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(at), 600);
            if (version == 1) BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(at + 4), 1500);
            else BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(at + 4), 1500);
            return data;
        }
        Assert.Equal(2500, PanelRules.VideoDurationMs(Write("v0.mp4", Mp4(0))));
        // A ".mov" name is read with the same box layout.
        Assert.Equal(2500, PanelRules.VideoDurationMs(Write("v1.mov", Mp4(1))));
        // Cut to 40 bytes, the time scale at 44 is missing, so the duration reads as 0, as it does
        // for a missing file.
        Assert.Equal(0, PanelRules.VideoDurationMs(Write("cut.mp4", Mp4(0)[..40])));
        Assert.Equal(0, PanelRules.VideoDurationMs(Path.Combine(folder, "missing.mp4")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RevitRules_NameKeyOrderAndGuess()
    {
        // Brazilian Portuguese and Spanish map to their codes; any other language falls back to
        // "en".
        Assert.Equal(("pt", "es", "en"), (RevitRules.LanguageOf("Brazilian_Portuguese"), RevitRules.LanguageOf("Spanish"), RevitRules.LanguageOf("German")));
        Assert.Equal("Revit 2025 – PC", RevitRules.DeviceName("2025", "PC"));
        // Device names are cut to 100 characters.
        Assert.Equal(100, RevitRules.DeviceName("2025", new string('m', 200)).Length);
        // A saved model is keyed by its lowercased path, and an unsaved one by "unsaved:" and its
        // title; both empty give an empty key.
        Assert.Equal("c:\\a\\house.rvt", RevitRules.DocumentKey("C:\\A\\House.rvt", "House"));
        Assert.Equal("unsaved:Project1", RevitRules.DocumentKey(null, "Project1"));
        Assert.Equal("", RevitRules.DocumentKey("", ""));
        // Both cases give the file name without its extension, whatever the case of the title.
        Assert.Equal("House", RevitRules.DocumentName("C:\\A\\House.rvt", "House.RVT"));
        Assert.Equal("House", RevitRules.DocumentName("/a/House.rvt", ""));
        // Letters compare without case and digits by value, so 2 precedes 10; "010b" equals 10 in
        // value and follows it because of its suffix.
        Assert.Equal(["3d 2", "3D 10", "3D 010b", "Axo"], new[] { "Axo", "3D 10", "3D 010b", "3d 2" }.Order(RevitRules.BrowserOrder));

        // A false first argument gives "exterior". Otherwise a known third argument decides (true
        // gives interior, false gives exterior), and when it is null a true second argument gives
        // interior and a false one gives null.
        Assert.Equal("exterior", RevitRules.SpaceGuess(false, true, true));
        Assert.Equal("interior", RevitRules.SpaceGuess(true, true, null));
        Assert.Equal("interior", RevitRules.SpaceGuess(true, false, true));
        Assert.Equal("exterior", RevitRules.SpaceGuess(true, null, false));
        Assert.Null(RevitRules.SpaceGuess(true, false, null));
    }

    [Fact]
    public void Strings_FallBackAndFillPlaceholders()
    {
        Assert.Equal("Arquivo muito grande", new Strings("pt")["tooBigTitle"]);
        // An unknown language uses the English text, and a missing key returns the key itself.
        Assert.Equal(new Strings("en")["pickTitle"], new Strings("de")["pickTitle"]);
        Assert.Equal("missingKey", new Strings("es")["missingKey"]);
        // Get fills the named size placeholder with 300.
        Assert.Equal("Este video tiene 300 MiB. El límite es 256 MiB.", new Strings("es").Get("tooBigLead", ("size", 300)));
    }

    [Fact]
    public void FocusWatch_ReportsOnlyAReturnFromAnotherProgram()
    {
        var fronts = new Queue<bool>([true, false, false, true, true, false, true]);
        var watch = new FocusWatch(fronts.Dequeue);
        // Check is true only when the program is in front after having been away on the previous
        // check: indexes 3 and 6; the opening true and the repeated true at index 4 report false.
        Assert.Equal([false, false, false, true, false, false, true], Enumerable.Range(0, 7).Select(_ => watch.Check()));
    }
}
