// Stand-in for SQLite.Net-PCL, written for this project (the library is not served here).
// It offers only the members the app calls and stores for real through Microsoft.Data.Sqlite.
// Tables map a class's public read/write properties of simple types; [Ignore]d and other properties are skipped.
// DateTime is stored as ticks (INTEGER), or as round-trip ISO text when a connection is opened with
// storeDateTimeAsTicks = false; reading accepts either. Table<T>().Where filters in memory.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLite.Net.Attributes;
using SQLite.Net.Interop;

namespace SQLite.Net.Interop
{
    /// <summary>Marks the platform a connection runs on; this stand-in needs nothing from it.</summary>
    public interface ISQLitePlatform { }

    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadWrite = 2,
        Create = 4,
        /// <summary>Accepted; each connection keeps a private cache (shared cache would bring SQLITE_LOCKED errors).</summary>
        SharedCache = 0x20000
    }
}

namespace SQLite.Net.Platform.XamarinAndroid
{
    public class SQLitePlatformAndroidN : ISQLitePlatform { }
}

namespace SQLite.Net.Attributes
{
    [AttributeUsage(AttributeTargets.Property)] public sealed class PrimaryKeyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)] public sealed class AutoIncrementAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)] public sealed class IgnoreAttribute : Attribute { }
}

namespace SQLite.Net
{
    public class SQLiteConnection : IDisposable
    {
        /// <summary>How long a statement waits for another connection's lock before failing.</summary>
        public const int BusyTimeoutSeconds = 5;

        readonly object _lock = new object();
        readonly bool _ticks;
        SqliteConnection _db;
        SqliteTransaction _tx;

        public SQLiteConnection(ISQLitePlatform platform, string databasePath,
            SQLiteOpenFlags openFlags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, bool storeDateTimeAsTicks = true)
        {
            _ticks = storeDateTimeAsTicks;
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = openFlags.HasFlag(SQLiteOpenFlags.Create) ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
                DefaultTimeout = BusyTimeoutSeconds
            };
            _db = new SqliteConnection(csb.ToString());
            _db.Open();
            Execute("PRAGMA busy_timeout = " + BusyTimeoutSeconds * 1000);
            try { Execute("PRAGMA journal_mode = WAL"); } catch (SqliteException) { } // readers then never block the writer
        }

        public bool IsInTransaction { get { lock (_lock) return _tx != null; } }

        public int CreateTable<T>() => CreateTable(typeof(T));

        /// <summary>Creates the type's table, or adds the columns it lacks. Returns 1 when the table was created, else 0.</summary>
        public int CreateTable(Type type)
        {
            var m = Map.Of(type);
            lock (_lock)
            {
                var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var c = Cmd("PRAGMA table_info(" + m.Quoted + ")", null))
                using (var r = c.ExecuteReader())
                    while (r.Read()) have.Add(r.GetString(1));
                if (have.Count == 0)
                {
                    Execute("CREATE TABLE " + m.Quoted + " (" + string.Join(", ", m.Cols.Select(c => c.Definition)) + ")");
                    return 1;
                }
                foreach (var c in m.Cols.Where(c => !have.Contains(c.Name)))
                    Execute("ALTER TABLE " + m.Quoted + " ADD COLUMN " + c.Definition.Replace(" PRIMARY KEY AUTOINCREMENT", "").Replace(" PRIMARY KEY", ""));
                return 0;
            }
        }

        public TableQuery<T> Table<T>() => new TableQuery<T>(this, Array.Empty<Func<T, bool>>());

        /// <summary>Inserts one row and returns 1. An [AutoIncrement] key left at 0 is assigned by SQLite and set back
        /// on the object; any other key value is inserted as given, so a key already in the table throws a
        /// SqliteException (constraint). A null object inserts nothing and returns 0.</summary>
        public int Insert(object obj)
        {
            if (obj == null) return 0;
            var m = Map.Of(obj.GetType());
            var newKey = m.PK != null && m.PK.Auto && Convert.ToInt64(m.PK.Prop.GetValue(obj) ?? 0L) == 0;
            var cols = m.Cols.Where(c => !(newKey && c == m.PK)).ToArray();
            var sql = cols.Length == 0 ? "INSERT INTO " + m.Quoted + " DEFAULT VALUES"
                : "INSERT INTO " + m.Quoted + " (" + string.Join(", ", cols.Select(c => c.Quoted)) + ") VALUES (" + string.Join(", ", cols.Select(c => "?")) + ")";
            lock (_lock)
            {
                var n = Execute(sql, cols.Select(c => c.Prop.GetValue(obj)).ToArray());
                if (newKey)
                    using (var c = Cmd("SELECT last_insert_rowid()", null))
                        m.PK.Set(obj, c.ExecuteScalar());
                return n;
            }
        }

        /// <summary>Updates the row with obj's primary key; returns the rows changed (0 when none has that key or obj is null).</summary>
        public int Update(object obj)
        {
            if (obj == null) return 0;
            var m = Map.Of(obj.GetType()).Keyed("update");
            var cols = m.Cols.Where(c => c != m.PK).ToArray();
            if (cols.Length == 0) return 0;
            var args = cols.Select(c => c.Prop.GetValue(obj)).Append(m.PK.Prop.GetValue(obj)).ToArray();
            return Execute("UPDATE " + m.Quoted + " SET " + string.Join(", ", cols.Select(c => c.Quoted + " = ?")) + " WHERE " + m.PK.Quoted + " = ?", args);
        }

        /// <summary>Deletes the row with obj's primary key; returns the rows deleted.</summary>
        public int Delete(object obj)
        {
            if (obj == null) return 0;
            var m = Map.Of(obj.GetType()).Keyed("delete");
            return Execute("DELETE FROM " + m.Quoted + " WHERE " + m.PK.Quoted + " = ?", m.PK.Prop.GetValue(obj));
        }

        /// <summary>The row with this primary key; throws InvalidOperationException when there is none.</summary>
        public T Get<T>(object pk)
        {
            var m = Map.Of(typeof(T)).Keyed("get");
            return Rows<T>("SELECT * FROM " + m.Quoted + " WHERE " + m.PK.Quoted + " = ?", pk).First();
        }

        /// <summary>Runs SQL whose ? marks take args in order; returns the rows changed.</summary>
        public int Execute(string query, params object[] args)
        {
            lock (_lock)
                using (var c = Cmd(query, args))
                    return c.ExecuteNonQuery();
        }

        public SQLiteCommand CreateCommand(string cmdText, params object[] args) => new SQLiteCommand(this, cmdText, args);

        /// <summary>Begins a (deferred) transaction; throws InvalidOperationException if one is already open.</summary>
        public void BeginTransaction()
        {
            lock (_lock)
            {
                if (_tx != null) throw new InvalidOperationException("Cannot begin a transaction while already in a transaction.");
                _tx = Open.BeginTransaction(deferred: true);
            }
        }

        /// <summary>Commits the open transaction; does nothing when none is open.</summary>
        public void Commit() => EndTransaction(true);

        /// <summary>Rolls back the open transaction; does nothing when none is open.</summary>
        public void Rollback() => EndTransaction(false);

        void EndTransaction(bool commit)
        {
            lock (_lock)
            {
                var tx = _tx;
                _tx = null;
                if (tx == null) return;
                using (tx) if (commit) tx.Commit(); else tx.Rollback();
            }
        }

        /// <summary>Closes the connection (an open transaction is rolled back). Later calls throw ObjectDisposedException.</summary>
        public void Close()
        {
            lock (_lock)
            {
                _tx?.Dispose();
                _tx = null;
                _db?.Dispose();
                _db = null;
            }
        }

        public void Dispose() => Close();

        public bool IsClosed { get { lock (_lock) return _db == null; } }

        SqliteConnection Open => _db ?? throw new ObjectDisposedException(nameof(SQLiteConnection));

        internal List<T> Rows<T>(string sql, params object[] args)
        {
            var m = Map.Of(typeof(T));
            var list = new List<T>();
            lock (_lock)
                using (var c = Cmd(sql, args))
                using (var r = c.ExecuteReader())
                {
                    var cols = Enumerable.Range(0, r.FieldCount).Select(i => m.Find(r.GetName(i))).ToArray();
                    while (r.Read())
                    {
                        var o = (T)Activator.CreateInstance(typeof(T));
                        for (var i = 0; i < cols.Length; i++)
                            if (cols[i] != null) cols[i].Set(o, r.GetValue(i));
                        list.Add(o);
                    }
                }
            return list;
        }

        // Turns each ? outside quotes into a named parameter @pN and binds args[N] to it.
        SqliteCommand Cmd(string sql, object[] args)
        {
            var c = Open.CreateCommand();
            c.Transaction = _tx;
            var sb = new StringBuilder();
            int n = 0;
            char quote = '\0';
            foreach (var ch in sql)
            {
                if (quote != '\0') { if (ch == quote) quote = '\0'; }
                else if (ch == '\'' || ch == '"') quote = ch;
                else if (ch == '?') { sb.Append("@p").Append(n++); continue; }
                sb.Append(ch);
            }
            c.CommandText = sb.ToString();
            for (var i = 0; i < (args?.Length ?? 0); i++)
                c.Parameters.AddWithValue("@p" + i, ToDb(args[i]));
            return c;
        }

        object ToDb(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case DateTime d: return _ticks ? d.Ticks : (object)d.ToString("o", CultureInfo.InvariantCulture);
                case bool b: return b ? 1L : 0L;
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                case decimal or float: return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case Guid or char: return v.ToString();
                default: return v;
            }
        }

        /// <summary>A class's table: its name and the columns it maps.</summary>
        sealed class Map
        {
            static readonly ConcurrentDictionary<Type, Map> Cache = new ConcurrentDictionary<Type, Map>();
            public string Name, Quoted;
            public Column[] Cols;
            public Column PK;

            public static Map Of(Type t) => Cache.GetOrAdd(t, type =>
            {
                var cols = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null && p.GetSetMethod() != null
                                && !p.IsDefined(typeof(IgnoreAttribute), true) && SqlType(p.PropertyType) != null)
                    .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(g => new Column(g.First())).ToArray();
                return new Map { Name = type.Name, Quoted = Q(type.Name), Cols = cols, PK = cols.FirstOrDefault(c => c.PK) };
            });

            public Map Keyed(string what) =>
                PK != null ? this : throw new NotSupportedException("Cannot " + what + " " + Name + ": it has no [PrimaryKey].");

            public Column Find(string column) => Cols.FirstOrDefault(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));

            static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

            internal static string SqlType(Type t)
            {
                t = Nullable.GetUnderlyingType(t) ?? t;
                if (t == typeof(string) || t == typeof(Guid) || t == typeof(char)) return "TEXT";
                if (t == typeof(byte[])) return "BLOB";
                if (t == typeof(double) || t == typeof(float) || t == typeof(decimal)) return "REAL";
                if (t.IsEnum || t == typeof(bool) || t == typeof(DateTime) || t == typeof(int) || t == typeof(long) || t == typeof(short)
                    || t == typeof(byte) || t == typeof(sbyte) || t == typeof(ushort) || t == typeof(uint) || t == typeof(ulong)) return "INTEGER";
                return null;
            }

            public sealed class Column
            {
                public readonly PropertyInfo Prop;
                public readonly string Name, Quoted, Definition;
                public readonly bool PK, Auto;
                readonly Type _type;

                public Column(PropertyInfo p)
                {
                    Prop = p;
                    Name = p.Name;
                    Quoted = Q(p.Name);
                    _type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    PK = p.IsDefined(typeof(PrimaryKeyAttribute), true);
                    var sqlType = SqlType(p.PropertyType);
                    Auto = PK && sqlType == "INTEGER" && p.IsDefined(typeof(AutoIncrementAttribute), true);
                    Definition = Quoted + " " + sqlType + (PK ? " PRIMARY KEY" : "") + (Auto ? " AUTOINCREMENT" : "");
                }

                /// <summary>Sets the property from a value read from SQLite.</summary>
                public void Set(object obj, object v)
                {
                    object x;
                    if (v == null || v is DBNull) x = Prop.PropertyType.IsValueType && Nullable.GetUnderlyingType(Prop.PropertyType) == null ? Activator.CreateInstance(_type) : null;
                    else if (_type.IsEnum) x = Enum.ToObject(_type, Convert.ToInt64(v, CultureInfo.InvariantCulture));
                    else if (_type == typeof(DateTime))
                        x = v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : new DateTime(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                    else if (_type == typeof(bool)) x = v is string s ? bool.Parse(s) : Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0;
                    else if (_type == typeof(Guid)) x = Guid.Parse(v.ToString());
                    else if (_type == typeof(byte[])) x = v as byte[] ?? Encoding.UTF8.GetBytes(v.ToString());
                    else if (_type == typeof(string)) x = v is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(v, CultureInfo.InvariantCulture);
                    else x = Convert.ChangeType(v, _type, CultureInfo.InvariantCulture);
                    Prop.SetValue(obj, x);
                }
            }
        }
    }

    /// <summary>CreateCommand's result: SQL with ? marks and its arguments, run on its connection.</summary>
    public class SQLiteCommand
    {
        readonly SQLiteConnection _connection;
        readonly string _sql;
        readonly object[] _args;

        internal SQLiteCommand(SQLiteConnection connection, string sql, object[] args)
        {
            _connection = connection;
            _sql = sql;
            _args = args;
        }

        public int ExecuteNonQuery() => _connection.Execute(_sql, _args);
    }

    /// <summary>The rows of T's table, read when enumerated and filtered in memory by the Where predicates.</summary>
    public class TableQuery<T> : IEnumerable<T>
    {
        readonly SQLiteConnection _connection;
        readonly Func<T, bool>[] _filters;

        internal TableQuery(SQLiteConnection connection, Func<T, bool>[] filters)
        {
            _connection = connection;
            _filters = filters;
        }

        public TableQuery<T> Where(Expression<Func<T, bool>> predicate) =>
            new TableQuery<T>(_connection, _filters.Append(predicate.Compile()).ToArray());

        public IEnumerator<T> GetEnumerator() =>
            _connection.Rows<T>("SELECT * FROM \"" + typeof(T).Name + "\"").Where(o => _filters.All(f => f(o))).GetEnumerator();

        public T FirstOrDefault() => Enumerable.FirstOrDefault(this);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
