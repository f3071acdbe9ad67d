// Stand-in for Microsoft SQL Server: a small TDS server that hands the work on to SQLite.
// This file turns the T-SQL the application sends into SQL that SQLite accepts.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Turns T-SQL into SQLite SQL rather than running it as SQL Server does. Lex splits text into
/// tokens, Split cuts a batch at each ';' token, Translate rewrites one statement's tokens, and
/// Render writes them back as text. Translate drops dbo prefixes and storage hints, renames
/// functions, and turns TOP into LIMIT and CREATE TABLE into SQLite column definitions. NormDate
/// rewrites date literals to one stored form, ParseStored reads stored dates back, and SelectHints
/// gives declared types for computed select columns.
/// </summary>
enum TK { Ws, Word, Str, Quoted, Sym }

sealed class Tok
{
    public TK K; public string T;
    public Tok(TK k, string t) { K = k; T = t; }
    public bool Is(string w) => (K == TK.Word || K == TK.Quoted) && string.Equals(Name, w, StringComparison.OrdinalIgnoreCase);
    public bool IsSym(string s) => K == TK.Sym && T == s;
    // identifier text without [] or "" quoting
    public string Name => K == TK.Quoted ? T.Substring(1, T.Length - 2) : T;
    public bool IsIdent => K == TK.Word || K == TK.Quoted;
    public override string ToString() => T;
}

static class Tsql
{
    public const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>(); int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i]; int st = i;
            if (char.IsWhiteSpace(c)) { while (i < n && char.IsWhiteSpace(s[i])) i++; r.Add(new Tok(TK.Ws, s[st..i])); }
            else if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; r.Add(new Tok(TK.Ws, " ")); }
            else if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; r.Add(new Tok(TK.Ws, " ")); }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                r.Add(new Tok(TK.Str, sb.ToString()));
            }
            else if (c == '[') { int e = s.IndexOf(']', i); i = e < 0 ? n : e + 1; r.Add(new Tok(TK.Quoted, s[st..i])); }
            else if (c == '"') { int e = s.IndexOf('"', i + 1); i = e < 0 ? n : e + 1; r.Add(new Tok(TK.Quoted, s[st..i])); }
            else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$')
            {
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$' || (s[i] == '.' && char.IsDigit(s[st])))) i++;
                r.Add(new Tok(TK.Word, s[st..i]));
            }
            else
            {
                i++;
                if (i < n && ("<>".Contains(c) && "=>".Contains(s[i]) || c == '!' && s[i] == '=' || c == '|' && s[i] == '|')) i++;
                r.Add(new Tok(TK.Sym, s[st..i]));
            }
        }
        return r;
    }

    public static string Render(IEnumerable<Tok> toks)
    {
        var sb = new StringBuilder();
        foreach (var t in toks)
        {
            if (t.K == TK.Str) sb.Append('\'').Append(t.T.Replace("'", "''")).Append('\'');
            else sb.Append(t.T);
        }
        return sb.ToString();
    }

    /// <summary>Splits a batch into statements at ';' outside quotes.</summary>
    public static List<List<Tok>> Split(string batch)
    {
        var all = Lex(batch); var res = new List<List<Tok>>(); var cur = new List<Tok>();
        foreach (var t in all)
        {
            if (t.IsSym(";")) { res.Add(cur); cur = new List<Tok>(); } else cur.Add(t);
        }
        res.Add(cur);
        return res.Where(s => s.Any(t => t.K != TK.Ws)).ToList();
    }

    static int Next(List<Tok> t, int i) { i++; while (i < t.Count && t[i].K == TK.Ws) i++; return i; }
    static int Prev(List<Tok> t, int i) { i--; while (i >= 0 && t[i].K == TK.Ws) i--; return i; }
    static int Close(List<Tok> t, int open) // index of the ')' matching t[open]
    {
        int d = 0;
        for (int i = open; i < t.Count; i++) { if (t[i].IsSym("(")) d++; else if (t[i].IsSym(")") && --d == 0) return i; }
        return t.Count - 1;
    }
    static Tok At(List<Tok> t, int i) => i < t.Count ? t[i] : new Tok(TK.Ws, "");

    static readonly HashSet<string> TypeNames = new(StringComparer.OrdinalIgnoreCase) {
        "int","bigint","smallint","tinyint","bit","float","real","decimal","numeric","money","smallmoney","datetime",
        "smalldatetime","date","datetime2","nvarchar","varchar","nchar","char","ntext","text","uniqueidentifier","image","varbinary","binary" };
    public static bool IsTextType(string t) => Regex.IsMatch(t, "^(n?varchar|n?char|n?text|uniqueidentifier)", RegexOptions.IgnoreCase);

    /// <summary>Translates one T-SQL statement; returns null when SQLite has nothing to do (SET, USE ...).</summary>
    public static string Translate(List<Tok> src)
    {
        var t = src.Select(x => new Tok(x.K, x.T)).ToList();
        int first = Next(t, -1);
        var head = At(t, first);
        // SET and USE statements are dropped here, so options and database switches that SQL
        // Server would apply have no effect.
        if (head.Is("set") || head.Is("use")) return null;
        if (head.Is("begin") && At(t, Next(t, first)).Is("tran")) return "BEGIN";
        if ((head.Is("commit") || head.Is("rollback")) ) return head.T.ToUpperInvariant();
        // backup database ... to disk='<path>' with ...: a copy of the database file at that path
        if (head.Is("backup")) return "VACUUM INTO " + Render(t.Where(x => x.K == TK.Str).Take(1).Select(x => new Tok(TK.Str, x.T.Replace('\\', '/'))));

        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.Is("dbo")) // [dbo]. prefix
            {
                int j = Next(t, i);
                if (At(t, j).IsSym(".")) { t.RemoveRange(i, j - i + 1); i--; continue; }
            }
            if (k.K == TK.Word && (k.Is("clustered") || k.Is("nonclustered"))) { t.RemoveAt(i); i--; continue; }
            if ((k.Is("on") || k.Is("textimage_on")) && At(t, Next(t, i)).Is("primary") && !At(t, Next(t, Next(t, i))).Is("key"))
            { t.RemoveRange(i, Next(t, i) - i + 1); i--; continue; }
            if (k.Is("with") && At(t, Next(t, i)).IsSym("(")) { t.RemoveRange(i, Close(t, Next(t, i)) - i + 1); i--; continue; }
            if (k.K == TK.Str) { var d = NormDate(k.T); if (d != null) k.T = d; continue; }
            // '+' becomes '||' only when a string literal is next to it. Two text columns joined
            // with '+' stay numeric addition in SQLite, where SQL Server would join the strings.
            if (k.IsSym("+") && (At(t, Next(t, i)).K == TK.Str || Prev(t, i) >= 0 && t[Prev(t, i)].K == TK.Str)) { k.T = "||"; continue; } // text + 'literal' joins strings
            if (k.K != TK.Word) continue;
            bool call = At(t, Next(t, i)).IsSym("(");
            if (call && k.Is("getdate")) k.T = "tsql_getdate";
            else if (call && k.Is("newid")) k.T = "tsql_newid";
            else if (call && k.Is("isnull")) k.T = "ifnull";
            else if (call && k.Is("len")) k.T = "length";
            else if (call && k.Is("scope_identity")) k.T = "last_insert_rowid";
            else if (k.Is("@@identity")) k.T = "last_insert_rowid()";
        }
        if (head.Is("create") && At(t, Next(t, first)).Is("table")) t = CreateTable(t);
        Top(t);
        return Render(t);
    }

    // select [distinct] top N ... -> select [distinct] ... LIMIT N (at the end of that select's scope)
    static void Top(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Is("select")) continue;
            int j = Next(t, i);
            if (t.Count > j && (t[j].Is("distinct") || t[j].Is("all"))) j = Next(t, j);
            if (!At(t, j).Is("top")) continue;
            int a = Next(t, j), b = a;
            if (At(t, a).IsSym("(")) b = Close(t, a);
            var limit = Render(t.GetRange(a, b - a + 1));
            t.RemoveRange(j, b - j + 1);
            int d = 0, e = j;
            for (; e < t.Count; e++)
            {
                if (t[e].IsSym("(")) d++;
                else if (t[e].IsSym(")") && --d < 0) break;
            }
            t.Insert(e, new Tok(TK.Word, " LIMIT " + limit + " "));
        }
    }

    static List<Tok> CreateTable(List<Tok> t)
    {
        int open = t.FindIndex(x => x.IsSym("("));
        if (open < 0) return t;
        int close = Close(t, open);
        var defs = new List<List<Tok>>(); var cur = new List<Tok>(); int d = 0;
        for (int i = open + 1; i < close; i++)
        {
            if (t[i].IsSym("(")) d++; else if (t[i].IsSym(")")) d--;
            if (d == 0 && t[i].IsSym(",")) { defs.Add(cur); cur = new List<Tok>(); } else cur.Add(t[i]);
        }
        defs.Add(cur);
        string identity = null; var outDefs = new List<string>();
        foreach (var raw in defs)
        {
            var c = raw.Where(x => x.K != TK.Ws).ToList();
            if (c.Count == 0) continue;
            if (c[0].Is("constraint") || c[0].Is("primary") || c[0].Is("unique") || c[0].Is("foreign") || c[0].Is("check")) continue; // handled below
            var name = c[0]; int k = 1; string type = "";
            if (k < c.Count && c[k].IsIdent && TypeNames.Contains(c[k].Name)) { type = c[k].Name.ToLowerInvariant(); k++; }
            if (k < c.Count && c[k].IsSym("("))
            {
                int e = c.FindIndex(k, x => x.IsSym(")"));
                var args = string.Join("", c.GetRange(k, e - k + 1).Select(x => x.Is("max") ? "2147483647" : x.T));
                type += args; k = e + 1;
            }
            var rest = c.Skip(k).ToList();
            int idn = rest.FindIndex(x => x.Is("identity"));
            if (idn >= 0)
            {
                if (At(rest, idn + 1).IsSym("(")) rest.RemoveRange(idn, rest.FindIndex(idn, x => x.IsSym(")")) - idn + 1);
                else rest.RemoveAt(idn);
                int pk = rest.FindIndex(x => x.Is("primary"));
                if (pk >= 0) rest.RemoveRange(pk, 2);
                // The seed and step of IDENTITY(seed,step) are removed, so every identity column
                // counts from 1 in steps of 1 under AUTOINCREMENT, whatever SQL Server would have
                // used.
                identity = name.Name; type = "INTEGER PRIMARY KEY AUTOINCREMENT";
            }
            else if (IsTextType(type)) type += " COLLATE NOCASE";
            outDefs.Add(Render(new[] { name }) + " " + type + " " + string.Join(" ", rest.Select(x => Render(new[] { x }))));
        }
        foreach (var raw in defs)
        {
            var c = raw.Where(x => x.K != TK.Ws).ToList();
            if (c.Count == 0) continue;
            if (!(c[0].Is("constraint") || c[0].Is("primary") || c[0].Is("unique") || c[0].Is("foreign") || c[0].Is("check"))) continue;
            var cols = c.SkipWhile(x => !x.IsSym("(")).Where(x => x.IsIdent && !x.Is("asc") && !x.Is("desc")).Select(x => x.Name).ToList();
            if (c.Any(x => x.Is("primary")) && identity != null && cols.Count >= 1 && cols[0].Equals(identity, StringComparison.OrdinalIgnoreCase)) continue;
            outDefs.Add(Render(raw));
        }
        return Lex(Render(t.GetRange(0, open)) + "(" + string.Join(",\n", outDefs) + ")");
    }

    static readonly Regex DtIso = new(@"^(\d{4})[-/](\d{1,2})[-/](\d{1,2})(?:[ T](\d{1,2}):(\d{2})(?::(\d{2}))?(?:\.\d+)?)?$");
    static readonly Regex DtUs = new(@"^(\d{1,2})/(\d{1,2})/(\d{4})(?: (\d{1,2}):(\d{2})(?::(\d{2}))?(?: ?([AaPp])[Mm])?)?$");

    /// <summary>Returns the canonical stored text of a date/time literal, or null if the text is not one.</summary>
    public static string NormDate(string s)
    {
        if (s.Length < 8 || s.Length > 30 || !char.IsDigit(s[0])) return null;
        int y, mo, dd, h = 0, mi = 0, se = 0; Match m;
        if ((m = DtIso.Match(s)).Success)
        {
            y = int.Parse(m.Groups[1].Value); mo = int.Parse(m.Groups[2].Value); dd = int.Parse(m.Groups[3].Value);
            if (!m.Groups[4].Success)
            {
                try { return new DateTime(y, mo, dd).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture); } catch { return null; }
            }
            h = int.Parse(m.Groups[4].Value); mi = int.Parse(m.Groups[5].Value); se = m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0;
        }
        else if ((m = DtUs.Match(s)).Success)
        {
            mo = int.Parse(m.Groups[1].Value); dd = int.Parse(m.Groups[2].Value); y = int.Parse(m.Groups[3].Value);
            if (!m.Groups[4].Success)
            {
                try { return new DateTime(y, mo, dd).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture); } catch { return null; }
            }
            h = int.Parse(m.Groups[4].Value); mi = int.Parse(m.Groups[5].Value); se = m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0;
            if (m.Groups[7].Success) { h %= 12; if (char.ToUpperInvariant(m.Groups[7].Value[0]) == 'P') h += 12; }
        }
        else return null;
        try { return new DateTime(y, mo, dd, h, mi, se).ToString(DateFormat, CultureInfo.InvariantCulture); } catch { return null; }
    }

    static readonly string[] ReadFormats = { DateFormat, "yyyy/MM/dd HH:mm:ss.FFFFFFF", "yyyy/MM/dd", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd" };
    public static DateTime? ParseStored(object v)
    {
        if (v is string s)
        {
            if (s.Length == 0) return new DateTime(1900, 1, 1); // SQL Server stores '' in a datetime column as 1900-01-01
            if (DateTime.TryParseExact(s, ReadFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            var n = NormDate(s);
            if (n != null) return DateTime.ParseExact(n, new[] { DateFormat, "yyyy/MM/dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return null;
        }
        if (v is double j) return DateTime.FromOADate(j - 2415018.5 + 2);
        if (v is long l) return new DateTime(1900, 1, 1).AddDays(l);
        return null;
    }

    /// <summary>For each item of the outer select list, a declared-type hint for expression columns (null if none).</summary>
    public static List<string> SelectHints(string sql, Func<string, Dictionary<string, string>> tableCols)
    {
        var t = Lex(sql).Where(x => x.K != TK.Ws).ToList();
        if (t.Count == 0 || !t[0].Is("select")) return null;
        var tables = new List<string>();
        for (int i = 0; i + 1 < t.Count; i++)
            if ((t[i].Is("from") || t[i].Is("join")) && t[i + 1].IsIdent) tables.Add(t[i + 1].Name);
        string Lookup(string col)
        {
            foreach (var tb in tables) { var c = tableCols(tb); if (c != null && c.TryGetValue(col, out var ty)) return ty; }
            return null;
        }
        var items = new List<List<Tok>>(); var cur = new List<Tok>(); int d = 0;
        for (int i = 1; i < t.Count; i++)
        {
            if (d == 0 && (t[i].Is("from") || t[i].Is("limit"))) break;
            if (t[i].IsSym("(")) d++; else if (t[i].IsSym(")")) d--;
            if (d == 0 && t[i].IsSym(",")) { items.Add(cur); cur = new List<Tok>(); } else if (!(i == 1 && t[i].Is("distinct"))) cur.Add(t[i]);
        }
        items.Add(cur);
        var res = new List<string>();
        foreach (var it in items)
        {
            string h = null;
            if (it.Count > 0 && it[0].K == TK.Word)
            {
                var f = it[0].T.ToLowerInvariant();
                if (f == "count") h = "int";
                else if (f == "count_big" || f == "row_number") h = "bigint";
                else if (f == "tsql_getdate") h = "datetime";
                else if (f is "sum" or "max" or "min" or "avg" or "ifnull" or "coalesce" && it.Count > 2 && it[1].IsSym("("))
                {
                    int k = 2; if (it.Count > 3 && it[2].IsIdent && it[3].IsSym(".")) k = 4;
                    if (k < it.Count && it[k].IsIdent) h = Lookup(it[k].Name);
                }
            }
            res.Add(h);
        }
        return res;
    }
}
