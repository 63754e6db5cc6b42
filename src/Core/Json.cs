using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Arch.Core;

/// <summary>
/// JSON text to and from plain values: objects are <c>Dictionary&lt;string, object?&gt;</c>, arrays
/// <c>List&lt;object?&gt;</c>, numbers double. Bad text is a <see cref="FormatException"/>.
/// </summary>
public static class Json
{
    public static object? Parse(string text)
    {
        var reader = new Reader(text ?? "");
        object? value = reader.Value();
        reader.Space();
        if (reader.At < reader.Text.Length) throw new FormatException("Trailing text at " + reader.At);
        return value;
    }

    public static string Write(object? value)
    {
        var sb = new StringBuilder();
        Write(sb, value);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, object? value)
    {
        switch (value)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case string s: Quote(sb, s); break;
            case int or long or short or byte or uint or ulong:
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
            case double or float or decimal:
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // JSON has no NaN or infinity.
                if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("null");
                else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                break;
            case IDictionary map:
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry pair in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, Convert.ToString(pair.Key, CultureInfo.InvariantCulture) ?? "");
                    sb.Append(':');
                    Write(sb, pair.Value);
                }
                sb.Append('}');
                break;
            case IEnumerable list:
                sb.Append('[');
                bool head = true;
                foreach (object? item in list)
                {
                    if (!head) sb.Append(',');
                    head = false;
                    Write(sb, item);
                }
                sb.Append(']');
                break;
            default: Quote(sb, Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""); break;
        }
    }

    private static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    // Control characters and the JavaScript line separators are escaped.
                    if (c < ' ' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    private sealed class Reader(string text)
    {
        public readonly string Text = text;
        public int At;

        private FormatException Bad() => new("Invalid JSON at " + At);

        public void Space()
        {
            while (At < Text.Length && Text[At] is ' ' or '\t' or '\n' or '\r') At++;
        }

        public object? Value()
        {
            Space();
            if (At >= Text.Length) throw Bad();
            char c = Text[At];
            if (c == '{') return Object();
            if (c == '[') return Array();
            if (c == '"') return String();
            if (c == '-' || c is >= '0' and <= '9') return Number();
            if (Word("true")) return true;
            if (Word("false")) return false;
            if (Word("null")) return null;
            throw Bad();
        }

        private bool Word(string word)
        {
            if (string.CompareOrdinal(Text, At, word, 0, word.Length) != 0) return false;
            At += word.Length;
            return true;
        }

        private Dictionary<string, object?> Object()
        {
            var map = new Dictionary<string, object?>(StringComparer.Ordinal);
            At++;
            Space();
            if (At < Text.Length && Text[At] == '}') { At++; return map; }
            while (true)
            {
                Space();
                if (At >= Text.Length || Text[At] != '"') throw Bad();
                string key = String();
                Space();
                if (At >= Text.Length || Text[At] != ':') throw Bad();
                At++;
                map[key] = Value();
                Space();
                if (At >= Text.Length) throw Bad();
                if (Text[At++] == '}') return map;
                if (Text[At - 1] != ',') throw Bad();
            }
        }

        private List<object?> Array()
        {
            var list = new List<object?>();
            At++;
            Space();
            if (At < Text.Length && Text[At] == ']') { At++; return list; }
            while (true)
            {
                list.Add(Value());
                Space();
                if (At >= Text.Length) throw Bad();
                if (Text[At++] == ']') return list;
                if (Text[At - 1] != ',') throw Bad();
            }
        }

        private string String()
        {
            var sb = new StringBuilder();
            At++;
            while (true)
            {
                if (At >= Text.Length) throw Bad();
                char c = Text[At++];
                if (c == '"') return sb.ToString();
                if (c < ' ') throw Bad();
                if (c != '\\') { sb.Append(c); continue; }
                if (At >= Text.Length) throw Bad();
                char e = Text[At++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        // Surrogate pairs arrive as two escapes, each appended as its own char.
                        if (At + 4 > Text.Length || !int.TryParse(Text.AsSpan(At, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code)) throw Bad();
                        sb.Append((char)code);
                        At += 4;
                        break;
                    default: throw Bad();
                }
            }
        }

        private double Number()
        {
            int start = At;
            if (Text[At] == '-') At++;
            if (At < Text.Length && Text[At] == '0') At++;
            else if (!Digits()) throw Bad();
            if (At < Text.Length && Text[At] == '.') { At++; if (!Digits()) throw Bad(); }
            if (At < Text.Length && Text[At] is 'e' or 'E')
            {
                At++;
                if (At < Text.Length && Text[At] is '+' or '-') At++;
                if (!Digits()) throw Bad();
            }
            return double.Parse(Text.AsSpan(start, At - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private bool Digits()
        {
            int start = At;
            while (At < Text.Length && Text[At] is >= '0' and <= '9') At++;
            return At > start;
        }
    }
}

/// <summary>Typed reads from parsed JSON; none throws, a missing or mistyped value is null.</summary>
public static class J
{
    public static object? Get(object? node, string key) =>
        node is Dictionary<string, object?> map && map.TryGetValue(key, out object? value) ? value : null;

    public static Dictionary<string, object?>? Obj(object? node) => node as Dictionary<string, object?>;

    public static Dictionary<string, object?>? Obj(object? node, string key) => Get(node, key) as Dictionary<string, object?>;

    public static string? Str(object? node, string key) => Get(node, key) as string;

    public static double? Num(object? node, string key) => Get(node, key) is double d ? d : null;

    public static bool Bool(object? node, string key) => Get(node, key) is true;

    public static List<object?> List(object? node, string key) => Get(node, key) as List<object?> ?? [];
}
