// Stand-in catalog for the lyric services: every .lrc in a folder, with its [id:], [ti:], [ar:], [length:mm:ss] tags.
using System.Text;
using System.Text.RegularExpressions;

namespace LyricService;

public sealed class Song
{
    public string Id, Title, Artist, Text, File;
    public int Seconds;
    public bool Timed;
}

public static class Catalog
{
    static readonly Regex Tag = new Regex(@"^\[(id|ti|ar|length):([^\]]*)\]", RegexOptions.IgnoreCase);
    static readonly Regex Stamp = new Regex(@"^\[\d+:\d+([.:]\d+)?\]");

    /// <summary>Read anew on every call, so files added or removed show at once.</summary>
    public static List<Song> Load(string dir)
    {
        var list = new List<Song>();
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
        foreach (string f in Directory.GetFiles(dir, "*.lrc").OrderBy(x => x, StringComparer.Ordinal))
        {
            string text = File.ReadAllText(f, Encoding.UTF8).TrimStart('\uFEFF');
            var s = new Song { File = f, Text = text, Title = Path.GetFileNameWithoutExtension(f), Artist = "" };
            foreach (string raw in text.Split('\n'))
            {
                string l = raw.Trim();
                var m = Tag.Match(l);
                if (m.Success)
                {
                    string v = m.Groups[2].Value.Trim();
                    switch (m.Groups[1].Value.ToLowerInvariant())
                    {
                        case "id": s.Id = v; break;
                        case "ti": s.Title = v; break;
                        case "ar": s.Artist = v; break;
                        case "length": s.Seconds = ParseLength(v); break;
                    }
                }
                else if (Stamp.IsMatch(l)) s.Timed = true;
            }
            s.Id ??= Math.Abs(StableHash(Path.GetFileName(f))).ToString();
            list.Add(s);
        }
        return list;
    }

    static int ParseLength(string v)
    {
        var p = v.Split(':');
        return p.Length == 2 && int.TryParse(p[0], out int m) && int.TryParse(p[1].Split('.')[0], out int s) ? m * 60 + s
             : int.TryParse(v, out int only) ? only : 0;
    }

    public static int StableHash(string s)
    {
        int h = 17;
        foreach (char c in s) h = unchecked(h * 31 + c);
        return h;
    }

    /// <summary>Every word of the keyword must appear in the title or the artist.</summary>
    public static IEnumerable<Song> Search(List<Song> songs, string keyword)
    {
        var words = (keyword ?? "").ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Enumerable.Empty<Song>();
        return songs.Where(s => words.All(w => (s.Title + " " + s.Artist).ToLowerInvariant().Contains(w)));
    }

    public static string Hash(Song s) => "H" + s.Id;
    public static string AccessKey(Song s) => "K" + (StableHash(s.Id) & 0x7fffffff).ToString("X8");
}
