namespace Arch.Revit;

/// <summary>The add-in's pure rules: no Revit types, so they run anywhere.</summary>
public static class RevitRules
{
    /// <summary>Revit's LanguageType name as one of the languages the panel speaks.</summary>
    public static string LanguageOf(string? name) => name switch
    {
        "Brazilian_Portuguese" => "pt",
        "Spanish" => "es",
        _ => "en",
    };

    /// <summary>The name the server lists for this sign-in.</summary>
    public static string DeviceName(string? revitVersion, string? machine)
    {
        var name = "Revit " + revitVersion + " – " + machine;
        return name.Length > 100 ? name[..100] : name;
    }

    /// <summary>A stable key of an open document: its full path, case-folded, or its title while unsaved.</summary>
    public static string DocumentKey(string? path, string? title)
    {
        if (!string.IsNullOrWhiteSpace(path)) return path.ToLowerInvariant();
        return string.IsNullOrEmpty(title) ? "" : "unsaved:" + title;
    }

    /// <summary>The model's display name.</summary>
    public static string DocumentName(string? path, string? title)
    {
        if (string.IsNullOrEmpty(title)) return Path.GetFileNameWithoutExtension(path ?? "");
        return title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) ? title[..^4] : title;
    }

    /// <summary>The project browser's order: case-insensitive, runs of digits by value.</summary>
    public static IComparer<string> BrowserOrder { get; } = Comparer<string>.Create(Natural);

    static int Natural(string? a, string? b)
    {
        a ??= "";
        b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // Leading zeros don't change the value; a longer run is the larger number.
                var x = a[si..i].TrimStart('0');
                var y = b[sj..j].TrimStart('0');
                int order = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                if (order != 0) return order;
                continue;
            }
            int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
            if (c != 0) return c;
            i++;
            j++;
        }
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>Interior or exterior from what the camera knows; null when it knows neither.</summary>
    public static string? SpaceGuess(bool perspective, bool? inRoom, bool? covered)
    {
        if (!perspective) return "exterior";
        if (inRoom == true || covered == true) return "interior";
        return covered == false ? "exterior" : null;
    }
}
