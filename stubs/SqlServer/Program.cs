// Stand-in for Microsoft SQL Server, which cannot be had here. It speaks TDS (the protocol of
// System.Data.SqlClient) on 127.0.0.1 and runs every request on SQLite, one file <name>.db per
// database in a data folder, after rewriting the T-SQL forms the project sends.
// Usage: dotnet SqlServer.dll [port=1433] [datadir=./sqldata]
// Supported: PRELOGIN (no encryption), LOGIN7, SQL batches, RPC sp_executesql, transactions; T-SQL
// batches without semicolons, [brackets], dbo., SET options, ON [PRIMARY], CLUSTERED, WITH (...),
// IDENTITY(1,1), timestamp (rowversion), ALTER TABLE ADD CONSTRAINT FOREIGN KEY / DEFAULT ... FOR,
// IF cond statement, sys.triggers with OBJECT_ID, CREATE DATABASE, GETDATE, ISNULL, SCOPE_IDENTITY,
// TOP n, and AFTER INSERT triggers made of DECLARE / SET @x = / INSERT ... SELECT ... FROM inserted,
// run as SQL Server runs them: once per INSERT statement, with the rows it added as inserted.
// DateTime values are stored as sortable text (yyyy-MM-dd HH:mm:ss.fff).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

class SqlError : Exception
{
    public int Number, Class = 16;

    public SqlError(int number, string message) : base(message)
    {
        Number = number;
    }
}

/// <summary>One result of a statement: a row set (Kinds/Rows) or a row count (-1 = none).</summary>
class Result
{
    public string[] Names;
    public int[] Kinds;
    public List<object[]> Rows;
    public long Count = -1;
}

static class Program
{
    static string dataDir;
    static readonly Dictionary<string, SqliteConnection> dbs = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : "sqldata");
        Directory.CreateDirectory(dataDir);
        OpenDb("master", false);
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", data in " + dataDir);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }

    /// <summary>The open SQLite connection of a database (also its lock), or null when it does not exist.</summary>
    public static SqliteConnection OpenDb(string name, bool create)
    {
        lock (dbs)
        {
            string path = Path.Combine(dataDir, name + ".db");
            bool exists = dbs.ContainsKey(name) || File.Exists(path) || name.Equals("master", StringComparison.OrdinalIgnoreCase);
            if (create && exists)
                throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
            if (!exists && !create)
                return null;
            if (!dbs.TryGetValue(name, out SqliteConnection db))
            {
                db = new SqliteConnection("Data Source=" + path + ";Foreign Keys=True;Pooling=False");
                db.Open();
                dbs[name] = db;
            }
            return db;
        }
    }
}

/// <summary>One client connection, on its own thread.</summary>
class Session
{
    readonly TcpClient client;
    readonly NetworkStream ns;
    SqliteConnection db;
    bool inTransaction;
    long transactionId;

    public Session(TcpClient client)
    {
        this.client = client;
        ns = client.GetStream();
    }

    public void Run()
    {
        try
        {
            byte[] p;
            int type;
            while ((p = Read(out type)) != null)
            {
                if (type == 0x12)
                    Send(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 12, 0, 7, 0xD0, 0, 0, 2 });
                else if (type == 0x10 && !Login(p))
                    break;
                else if (type == 0x01)
                    Request(Encoding.Unicode.GetString(p, Headers(p), p.Length - Headers(p)), new List<KeyValuePair<string, object>>(), false);
                else if (type == 0x03)
                    Rpc(p);
                else if (type == 0x0E)
                    Transaction(p);
                else if (type == 0x06)
                    Send(Tokens(w => Done(w, 0xFD, 0x20, 0, 0)));
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
        {
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
        finally
        {
            if (inTransaction)
                EndTransaction("ROLLBACK");
            client.Close();
        }
    }

    static int Headers(byte[] p)
    {
        return BitConverter.ToInt32(p, 0);
    }

    bool Login(byte[] p)
    {
        int ib = BitConverter.ToUInt16(p, 68), cch = BitConverter.ToUInt16(p, 70);
        string name = cch == 0 ? "master" : Encoding.Unicode.GetString(p, ib, cch * 2);
        db = Program.OpenDb(name, false);
        if (db == null)
        {
            Send(Tokens(w =>
            {
                Error(w, new SqlError(4060, "Cannot open database \"" + name + "\" requested by the login. The login failed.") { Class = 11 });
                Done(w, 0xFD, 2, 0, 0);
            }));
            return false;
        }
        Send(Tokens(w =>
        {
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
            w.Write((byte)0xAD);
            w.Write((ushort)50);
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarchar(w, "Microsoft SQL Server");
            w.Write(new byte[] { 12, 0, 7, 0xD0 });
            Done(w, 0xFD, 0, 0, 0);
        }));
        return true;
    }

    /// <summary>sp_executesql: statement, declarations, then the typed parameters.</summary>
    void Rpc(byte[] p)
    {
        int pos = Headers(p);
        if (BitConverter.ToUInt16(p, pos) != 0xFFFF)
        {
            Send(Tokens(w => { Error(w, new SqlError(2812, "Only sp_executesql is supported.")); Done(w, 0xFD, 2, 0, 0); }));
            return;
        }
        pos += 6;
        var values = new List<KeyValuePair<string, object>>();
        try
        {
            while (pos < p.Length)
            {
                string name = Encoding.Unicode.GetString(p, pos + 1, p[pos] * 2);
                pos += 1 + p[pos] * 2 + 1;
                values.Add(new KeyValuePair<string, object>(name, Value(p, ref pos)));
            }
        }
        catch (NotSupportedException e)
        {
            Send(Tokens(w => { Error(w, new SqlError(8016, e.Message)); Done(w, 0xFD, 2, 0, 0); }));
            return;
        }
        Request((string)values[0].Value, values.Skip(2).ToList(), true);
    }

    static object Value(byte[] p, ref int pos)
    {
        byte type = p[pos++];
        if (type == 0xE7 || type == 0xA7)
        {
            int max = BitConverter.ToUInt16(p, pos);
            pos += 7;
            var bytes = new MemoryStream();
            if (max == 0xFFFF)
            {
                ulong total = BitConverter.ToUInt64(p, pos);
                pos += 8;
                if (total == ulong.MaxValue)
                    return null;
                for (int n; (n = BitConverter.ToInt32(p, pos)) != 0; pos += 4 + n)
                    bytes.Write(p, pos + 4, n);
                pos += 4;
            }
            else
            {
                int n = BitConverter.ToUInt16(p, pos);
                pos += 2;
                if (n == 0xFFFF)
                    return null;
                bytes.Write(p, pos, n);
                pos += n;
            }
            return (type == 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(bytes.ToArray());
        }
        if (type == 0x63)
        {
            pos += 9;
            int n = BitConverter.ToInt32(p, pos);
            pos += 4;
            if (n < 0)
                return null;
            pos += n;
            return Encoding.Unicode.GetString(p, pos - n, n);
        }
        int len = p[pos + 1];
        pos += 2 + len;
        int at = pos - len;
        if (len == 0)
            return null;
        switch (type)
        {
            case 0x26:
                return len == 1 ? p[at] : len == 2 ? BitConverter.ToInt16(p, at) : len == 4 ? BitConverter.ToInt32(p, at) : BitConverter.ToInt64(p, at);
            case 0x6D:
                return len == 4 ? BitConverter.ToSingle(p, at) : BitConverter.ToDouble(p, at);
            case 0x68:
                return p[at] != 0;
            case 0x6F:
                if (len == 4)
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(p, at)).AddMinutes(BitConverter.ToUInt16(p, at + 2));
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(p, at)).AddMilliseconds((long)(BitConverter.ToUInt32(p, at + 4) * 10 / 3.0 + 0.5));
        }
        throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
    }

    /// <summary>Begin (5), commit (7), rollback (8): the session holds its database's lock in between.</summary>
    void Transaction(byte[] p)
    {
        int kind = BitConverter.ToUInt16(p, Headers(p));
        Send(Tokens(w =>
        {
            byte[] id = BitConverter.GetBytes(kind == 5 ? ++transactionId : transactionId);
            w.Write(new byte[] { 0xE3, 11, 0, (byte)(kind == 5 ? 8 : kind == 7 ? 9 : 10) });
            if (kind == 5)
            {
                Monitor.Enter(db);
                new SqliteCommand("BEGIN", db).ExecuteNonQuery();
                inTransaction = true;
                w.Write((byte)8);
                w.Write(id);
                w.Write((byte)0);
            }
            else
            {
                if (inTransaction)
                    EndTransaction(kind == 7 ? "COMMIT" : "ROLLBACK");
                w.Write((byte)0);
                w.Write((byte)8);
                w.Write(id);
            }
            Done(w, 0xFD, 0, 0, 0);
        }));
    }

    void EndTransaction(string sql)
    {
        inTransaction = false;
        try
        {
            new SqliteCommand(sql, db).ExecuteNonQuery();
        }
        finally
        {
            Monitor.Exit(db);
        }
    }

    void Request(string sql, List<KeyValuePair<string, object>> values, bool rpc)
    {
        var results = new List<Result>();
        SqlError error = null;
        lock (db)
        {
            try
            {
                TSql.Execute(db, sql, values, results);
            }
            catch (Exception e)
            {
                error = TSql.ToError(e);
            }
        }
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        Send(Tokens(w =>
        {
            for (int i = 0; i < results.Count; i++)
            {
                Result r = results[i];
                int more = rpc || error != null || i < results.Count - 1 ? 1 : 0;
                if (r.Rows != null)
                {
                    Rows(w, r);
                    Done(w, done, 0x10 | more, 0xC1, r.Rows.Count);
                }
                else
                    Done(w, done, (r.Count >= 0 ? 0x10 : 0) | more, 0xC3, Math.Max(r.Count, 0));
            }
            if (error != null)
                Error(w, error);
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, error != null ? 2 : 0, 0xE0, 0);
            }
            else if (error != null || results.Count == 0)
                Done(w, 0xFD, error != null ? 2 : 0, 0, 0);
        }));
    }

    // Kinds: 0 int, 1 bigint, 2 float, 3 bit, 4 nvarchar, 5 datetime, 6 timestamp (binary(8)).
    static readonly byte[][] TypeInfo =
    {
        new byte[] { 0x26, 4 }, new byte[] { 0x26, 8 }, new byte[] { 0x6D, 8 }, new byte[] { 0x68, 1 },
        new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 }, new byte[] { 0x6F, 8 }, new byte[] { 0xAD, 8, 0 }
    };

    static void Rows(BinaryWriter w, Result r)
    {
        w.Write((byte)0x81);
        w.Write((ushort)r.Names.Length);
        for (int i = 0; i < r.Names.Length; i++)
        {
            w.Write(0);
            w.Write((ushort)9);
            w.Write(TypeInfo[r.Kinds[i]]);
            BVarchar(w, r.Names[i]);
        }
        foreach (object[] row in r.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object v = row[i];
                int kind = r.Kinds[i];
                if (v == null)
                    w.Write(kind == 4 || kind == 6 ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                else if (kind == 0)
                    w.Write(new byte[] { 4 }.Concat(BitConverter.GetBytes((int)(long)v)).ToArray());
                else if (kind == 1)
                    w.Write(new byte[] { 8 }.Concat(BitConverter.GetBytes((long)v)).ToArray());
                else if (kind == 2)
                    w.Write(new byte[] { 8 }.Concat(BitConverter.GetBytes((double)v)).ToArray());
                else if (kind == 3)
                    w.Write(new byte[] { 1, (byte)((bool)v ? 1 : 0) });
                else if (kind == 4)
                {
                    w.Write((ushort)(((string)v).Length * 2));
                    w.Write(Encoding.Unicode.GetBytes((string)v));
                }
                else if (kind == 5)
                {
                    DateTime d = (DateTime)v;
                    w.Write((byte)8);
                    w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                }
                else
                {
                    w.Write((ushort)8);
                    w.Write(BitConverter.GetBytes((long)v).Reverse().ToArray());
                }
            }
        }
    }

    static void Error(BinaryWriter w, SqlError e)
    {
        var body = new MemoryStream();
        var b = new BinaryWriter(body);
        b.Write(e.Number);
        b.Write((byte)1);
        b.Write((byte)e.Class);
        b.Write((ushort)e.Message.Length);
        b.Write(Encoding.Unicode.GetBytes(e.Message));
        BVarchar(b, "SqlServer");
        BVarchar(b, "");
        b.Write(1);
        w.Write((byte)0xAA);
        w.Write((ushort)body.Length);
        w.Write(body.ToArray());
    }

    static void Done(BinaryWriter w, byte token, int status, int command, long count)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(count);
    }

    static void BVarchar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static byte[] Tokens(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        write(new BinaryWriter(ms));
        return ms.ToArray();
    }

    /// <summary>Reads one whole client message (all its packets); null when the client has gone.</summary>
    byte[] Read(out int type)
    {
        var message = new MemoryStream();
        byte[] h = new byte[8];
        type = 0;
        do
        {
            if (!Fill(h))
                return null;
            type = h[0];
            byte[] data = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(data))
                return null;
            message.Write(data, 0, data.Length);
        }
        while ((h[1] & 1) == 0);
        return message.ToArray();
    }

    bool Fill(byte[] buffer)
    {
        for (int n = 0, r; n < buffer.Length; n += r)
            if ((r = ns.Read(buffer, n, buffer.Length - n)) == 0)
                return false;
        return true;
    }

    void Send(byte[] payload)
    {
        const int size = 4088;
        byte id = 1;
        for (int at = 0; at < payload.Length || at == 0; at += size)
        {
            int n = Math.Min(size, payload.Length - at);
            bool last = at + n >= payload.Length;
            ns.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }, 0, 8);
            ns.Write(payload, at, n);
            if (last)
                break;
        }
    }
}

/// <summary>Splits a T-SQL batch into statements, rewrites each into SQLite and runs it.</summary>
static class TSql
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    const string Name = @"(""[^""]*""|\w+)";
    static readonly Regex TokenRx = new Regex(@"\s+|--[^\n]*|/\*.*?\*/|N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|""(?:[^""]|"""")*""|@@?\w+|[\p{L}_#][\w#$]*|\d+(?:\.\d+)?(?:[eE][+-]?\d+)?|<=|>=|<>|!=|.", RegexOptions.Singleline);
    static readonly HashSet<string> TypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "int", "bigint", "smallint", "tinyint", "bit", "float", "real", "varchar", "nvarchar", "char", "nchar",
        "text", "ntext", "datetime", "smalldatetime", "date", "timestamp", "rowversion"
    };

    public static void Execute(SqliteConnection db, string sql, List<KeyValuePair<string, object>> values, List<Result> results)
    {
        bool skip = false;
        foreach (List<string> st in Split(Tokenize(sql)))
        {
            string first = st[0].ToUpperInvariant(), second = st.Count > 1 ? st[1].ToUpperInvariant() : "";
            if (skip)
                skip = false;
            else if (first == "IF")
                skip = Convert.ToInt64(Run(db, "SELECT CASE WHEN " + Sql(st.Skip(1)) + " THEN 1 ELSE 0 END", values).Rows[0][0]) == 0;
            else if (first == "SET" && !second.StartsWith("@"))
                results.Add(new Result());
            else if (first == "CREATE" && second == "DATABASE")
            {
                Program.OpenDb(Unquote(st[2]), true);
                results.Add(new Result());
            }
            else if (first == "CREATE" && second == "TABLE")
                results.Add(CreateTable(db, Sql(st)));
            else if (first == "CREATE" && second == "TRIGGER")
                results.Add(CreateTrigger(db, st));
            else if (first == "ALTER" && second == "TABLE")
                results.Add(AlterTable(db, Sql(st)));
            else
            {
                Result r = first == "INSERT" ? Insert(db, Sql(st), values) : Run(db, Sql(st), values);
                if (r.Rows == null && first != "INSERT" && first != "UPDATE" && first != "DELETE")
                    r.Count = -1;
                results.Add(r);
            }
        }
    }

    /// <summary>Tokens with [names] turned into "names" (bare for type names), N'' into '', and dbo. dropped.</summary>
    static List<string> Tokenize(string sql)
    {
        var tokens = new List<string>();
        foreach (Match m in TokenRx.Matches(sql))
        {
            string s = m.Value;
            if (char.IsWhiteSpace(s[0]) || s.StartsWith("--") || s.StartsWith("/*"))
                continue;
            if (s.StartsWith("N'"))
                s = s.Substring(1);
            else if (s[0] == '[')
            {
                s = s.Substring(1, s.Length - 2).Replace("]]", "]");
                s = TypeNames.Contains(s) ? s : Quote(s);
            }
            if (s == "." && tokens.Count > 0 && Unquote(tokens[tokens.Count - 1]).Equals("dbo", StringComparison.OrdinalIgnoreCase))
                tokens.RemoveAt(tokens.Count - 1);
            else
                tokens.Add(s);
        }
        return tokens;
    }

    /// <summary>Splits at ; and before each statement keyword outside parentheses. CREATE TRIGGER / VIEW runs to the end.</summary>
    static List<List<string>> Split(List<string> t)
    {
        var list = new List<List<string>>();
        var cur = new List<string>();
        int depth = 0;
        for (int i = 0; i < t.Count; i++)
        {
            string u = t[i].ToUpperInvariant();
            if (depth == 0 && cur.Count > 0 && (u == ";" || StartsStatement(cur, t, i, u)))
            {
                list.Add(cur);
                cur = new List<string>();
            }
            if (u == ";" && depth == 0)
                continue;
            depth += u == "(" ? 1 : u == ")" ? -1 : 0;
            cur.Add(t[i]);
            if (cur.Count == 2 && cur[0].ToUpperInvariant() == "CREATE" && (u == "TRIGGER" || u == "VIEW"))
            {
                cur.AddRange(t.Skip(i + 1));
                while (cur[cur.Count - 1] == ";")
                    cur.RemoveAt(cur.Count - 1);
                break;
            }
        }
        if (cur.Count > 0)
            list.Add(cur);
        return list;
    }

    static bool StartsStatement(List<string> cur, List<string> t, int i, string u)
    {
        string first = cur[0].ToUpperInvariant(), prev = cur[cur.Count - 1].ToUpperInvariant();
        switch (u)
        {
            case "CREATE":
            case "ALTER":
            case "DECLARE":
            case "IF":
            case "INSERT":
                return true;
            case "UPDATE":
            case "DELETE":
                return prev != "ON";
            case "DROP":
                return first != "ALTER";
            case "SELECT":
                return !new[] { "UNION", "ALL", "EXCEPT", "INTERSECT" }.Contains(prev)
                    && !(first == "INSERT" && !cur.Any(x => x.ToUpperInvariant() == "VALUES"));
            case "SET":
                return i + 2 < t.Count && (t[i + 1].StartsWith("@") || new[] { "ON", "OFF" }.Contains(t[i + 2].ToUpperInvariant()));
        }
        return false;
    }

    /// <summary>The statement's text for SQLite, with the general rewrites applied outside string literals.</summary>
    static string Sql(IEnumerable<string> tokens)
    {
        var strings = new List<string>();
        string s = string.Join(" ", tokens.Select(x =>
        {
            if (x[0] != '\'')
                return x;
            strings.Add(x);
            return "§" + (strings.Count - 1) + "§";
        }));
        s = Regex.Replace(s, @"\bON ""PRIMARY""|\b(NON)?CLUSTERED\b|\bWITH \( [^()]* \)", "", I);
        s = Regex.Replace(s, @"\b(n?varchar|varbinary) \( max \)", "$1", I);
        s = Regex.Replace(s, @"\bISNULL \(", "IFNULL (", I);
        s = Regex.Replace(s, @"\bSCOPE_IDENTITY \( \)|@@IDENTITY\b", "last_insert_rowid()", I);
        s = Regex.Replace(s, @"\bOBJECT_ID \( §(\d+)§ \)", m => "'" + Unquote(strings[int.Parse(m.Groups[1].Value)].Trim('\'').Split('.').Last().Replace("[", "").Replace("]", "")) + "'", I);
        s = Regex.Replace(s, @"\bsys \. triggers\b", "(SELECT name, name AS object_id FROM sqlite_master WHERE type = 'trigger')", I);
        s = Regex.Replace(s, @"\bGETDATE \( \)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", I);
        Match top = Regex.Match(s, @"^SELECT (DISTINCT )?TOP (?:\( (\S+) \)|(\S+)) ", I);
        if (top.Success)
            s = "SELECT " + top.Groups[1].Value + s.Substring(top.Length) + " LIMIT " + top.Groups[2].Value + top.Groups[3].Value;
        return Regex.Replace(s, "§(\\d+)§", m => strings[int.Parse(m.Groups[1].Value)]);
    }

    /// <summary>IDENTITY becomes INTEGER (a rowid alias when it is the primary key, else filled by a trigger);
    /// timestamp is set from the database's counter __rowversion by triggers on every insert and update.</summary>
    static Result CreateTable(SqliteConnection db, string s)
    {
        var identity = new List<string>();
        var rowversion = new List<string>();
        s = Regex.Replace(s, Name + @" (?:big)?int IDENTITY \( \d+ , \d+ \)( NOT NULL)?", m => { identity.Add(m.Groups[1].Value); return m.Groups[1].Value + " INTEGER"; }, I);
        s = Regex.Replace(s, Name + @" (?:timestamp|rowversion)( NOT NULL)?\b", m => { rowversion.Add(m.Groups[1].Value); return m.Groups[1].Value + " timestamp NOT NULL DEFAULT 0"; }, I);
        string table = Quote(Unquote(Regex.Match(s, "^CREATE TABLE " + Name, I).Groups[1].Value));
        Exec(db, s);
        foreach (string c in identity)
        {
            string pk = "SELECT COUNT(*) FROM pragma_table_info(" + Literal(table) + ") WHERE pk > 0";
            if (Convert.ToInt64(Run(db, pk, null).Rows[0][0]) != 1 || Run(db, pk + " AND name = " + Literal(c) + " COLLATE NOCASE", null).Rows[0][0].Equals(0L))
                Exec(db, "CREATE TRIGGER " + Quote("__id_" + Unquote(table)) + " AFTER INSERT ON " + table + " WHEN NEW." + c + " IS NULL BEGIN UPDATE " + table + " SET " + c + " = NEW.rowid WHERE rowid = NEW.rowid; END");
        }
        foreach (string c in rowversion)
        {
            Exec(db, "CREATE TABLE IF NOT EXISTS __rowversion (v INTEGER NOT NULL)");
            Exec(db, "INSERT INTO __rowversion SELECT 0 WHERE NOT EXISTS (SELECT 1 FROM __rowversion)");
            string bump = " BEGIN UPDATE __rowversion SET v = v + 1; UPDATE " + table + " SET " + c + " = (SELECT v FROM __rowversion) WHERE rowid = NEW.rowid; END";
            Exec(db, "CREATE TRIGGER " + Quote("__rvi_" + Unquote(table)) + " AFTER INSERT ON " + table + bump);
            Exec(db, "CREATE TRIGGER " + Quote("__rvu_" + Unquote(table)) + " AFTER UPDATE ON " + table + " WHEN NEW." + c + " IS OLD." + c + bump);
        }
        return new Result();
    }

    /// <summary>ADD CONSTRAINT ... FOREIGN KEY / DEFAULT ... FOR rebuild the table; CHECK CONSTRAINT does nothing.</summary>
    static Result AlterTable(SqliteConnection db, string s)
    {
        Match m;
        if ((m = Regex.Match(s, "^ALTER TABLE " + Name + " (?:WITH (?:NO)?CHECK )?ADD (CONSTRAINT " + Name + " FOREIGN KEY .*)$", I)).Success)
        {
            string parent = Regex.Match(m.Groups[2].Value, "REFERENCES " + Name, I).Groups[1].Value;
            if (Run(db, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = " + Literal(parent) + " COLLATE NOCASE", null).Rows.Count == 0)
                throw new SqlError(1767, "Foreign key '" + Unquote(m.Groups[3].Value) + "' references invalid table '" + Unquote(parent) + "'.");
            Rebuild(db, m.Groups[1].Value, sql => sql.Substring(0, sql.LastIndexOf(')')) + ", " + m.Groups[2].Value + " )");
        }
        else if ((m = Regex.Match(s, "^ALTER TABLE " + Name + " ADD (CONSTRAINT " + Name + " DEFAULT .*) FOR " + Name + "$", I)).Success)
            Rebuild(db, m.Groups[1].Value, sql =>
            {
                int open = sql.IndexOf('(');
                List<string> parts = SplitTop(sql.Substring(open + 1, sql.LastIndexOf(')') - open - 1));
                int col = parts.FindIndex(x => Unquote(Tokenize(x)[0]).Equals(Unquote(m.Groups[4].Value), StringComparison.OrdinalIgnoreCase));
                if (col < 0)
                    throw new SqlError(207, "Invalid column name '" + Unquote(m.Groups[4].Value) + "'.");
                parts[col] += " " + m.Groups[2].Value;
                return sql.Substring(0, open + 1) + string.Join(",", parts) + " )";
            });
        else if (!Regex.IsMatch(s, "^ALTER TABLE " + Name + " (?:NO)?CHECK CONSTRAINT ", I))
            Exec(db, s);
        return new Result();
    }

    static void Rebuild(SqliteConnection db, string table, Func<string, string> change)
    {
        string t = Literal(Unquote(table));
        Result r = Run(db, "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = " + t + " COLLATE NOCASE", null);
        if (r.Rows.Count == 0)
            throw new SqlError(4902, "Cannot find the object \"" + Unquote(table) + "\" because it does not exist or you do not have permissions.");
        string sql = change(Regex.Replace((string)r.Rows[0][0], "^CREATE TABLE " + Name, "CREATE TABLE \"__rebuild\"", I));
        List<object[]> others = Run(db, "SELECT sql FROM sqlite_master WHERE type IN ('trigger', 'index') AND sql IS NOT NULL AND tbl_name = " + t + " COLLATE NOCASE", null).Rows;
        Exec(db, "PRAGMA foreign_keys = OFF");
        Exec(db, "PRAGMA legacy_alter_table = ON");
        try
        {
            Exec(db, "SAVEPOINT rebuild");
            Exec(db, sql);
            Exec(db, "INSERT INTO \"__rebuild\" SELECT * FROM " + table);
            Exec(db, "DROP TABLE " + table);
            Exec(db, "ALTER TABLE \"__rebuild\" RENAME TO " + table);
            foreach (object[] o in others)
                Exec(db, (string)o[0]);
            Exec(db, "RELEASE rebuild");
        }
        catch
        {
            Exec(db, "ROLLBACK TO rebuild");
            Exec(db, "RELEASE rebuild");
            throw;
        }
        finally
        {
            Exec(db, "PRAGMA legacy_alter_table = OFF");
            Exec(db, "PRAGMA foreign_keys = ON");
        }
    }

    /// <summary>An AFTER INSERT trigger whose body declares variables, sets them from expressions and inserts rows
    /// selected from inserted: each variable becomes its expression, converted to its type. The SQLite trigger of
    /// that name never fires; it keeps the body for Insert.</summary>
    static Result CreateTrigger(SqliteConnection db, List<string> st)
    {
        int at = st.FindIndex(x => x.ToUpperInvariant() == "AS");
        Match head = Regex.Match(Sql(st.Take(at + 1)), "^CREATE TRIGGER " + Name + " ON " + Name + " (?:AFTER|FOR) INSERT AS$", I);
        if (!head.Success)
            throw new SqlError(50000, "Only AFTER INSERT triggers are supported.");
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var actions = new List<string>();
        foreach (List<string> b in Split(st.Skip(at + 1).ToList()))
        {
            string first = b[0].ToUpperInvariant(), text = Sql(b);
            Match m;
            if (first == "DECLARE")
                foreach (Match d in Regex.Matches(text, @"(@\w+) (\w+)"))
                {
                    types[d.Groups[1].Value] = d.Groups[2].Value.ToLowerInvariant();
                    vars[d.Groups[1].Value] = "NULL";
                }
            else if ((m = Regex.Match(text, @"^SET (@\w+) = (.*)$", I | RegexOptions.Singleline)).Success)
                vars[m.Groups[1].Value] = Cast(types, m.Groups[1].Value, Substitute(m.Groups[2].Value, vars));
            else if (first == "INSERT")
                actions.Add(Substitute(text, vars));
            else if (first != "SET")
                throw new SqlError(50000, "Not supported in a trigger: " + text);
        }
        Exec(db, "CREATE TRIGGER " + head.Groups[1].Value + " AFTER INSERT ON " + head.Groups[2].Value + " WHEN 0 BEGIN SELECT '"
            + string.Join("; ", actions).Replace("'", "''") + "'; END");
        return new Result();
    }

    /// <summary>An INSERT, then the body of each trigger of its table once, over a temp table inserted of the rows it
    /// added; a failing body undoes the INSERT, and last_insert_rowid (SCOPE_IDENTITY) stays the INSERT's.</summary>
    static Result Insert(SqliteConnection db, string sql, List<KeyValuePair<string, object>> values)
    {
        string table = Regex.Match(sql, "^INSERT (?:INTO )?" + Name, I).Groups[1].Value;
        List<string> bodies = Run(db, "SELECT sql FROM sqlite_master WHERE type = 'trigger' AND tbl_name = " + Literal(table) + " COLLATE NOCASE", null).Rows
            .Select(x => Regex.Match((string)x[0], " WHEN 0 BEGIN SELECT '(.*)'; END$", RegexOptions.Singleline)).Where(m => m.Success)
            .Select(m => m.Groups[1].Value.Replace("''", "'")).ToList();
        if (bodies.Count == 0)
            return Run(db, sql, values);
        Exec(db, "SAVEPOINT tsql_insert");
        try
        {
            object before = Run(db, "SELECT IFNULL(MAX(rowid), 0) FROM " + table, null).Rows[0][0];
            Result r = Run(db, sql, values);
            object id = Run(db, "SELECT last_insert_rowid()", null).Rows[0][0];
            Exec(db, "CREATE TEMP TABLE inserted AS SELECT * FROM " + table + " WHERE rowid > " + before);
            foreach (string body in bodies)
                Exec(db, body);
            Exec(db, "DROP TABLE temp.inserted; CREATE TEMP TABLE __identity (x); INSERT INTO __identity (rowid) VALUES (" + id + "); DROP TABLE __identity; RELEASE tsql_insert");
            return r;
        }
        catch
        {
            Exec(db, "ROLLBACK TO tsql_insert; RELEASE tsql_insert");
            throw;
        }
    }

    static string Substitute(string s, Dictionary<string, string> vars)
    {
        return Regex.Replace(s, @"@\w+", m =>
        {
            if (!vars.TryGetValue(m.Value, out string v))
                throw new SqlError(137, "Must declare the scalar variable \"" + m.Value + "\".");
            return "(" + v + ")";
        });
    }

    static string Cast(Dictionary<string, string> types, string name, string e)
    {
        string t = types.TryGetValue(name, out string x) ? x : "";
        string to = t.Contains("int") || t == "bit" ? "INTEGER" : t == "float" || t == "real" ? "REAL" : t.Contains("char") ? "TEXT" : null;
        return to == null ? e : "CAST((" + e + ") AS " + to + ")";
    }

    static void Exec(SqliteConnection db, string sql)
    {
        using (var com = new SqliteCommand(sql, db))
            com.ExecuteNonQuery();
    }

    /// <summary>Runs one statement: a row set with T-SQL column kinds, or the number of rows changed.</summary>
    static Result Run(SqliteConnection db, string sql, List<KeyValuePair<string, object>> values)
    {
        using (var com = new SqliteCommand(sql, db))
        {
            foreach (var v in values ?? new List<KeyValuePair<string, object>>())
                if (sql.IndexOf(v.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    com.Parameters.AddWithValue(v.Key, v.Value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : v.Value ?? DBNull.Value);
            using (SqliteDataReader r = com.ExecuteReader())
            {
                if (r.FieldCount == 0)
                    return new Result { Count = r.RecordsAffected };
                var result = new Result { Names = new string[r.FieldCount], Kinds = new int[r.FieldCount], Rows = new List<object[]>() };
                var small = new bool[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++)
                {
                    result.Names[i] = Regex.IsMatch(r.GetName(i), @"[ (]") ? "" : r.GetName(i);
                    result.Kinds[i] = -1;
                }
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        object v = r.GetValue(i);
                        if (v is DBNull)
                            continue;
                        if (result.Kinds[i] < 0)
                        {
                            string t = r.GetDataTypeName(i).ToLowerInvariant();
                            if (t == "text" && Regex.IsMatch((string)v, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$"))
                                t = "datetime";
                            result.Kinds[i] = Kind(t);
                            small[i] = t == "smalldatetime";
                        }
                        row[i] = Value(v, result.Kinds[i], small[i]);
                    }
                    result.Rows.Add(row);
                }
                for (int i = 0; i < r.FieldCount; i++)
                {
                    // An empty result still reports the declared types of table and view columns.
                    if (result.Kinds[i] < 0)
                        result.Kinds[i] = result.Rows.Count == 0 ? Kind(r.GetDataTypeName(i).ToLowerInvariant()) : 4;
                    if (result.Kinds[i] == 0 && result.Rows.Any(x => x[i] != null && (long)x[i] != (int)(long)x[i]))
                        result.Kinds[i] = 1;
                }
                return result;
            }
        }
    }

    static int Kind(string t)
    {
        return t.Contains("bigint") ? 1 : t.Contains("int") ? 0 : t == "bit" ? 3 : t.Contains("date") ? 5 : t.Contains("timestamp") ? 6
            : t.Contains("float") || t.Contains("real") || t.Contains("doub") ? 2 : 4;
    }

    static object Value(object v, int kind, bool small)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        switch (kind)
        {
            case 0:
            case 1:
            case 6:
                return v is double d ? (long)d : v is long ? v : (long)double.Parse(v.ToString(), c);
            case 2:
                return Convert.ToDouble(v, c);
            case 3:
                return Convert.ToDouble(v, c) != 0;
            case 5:
                DateTime t = DateTime.Parse((string)v, c);
                return small ? new DateTime((t.Ticks + TimeSpan.TicksPerSecond * 30 - TimeSpan.TicksPerMillisecond) / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute) : t;
        }
        return v is double f ? f.ToString("R", c) : Convert.ToString(v, c);
    }

    public static SqlError ToError(Exception e)
    {
        if (e is SqlError s)
            return s;
        string m = e.Message;
        int n = m.Contains("already exists") ? 2714 : m.Contains("no such table") || m.Contains("no such view") ? 208 : m.Contains("no such trigger") ? 3701
            : m.Contains("no such column") ? 207 : m.Contains("UNIQUE constraint") ? 2627 : m.Contains("FOREIGN KEY") ? 547
            : m.Contains("NOT NULL") ? 515 : m.Contains("syntax error") ? 102 : 50000;
        return new SqlError(n, m);
    }

    static List<string> SplitTop(string s)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        char quote = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (quote != '\0')
                quote = ch == quote ? '\0' : quote;
            else if (ch == '\'' || ch == '"')
                quote = ch;
            else if (ch == '(' || ch == ')')
                depth += ch == '(' ? 1 : -1;
            else if (ch == ',' && depth == 0)
            {
                parts.Add(s.Substring(start, i - start));
                start = i + 1;
            }
        }
        parts.Add(s.Substring(start));
        return parts;
    }

    static string Quote(string name)
    {
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    static string Unquote(string name)
    {
        return name.StartsWith("\"") ? name.Substring(1, name.Length - 2).Replace("\"\"", "\"") : name;
    }

    static string Literal(string s)
    {
        return "'" + Unquote(s).Replace("'", "''") + "'";
    }
}
