// Stand-in for Microsoft SQL Server: a small TDS server that hands the work on to SQLite.
// Usage: dotnet run --project stubs/SqlServer -- <port> <database file>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

/// <summary>
/// Accepts TDS connections on the loopback port, one background thread per client, and answers
/// pre-login, login, SQL batch, RPC and attention messages by running the statements against one
/// SQLite file. Session reassembles incoming packets, dispatches on message type, executes
/// statements through SQLite's native API and sends replies split to the negotiated packet size,
/// with W building the response tokens. All sessions share DbLock and the one database path. A
/// statement that is already running is interrupted when an attention packet arrives.
/// </summary>
static class Program
{
    public static readonly object DbLock = new();
    public static string DbPath;
    public static readonly bool Log = Environment.GetEnvironmentVariable("TDS_LOG") == "1";

    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: SqlServer <port> <database file>"); return 2; }
        int port = int.Parse(args[0]);
        DbPath = Path.GetFullPath(args[1]);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1:{port}");
        while (true)
        {
            var c = listener.AcceptTcpClient();
            c.NoDelay = true;
            new Thread(() => new Session(c).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>Wire type of a result column.</summary>
enum Kind { Int, Bit, Float, Decimal, DateTime, NVarChar, NText, Binary }

sealed class Col
{
    public string Name; public Kind K; public int Len = 4; public byte Prec = 18, Scale;
}

sealed class Session
{
    readonly TcpClient client; readonly NetworkStream ns;
    SqliteConnection db;
    uint version = 0x71000001; int packetSize = 4096; string database = "master";
    bool V72 => version >= 0x72000000 && version < 0x80000000;
    bool V71 => version >= 0x71000000 && version < 0x80000000;

    bool attn;
    public Session(TcpClient c) { client = c; ns = c.GetStream(); }

    bool AttentionWaiting()
    {
        var b = new byte[1];
        return client.Client.Available > 0 && client.Client.Receive(b, 0, 1, SocketFlags.Peek) == 1 && b[0] == 0x06;
    }

    /// <summary>Sends the response, or after an interrupting Attention only its acknowledgement.</summary>
    void Reply(W w)
    {
        if (!attn) { Send(w); return; }
        attn = false;
        Read(); // the Attention message itself
        var a = new W(); a.Done(0xFD, 0x20, 0, V72); Send(a);
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, data) = Read();
                if (data == null) break;
                if (Program.Log) Console.Error.WriteLine($"<< type {type:X2} len {data.Length}: {Convert.ToHexString(data, 0, Math.Min(data.Length, 256))}");
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(data); break;
                    case 0x01: Batch(Encoding.Unicode.GetString(data, V72 ? (int)BitConverter.ToUInt32(data, 0) : 0, data.Length - (V72 ? (int)BitConverter.ToUInt32(data, 0) : 0))); break;
                    case 0x03: Rpc(data); break;
                    case 0x06: { var w = new W(); w.Done(0xFD, 0x20, 0, V72); Send(w); break; }
                    default: { var w = new W(); w.Error(50000, $"unsupported TDS message type {type}", V72); w.Done(0xFD, 0x02, 0, V72); Send(w); break; }
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine("session error: " + e); }
        finally { lock (Program.DbLock) db?.Dispose(); client.Close(); }
    }

    (byte, byte[]) Read()
    {
        var ms = new MemoryStream(); var h = new byte[8]; byte type = 0;
        while (true)
        {
            if (!ReadFull(h)) return (0, null);
            type = h[0];
            var b = new byte[((h[2] << 8) | h[3]) - 8];
            if (!ReadFull(b)) return (0, null);
            ms.Write(b);
            if ((h[1] & 1) != 0) return (type, ms.ToArray());
        }
    }

    bool ReadFull(byte[] b)
    {
        for (int o = 0; o < b.Length;) { int n = ns.Read(b, o, b.Length - o); if (n <= 0) return false; o += n; }
        return true;
    }

    void Send(W w, byte type = 0x04)
    {
        var data = w.ToArray(); int max = packetSize - 8, o = 0; byte id = 1;
        var outp = new MemoryStream();
        do
        {
            int n = Math.Min(max, data.Length - o);
            bool last = o + n >= data.Length;
            outp.Write(new byte[] { type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            outp.Write(data, o, n); o += n;
        } while (o < data.Length);
        if (Program.Log) Console.Error.WriteLine($">> {data.Length} bytes: {Convert.ToHexString(data, 0, Math.Min(data.Length, 256))}");
        ns.Write(outp.ToArray());
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, MARS; then terminator and data
        var w = new W();
        byte[] opts = { 0, 1, 2, 4 }; int[] lens = { 6, 1, 1, 1 }; int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++) { w.B(opts[i]); w.B((byte)(off >> 8)); w.B((byte)off); w.B(0); w.B((byte)lens[i]); off += lens[i]; }
        w.B(0xFF);
        // Encryption is answered with 2, meaning not supported, so the connection never switches
        // to TLS and clients that require encryption fail; SQL Server can negotiate TLS here.
        w.Bytes(new byte[] { 10, 0, 0x0F, 0xA0, 0, 0 }); w.B(2); w.B(0); w.B(0);
        Send(w);
    }

    /// <summary>
    /// Reads only the TDS version, the packet size and the database name, and never checks the user
    /// name or password, whereas SQL Server rejects bad credentials with error 18456. The requested
    /// database is only echoed in the ENVCHANGE and by db_name(). Every session opens the same
    /// SQLite file, where SQL Server would switch databases or fail with error 4060 for one that
    /// does not exist.
    /// </summary>
    void Login(byte[] d)
    {
        version = BitConverter.ToUInt32(d, 4);
        int ps = BitConverter.ToInt32(d, 8);
        if (ps >= 512 && ps <= 32767) packetSize = ps;
        int ib = BitConverter.ToUInt16(d, 68), cch = BitConverter.ToUInt16(d, 70);
        if (cch > 0) database = Encoding.Unicode.GetString(d, ib, cch * 2);
        if (Program.Log) Console.Error.WriteLine($"login version {version:X8} packet {packetSize} db {database}");
        lock (Program.DbLock)
        {
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Program.DbPath, Pooling = false, DefaultTimeout = 30 }.ToString());
            db.Open();
            db.CreateFunction("tsql_getdate", () => DateTime.Now.ToString(Tsql.DateFormat, CultureInfo.InvariantCulture), false);
            db.CreateFunction("tsql_newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            db.CreateFunction("db_name", () => database, false);
            using var c = db.CreateCommand(); c.CommandText = "PRAGMA busy_timeout=10000"; c.ExecuteNonQuery();
            // an Attention packet arriving while SQLite works interrupts the statement
            raw.sqlite3_progress_handler(db.Handle, 10000, _ => (attn = attn || AttentionWaiting()) ? 1 : 0, null);
        }
        var w = new W();
        w.EnvChange(1, database, "master");
        if (V71) { w.B(0xE3); w.U16(8); w.B(7); w.B(5); w.Bytes(W.Collation); w.B(0); }
        // LOGINACK
        var prog = "Microsoft SQL Server";
        w.B(0xAD); w.U16((ushort)(1 + 4 + 1 + prog.Length * 2 + 4)); w.B(1);
        uint ack = version == 0x70000000 ? 0x07000000 : version;
        w.B((byte)(ack >> 24)); w.B((byte)(ack >> 16)); w.B((byte)(ack >> 8)); w.B((byte)ack);
        w.BVarChar(prog); w.Bytes(new byte[] { 10, 0, 0x0F, 0xA0 });
        w.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        w.Done(0xFD, 0, 0, V72);
        Send(w);
    }

    void Batch(string sql)
    {
        if (Program.Log) Console.Error.WriteLine("batch: " + sql);
        var w = new W();
        bool err = Execute(w, sql, null, 0xFD);
        if (!err && w.LastDone >= 0) w.ClearMore();
        else w.Done(0xFD, (ushort)(err ? 0x02 : 0), 0, V72);
        Reply(w);
    }

    void Rpc(byte[] d)
    {
        var r = new BinaryReader(new MemoryStream(d), Encoding.Unicode);
        if (V72) r.BaseStream.Position = r.ReadUInt32();
        int nl = r.ReadUInt16(); string proc;
        // Only procedure ID 10, sp_executesql, is recognised by number. Any other ID, such as that
        // of sp_prepare or sp_execute, becomes "?" and ends in error 2812, as do named procedures
        // other than sp_executesql; SQL Server runs them.
        if (nl == 0xFFFF) proc = r.ReadUInt16() == 10 ? "sp_executesql" : "?";
        else proc = new string(r.ReadChars(nl));
        r.ReadUInt16(); // option flags
        var ps = new List<(string, object)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            int b = r.ReadByte(); if (b == 0x80 || b == 0xFF) break;
            string name = new string(r.ReadChars(b)); r.ReadByte();
            ps.Add((name, ReadValue(r)));
        }
        if (Program.Log) Console.Error.WriteLine($"rpc {proc}: " + string.Join(", ", ps.Select(p => $"{p.Item1}={p.Item2}({p.Item2?.GetType().Name})")));
        var w = new W(); bool err = false;
        if (!proc.TrimStart('[').StartsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || ps.Count == 0)
        {
            w.Error(2812, $"Could not find stored procedure '{proc}'.", V72); err = true;
        }
        else
        {
            var prms = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var (n, v) in ps.Skip(2)) prms[n.StartsWith('@') ? n : "@" + n] = v;
            err = Execute(w, ps[0].Item2?.ToString() ?? "", prms, 0xFF);
        }
        w.B(0x79); w.I32(err ? 1 : 0);
        w.Done(0xFE, (ushort)(err ? 0x02 : 0), 0, V72);
        Reply(w);
    }

    object ReadValue(BinaryReader r)
    {
        byte t = r.ReadByte();
        switch (t)
        {
            case 0x30: return r.ReadByte();
            case 0x34: return r.ReadInt16();
            case 0x38: return r.ReadInt32();
            case 0x7F: return r.ReadInt64();
            case 0x32: return r.ReadByte() != 0;
            case 0x3B: return (double)r.ReadSingle();
            case 0x3E: return r.ReadDouble();
            case 0x3D: return DateVal(r, 8);
            case 0x3A: return DateVal(r, 4);
            case 0x3C: return Money(r, 8);
            case 0x7A: return Money(r, 4);
            case 0x26 or 0x68 or 0x6D or 0x6F or 0x6E or 0x24:
                {
                    r.ReadByte(); int len = r.ReadByte();
                    if (len == 0) return null;
                    return t switch
                    {
                        0x26 => len switch { 1 => (long)r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() },
                        0x68 => r.ReadByte() != 0,
                        0x6D => len == 4 ? r.ReadSingle() : r.ReadDouble(),
                        0x6F => DateVal(r, len),
                        0x6E => Money(r, len),
                        _ => new Guid(r.ReadBytes(16)).ToString(),
                    };
                }
            case 0x28: return r.ReadByte() == 0 ? null : Date3(r);
            case 0x2A:
                {
                    int scale = r.ReadByte(), len = r.ReadByte(); if (len == 0) return null;
                    long ticks = 0; var tb = r.ReadBytes(len - 3);
                    for (int i = tb.Length - 1; i >= 0; i--) ticks = (ticks << 8) | tb[i];
                    return Date3(r).AddTicks(ticks * (long)Math.Pow(10, 7 - scale));
                }
            case 0x6A or 0x6C or 0x37 or 0x3F:
                {
                    r.ReadByte(); r.ReadByte(); int scale = r.ReadByte(); int len = r.ReadByte();
                    if (len == 0) return null;
                    int sign = r.ReadByte(); var mag = new BigInteger(r.ReadBytes(len - 1).Concat(new byte[] { 0 }).ToArray());
                    // Decimal, numeric and money parameters all become double, so values with more
                    // than about 15 to 17 significant digits lose precision, unlike SQL Server,
                    // which keeps them exact.
                    return (sign == 1 ? 1 : -1) * (double)mag / Math.Pow(10, scale);
                }
            case 0xE7 or 0xEF or 0xA7 or 0xAF:
                {
                    int max = r.ReadUInt16(); if (V71) r.ReadBytes(5);
                    var enc = t == 0xE7 || t == 0xEF ? Encoding.Unicode : Encoding.Latin1;
                    if (max == 0xFFFF) return Plp(r, enc);
                    int len = r.ReadUInt16(); return len == 0xFFFF ? null : enc.GetString(r.ReadBytes(len));
                }
            case 0x63 or 0x23:
                {
                    r.ReadInt32(); if (V71) r.ReadBytes(5);
                    int len = r.ReadInt32(); if (len < 0) return null;
                    return (t == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(r.ReadBytes(len));
                }
            case 0xA5 or 0xAD: { int max = r.ReadUInt16(); int len = r.ReadUInt16(); return len == 0xFFFF ? null : r.ReadBytes(len); }
            case 0x22: { r.ReadInt32(); int len = r.ReadInt32(); return len < 0 ? null : r.ReadBytes(len); }
            case 0x27 or 0x2F or 0x25 or 0x2D or 0x67 or 0x6B:
                {
                    r.ReadByte(); int len = r.ReadByte();
                    if (len == 0xFF) return null; var b = r.ReadBytes(len);
                    return t == 0x25 || t == 0x2D ? b : (t == 0x67 ? Encoding.Unicode : Encoding.Latin1).GetString(b);
                }
            default: throw new InvalidDataException($"unsupported parameter type 0x{t:X2}");
        }
    }

    static string Plp(BinaryReader r, Encoding enc)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = r.ReadUInt32()) != 0;) ms.Write(r.ReadBytes((int)n));
        return enc.GetString(ms.ToArray());
    }
    static DateTime DateVal(BinaryReader r, int len) => len == 4
        ? new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16())
        : new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
    static DateTime Date3(BinaryReader r) { var b = r.ReadBytes(3); return DateTime.MinValue.AddDays(b[0] | b[1] << 8 | b[2] << 16); }
    static double Money(BinaryReader r, int len) => (len == 4 ? r.ReadInt32() : ((long)r.ReadInt32() << 32) | r.ReadUInt32()) / 10000.0;

    /// <summary>Runs every statement of a batch; writes result tokens; returns true when a statement failed.</summary>
    bool Execute(W w, string sql, Dictionary<string, object> prms, byte doneToken)
    {
        // This one process-wide lock serialises every batch of every session, so statements from
        // different clients never run concurrently, unlike SQL Server.
        lock (Program.DbLock)
        {
            List<List<Tok>> stmts;
            try { stmts = Tsql.Split(sql); } catch (Exception e) { w.Error(102, e.Message, V72); return true; }
            long rowCount = 0; bool inBlock = false, skip = false;
            foreach (var st0 in stmts)
            {
                try
                {
                    // "IF @@ROWCOUNT <op> <n> BEGIN ... END" around statements of the batch
                    var st = st0.Where(x => x.K != TK.Ws).ToList(); int n0 = st.Count;
                    if (st.Count >= 5 && st[0].Is("if") && st[1].Is("@@rowcount") && st[2].K == TK.Sym && long.TryParse(st[3].T, out var lim) && st[4].Is("begin"))
                    {
                        inBlock = true;
                        skip = !(st[2].T switch { "=" => rowCount == lim, "<>" or "!=" => rowCount != lim, ">" => rowCount > lim, "<" => rowCount < lim, ">=" => rowCount >= lim, _ => rowCount <= lim });
                        st = st.Skip(5).ToList();
                    }
                    bool end = inBlock && st.Count > 0 && st[^1].Is("end");
                    if (end) st.RemoveAt(st.Count - 1);
                    bool skipThis = skip;
                    if (end) inBlock = skip = false;
                    if (skipThis || st.Count == 0) continue;
                    var q = Tsql.Translate(st.Count == n0 ? st0 : Tsql.Lex(string.Join(" ", st.Select(x => Tsql.Render(new[] { x })))));
                    if (Program.Log) Console.Error.WriteLine("sqlite: " + q);
                    if (q == null) { w.Done(doneToken, 0x01, 0, V72); continue; }
                    rowCount = RunOne(w, q, prms, doneToken);
                }
                catch (Exception e)
                {
                    var msg = e.Message;
                    // The error number is guessed from SQLite's message text, and the batch stops
                    // at the first failing statement. SQL Server reports the actual error number
                    // and carries on after many statement-level errors, such as a duplicate key.
                    int num = e is SqlError x && x.Number != 0 ? x.Number : msg.Contains("syntax error") ? 102 : msg.Contains("no such table") ? 208
                        : msg.Contains("no such column") ? 207 : msg.Contains("UNIQUE") ? 2627 : msg.Contains("constraint") ? 547 : 50000;
                    w.Error(num, msg, V72);
                    return true;
                }
            }
            return false;
        }
    }

    long RunOne(W w, string q, Dictionary<string, object> prms, byte doneToken)
    {
        var h = db.Handle;
        if (raw.sqlite3_prepare_v2(h, q, out sqlite3_stmt stmt, out string _) != raw.SQLITE_OK) throw Fail();
        using var _s = stmt;
        if (stmt == null || stmt.IsInvalid) { w.Done(doneToken, 0x01, 0, V72); return 0; }
        for (int i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
        {
            var name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
            if (prms == null || !prms.TryGetValue(name, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
            switch (Bind(v))
            {
                case long l: raw.sqlite3_bind_int64(stmt, i, l); break;
                case double d: raw.sqlite3_bind_double(stmt, i, d); break;
                case byte[] b: raw.sqlite3_bind_blob(stmt, i, b); break;
                case string s: raw.sqlite3_bind_text(stmt, i, s); break;
                default: raw.sqlite3_bind_null(stmt, i); break;
            }
        }
        int n = raw.sqlite3_column_count(stmt);
        var rows = new List<object[]>();
        int rc;
        while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
        {
            var v = new object[n];
            for (int i = 0; i < n; i++)
                v[i] = raw.sqlite3_column_type(stmt, i) switch
                {
                    raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, i),
                    raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, i),
                    raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, i).utf8_to_string(),
                    raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, i).ToArray(),
                    _ => DBNull.Value,
                };
            rows.Add(v);
        }
        if (rc != raw.SQLITE_DONE) throw Fail();
        if (n == 0)
        {
            var m = System.Text.RegularExpressions.Regex.Match(q, @"^\s*(insert|update|delete)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            ushort cur = !m.Success ? (ushort)0 : (ushort)(char.ToLowerInvariant(m.Groups[1].Value[0]) switch { 'i' => 0xC3, 'u' => 0xC5, _ => 0xC4 });
            long changed = m.Success ? raw.sqlite3_changes(h) : 0;
            w.Done(doneToken, (ushort)(m.Success ? 0x11 : 0x01), changed, V72, cur);
            return changed;
        }
        var decl = new string[n];
        for (int i = 0; i < n; i++) decl[i] = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
        if (decl.Any(x => x == null))
        {
            var hints = Tsql.SelectHints(q, TableCols);
            if (hints != null && hints.Count == n)
                for (int i = 0; i < n; i++) decl[i] ??= hints[i];
        }
        var cols = new Col[n];
        for (int i = 0; i < n; i++) cols[i] = MakeCol(raw.sqlite3_column_name(stmt, i).utf8_to_string() ?? "", decl[i], rows.Select(r => r[i]).Where(x => x is not DBNull).ToList());
        w.ColMetadata(cols, V71, V72);
        foreach (var row in rows) w.Row(cols, row);
        w.Done(doneToken, 0x11, rows.Count, V72);
        return rows.Count;
    }

    SqlError Fail() => new SqlError(0, raw.sqlite3_errmsg(db.Handle).utf8_to_string());

    static object Bind(object v) => v switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString(Tsql.DateFormat, CultureInfo.InvariantCulture),
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        string s => Tsql.NormDate(s) ?? s,
        _ => v,
    };

    Dictionary<string, string> TableCols(string table)
    {
        using var c = db.CreateCommand();
        c.CommandText = "SELECT name, type FROM pragma_table_info($t)";
        c.Parameters.AddWithValue("$t", table);
        using var rd = c.ExecuteReader();
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (rd.Read()) d[rd.GetString(0)] = rd.GetString(1);
        return d.Count == 0 ? null : d;
    }

    static Col MakeCol(string name, string decl, List<object> vals)
    {
        var c = new Col { Name = name };
        var t = (decl ?? "").ToLowerInvariant();
        int p1 = -1, p2 = 0;
        var m = System.Text.RegularExpressions.Regex.Match(t, @"\(\s*(\d+)\s*(?:,\s*(\d+))?");
        if (m.Success) { p1 = (int)Math.Min(int.MaxValue, long.Parse(m.Groups[1].Value)); p2 = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0; }
        if (t.StartsWith("bigint")) { c.K = Kind.Int; c.Len = 8; }
        else if (t.StartsWith("smallint")) { c.K = Kind.Int; c.Len = 2; }
        else if (t.StartsWith("tinyint")) { c.K = Kind.Int; c.Len = 1; }
        else if (t.StartsWith("int")) { c.K = Kind.Int; c.Len = vals.All(v => v is not long l || (l >= int.MinValue && l <= int.MaxValue)) ? 4 : 8; }
        else if (t.StartsWith("bit")) c.K = Kind.Bit;
        else if (t.StartsWith("float") || t.StartsWith("double")) { c.K = Kind.Float; c.Len = 8; }
        else if (t.StartsWith("real")) { c.K = Kind.Float; c.Len = 4; }
        else if (t.StartsWith("decimal") || t.StartsWith("numeric")) { c.K = Kind.Decimal; c.Prec = (byte)(p1 > 0 ? Math.Min(p1, 38) : 18); c.Scale = (byte)p2; }
        else if (t.Contains("money")) { c.K = Kind.Decimal; c.Prec = 19; c.Scale = 4; }
        else if (t.Contains("date") || t.Contains("time")) c.K = Kind.DateTime;
        else if (t.Contains("char") || t.Contains("text") || t.StartsWith("uniqueidentifier"))
            c.K = t.Contains("text") || p1 < 0 || p1 > 4000 || vals.Any(v => v.ToString().Length > 4000) ? Kind.NText : Kind.NVarChar;
        else if (t.Contains("binary") || t.Contains("image") || t.Contains("blob")) c.K = Kind.Binary;
        else if (vals.Count == 0 || vals.All(v => v is long)) { c.K = Kind.Int; c.Len = vals.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 4 : 8; }
        else if (vals.All(v => v is long || v is double)) { c.K = Kind.Float; c.Len = 8; }
        else if (vals.All(v => v is byte[])) c.K = Kind.Binary;
        else c.K = vals.Any(v => v.ToString().Length > 4000) ? Kind.NText : Kind.NVarChar;
        if (c.K == Kind.NVarChar) c.Len = Math.Max(1, Math.Min(p1 > 0 ? p1 : 4000, 4000)) * 2;
        return c;
    }
}

sealed class SqlError : Exception
{
    public int Number;
    public SqlError(int number, string msg) : base(msg) { Number = number; }
}

/// <summary>Writes TDS tokens (little endian) into a buffer.</summary>
sealed class W
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream ms = new();
    public byte[] ToArray() => ms.ToArray();
    public void B(byte b) => ms.WriteByte(b);
    public void Bytes(byte[] b) => ms.Write(b);
    public void U16(ushort v) => Bytes(BitConverter.GetBytes(v));
    public void I32(int v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string nv, string old)
    {
        B(0xE3); U16((ushort)(3 + 2 * (nv.Length + old.Length))); B(type); BVarChar(nv); BVarChar(old);
    }

    public long LastDone = -1;
    public void ClearMore() { ms.Position = LastDone; int b = ms.ReadByte(); ms.Position = LastDone; ms.WriteByte((byte)(b & ~1)); ms.Position = ms.Length; }
    public void Done(byte token, ushort status, long count, bool v72, ushort cur = 0xC1)
    {
        LastDone = ms.Length + 1;
        B(token); U16(status); U16(cur);
        if (v72) Bytes(BitConverter.GetBytes(count)); else I32((int)count);
    }

    public void Error(int number, string msg, bool v72)
    {
        if (msg.Length > 4000) msg = msg[..4000];
        const string server = "sqlite";
        B(0xAA); U16((ushort)(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + server.Length * 2 + 1 + (v72 ? 4 : 2)));
        I32(number); B(1); B(16); UsVarChar(msg); BVarChar(server); BVarChar("");
        if (v72) I32(1); else U16(1);
    }

    public void ColMetadata(Col[] cols, bool v71, bool v72)
    {
        B(0x81); U16((ushort)cols.Length);
        foreach (var c in cols)
        {
            if (v72) I32(0); else U16(0);
            // Every column is declared nullable whatever its constraints, unlike SQL Server, which
            // reports each column's real nullability.
            U16(0x0001); // nullable
            switch (c.K)
            {
                case Kind.Int: B(0x26); B((byte)c.Len); break;
                case Kind.Bit: B(0x68); B(1); break;
                case Kind.Float: B(0x6D); B((byte)c.Len); break;
                case Kind.Decimal: B(0x6A); B(17); B(c.Prec); B(c.Scale); break;
                // Every date or time column goes out as an 8-byte datetime with about 3.33 ms
                // resolution. SQL Server sends date, time and datetime2 columns as their own
                // types.
                case Kind.DateTime: B(0x6F); B(8); break;
                case Kind.NVarChar: B(0xE7); U16((ushort)c.Len); if (v71) Bytes(Collation); break;
                case Kind.Binary: B(0xA5); U16(8000); break;
                case Kind.NText:
                    B(0x63); I32(0x7FFFFFFE); if (v71) Bytes(Collation);
                    if (v72) B(0); else U16(0);
                    break;
            }
            BVarChar(c.Name.Length > 128 ? c.Name[..128] : c.Name);
        }
    }

    public void Row(Col[] cols, object[] row)
    {
        B(0xD1);
        for (int i = 0; i < cols.Length; i++) Value(cols[i], row[i]);
    }

    void Value(Col c, object v)
    {
        if (v is DBNull || v == null) { Null(c); return; }
        try
        {
            switch (c.K)
            {
                case Kind.Int:
                    {
                        long l = v is double d ? (long)d : v is string s ? (long)double.Parse(s, CultureInfo.InvariantCulture) : Convert.ToInt64(v);
                        B((byte)c.Len);
                        if (c.Len == 1) B((byte)l); else if (c.Len == 2) U16((ushort)(short)l); else if (c.Len == 4) I32((int)l); else Bytes(BitConverter.GetBytes(l));
                        return;
                    }
                case Kind.Bit: B(1); B((byte)(Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0 ? 1 : 0)); return;
                case Kind.Float:
                    {
                        double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                        B((byte)c.Len); if (c.Len == 4) Bytes(BitConverter.GetBytes((float)d)); else Bytes(BitConverter.GetBytes(d));
                        return;
                    }
                case Kind.Decimal:
                    {
                        decimal m = v is string s ? decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                        var mag = new BigInteger(Math.Round(Math.Abs(m) * (decimal)Math.Pow(10, c.Scale)));
                        var bytes = new byte[16]; var mb = mag.ToByteArray(); Array.Copy(mb, bytes, Math.Min(16, mb.Length));
                        B(17); B((byte)(m < 0 ? 0 : 1)); Bytes(bytes);
                        return;
                    }
                case Kind.DateTime:
                    {
                        var dt = Tsql.ParseStored(v);
                        if (dt == null) { Null(c); return; }
                        var base0 = new DateTime(1900, 1, 1);
                        B(8); I32((dt.Value.Date - base0).Days);
                        I32((int)Math.Round(dt.Value.TimeOfDay.TotalMilliseconds * 0.3));
                        return;
                    }
                case Kind.NVarChar:
                    {
                        var b = Encoding.Unicode.GetBytes(Str(v)); U16((ushort)b.Length); Bytes(b); return;
                    }
                case Kind.NText:
                    {
                        var b = Encoding.Unicode.GetBytes(Str(v));
                        B(16); Bytes(new byte[16]); Bytes(new byte[8]); I32(b.Length); Bytes(b); return;
                    }
                case Kind.Binary:
                    {
                        // Binary values are cut to 8000 bytes to fit the varbinary(8000) declared
                        // in the metadata, whereas SQL Server returns varbinary(max) data in full.
                        var b = v as byte[] ?? Encoding.UTF8.GetBytes(Str(v)); if (b.Length > 8000) b = b[..8000];
                        U16((ushort)b.Length); Bytes(b); return;
                    }
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { Null(c); }
    }

    static string Str(object v) => v switch { double d => d.ToString("R", CultureInfo.InvariantCulture), byte[] b => Convert.ToHexString(b), _ => Convert.ToString(v, CultureInfo.InvariantCulture) };

    void Null(Col c)
    {
        switch (c.K)
        {
            case Kind.NVarChar or Kind.Binary: U16(0xFFFF); break;
            case Kind.NText: B(0); break;
            default: B(0); break;
        }
    }
}
