using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BigWalkRadioMusic;

/// <summary>
/// 极简 JSON 读取器（只读不写）：对象 → Dictionary，数组 → List&lt;object&gt;，数字 → double，
/// 字符串（含 \uXXXX 转义），true / false / null。坏 JSON 或根不是对象时 Parse 返回 null。
/// </summary>
internal static class MiniJson
{
    internal static Dictionary<string, object> Parse(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        try
        {
            int p = 0;
            object v = Value(text, ref p);
            Skip(text, ref p);
            return p == text.Length ? v as Dictionary<string, object> : null;
        }
        catch { return null; }
    }

    /// <summary>按路径逐层取对象成员；任何一步缺了返回 null。</summary>
    internal static object Get(Dictionary<string, object> d, params string[] path)
    {
        object cur = d;
        foreach (string k in path)
        {
            var o = cur as Dictionary<string, object>;
            if (o == null || !o.TryGetValue(k, out cur)) return null;
        }
        return cur;
    }

    internal static List<object> List(object o) => o as List<object>;

    internal static Dictionary<string, object> Dict(object o) => o as Dictionary<string, object>;

    /// <summary>字符串成员；数字按不变文化转成文本；缺了返回 ""。</summary>
    internal static string Str(Dictionary<string, object> d, string key)
    {
        if (d == null || !d.TryGetValue(key, out object v) || v == null) return "";
        if (v is double n) return n.ToString("R", CultureInfo.InvariantCulture);
        if (v is bool b) return b ? "true" : "false";
        return v as string ?? "";
    }

    /// <summary>数字成员；数字字符串也解析；缺了或解析不了返回 0。</summary>
    internal static double Num(Dictionary<string, object> d, string key)
    {
        if (d == null || !d.TryGetValue(key, out object v) || v == null) return 0;
        if (v is double n) return n;
        if (v is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)) return x;
        return 0;
    }

    private static void Skip(string s, ref int p)
    {
        while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
    }

    private static object Value(string s, ref int p)
    {
        Skip(s, ref p);
        if (p >= s.Length) throw new FormatException("end of text");
        char c = s[p];
        if (c == '{') return Obj(s, ref p);
        if (c == '[') return Arr(s, ref p);
        if (c == '"') return Str(s, ref p);
        if (Word(s, ref p, "true")) return true;
        if (Word(s, ref p, "false")) return false;
        if (Word(s, ref p, "null")) return null;
        int start = p;
        while (p < s.Length && "+-0123456789.eE".IndexOf(s[p]) >= 0) p++;
        return double.Parse(s.Substring(start, p - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static bool Word(string s, ref int p, string w)
    {
        if (string.CompareOrdinal(s, p, w, 0, w.Length) != 0) return false;
        p += w.Length;
        return true;
    }

    private static Dictionary<string, object> Obj(string s, ref int p)
    {
        var d = new Dictionary<string, object>();
        p++;
        Skip(s, ref p);
        if (s[p] == '}') { p++; return d; }
        while (true)
        {
            Skip(s, ref p);
            string k = Str(s, ref p);
            Skip(s, ref p);
            if (s[p++] != ':') throw new FormatException("':' expected");
            d[k] = Value(s, ref p);
            Skip(s, ref p);
            char c = s[p++];
            if (c == '}') return d;
            if (c != ',') throw new FormatException("',' expected");
        }
    }

    private static List<object> Arr(string s, ref int p)
    {
        var l = new List<object>();
        p++;
        Skip(s, ref p);
        if (s[p] == ']') { p++; return l; }
        while (true)
        {
            l.Add(Value(s, ref p));
            Skip(s, ref p);
            char c = s[p++];
            if (c == ']') return l;
            if (c != ',') throw new FormatException("',' expected");
        }
    }

    private static string Str(string s, ref int p)
    {
        if (s[p] != '"') throw new FormatException("string expected");
        p++;
        var sb = new StringBuilder();
        while (true)
        {
            char c = s[p++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            char e = s[p++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u': sb.Append((char)Convert.ToInt32(s.Substring(p, 4), 16)); p += 4; break;
                default: sb.Append(e); break;
            }
        }
    }
}
