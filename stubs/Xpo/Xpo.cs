// Stand-in for the XPO data layer (DevExpress.Xpo, DevExpress.Data.Filtering), which NuGet does not
// serve. Only the members the plug-in calls: sessions that insert new and update changed persistent
// objects or drop those changes, collections loaded by criteria, and plain queries, all on a SQLite
// database through Mono.Data.Sqlite, with every value passed as a parameter.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.Data.Filtering;
using Mono.Data.Sqlite;

namespace DevExpress.Data.Filtering
{
    /// <summary>
    /// A parsed criterion: field names, '?' placeholders, comparison operators, LIKE, AND, OR, NOT and
    /// parentheses, turned into a SQL condition whose values are parameters.
    /// </summary>
    public class CriteriaOperator
    {
        internal string Sql { get; private set; }
        internal object[] Values { get; private set; }

        /// <summary>
        /// Unlike XPO's parser, which takes quoted strings, numbers and functions as constants,
        /// this one throws ArgumentException on quotes and other symbols. It also turns a bare
        /// number into a bracketed column name, so every value must come through a '?' placeholder.
        /// </summary>
        public static CriteriaOperator Parse(string criteria, params object[] parameters)
        {
            parameters = parameters ?? new object[0];
            StringBuilder sql = new StringBuilder();
            int n = 0;
            foreach (Match m in Regex.Matches(criteria, @"\s*(?:(\?)|(\w+)|(<>|<=|>=|[=<>()])|(\S))"))
            {
                if (m.Groups[4].Success)
                    throw new ArgumentException("Criteria syntax error at '" + m.Groups[4].Value + "': " + criteria);
                if (m.Groups[1].Success)
                    sql.Append(" @p" + n++);
                else if (m.Groups[2].Success)
                {
                    string word = m.Groups[2].Value.ToUpperInvariant();
                    sql.Append(word == "AND" || word == "OR" || word == "NOT" || word == "LIKE" ? " " + word : " [" + m.Groups[2].Value + "]");
                }
                else
                    sql.Append(" " + m.Groups[3].Value);
            }
            if (n != parameters.Length)
                throw new ArgumentException("Criteria has " + n + " placeholders for " + parameters.Length + " values: " + criteria);
            return new CriteriaOperator { Sql = sql.ToString(), Values = parameters };
        }
    }
}

namespace DevExpress.Xpo
{
    /// <summary>The table a persistent class is stored in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PersistentAttribute : Attribute
    {
        public PersistentAttribute(string mapTo) { MapTo = mapTo; }
        public string MapTo { get; }
    }

    /// <summary>
    /// Holds the objects created or changed through it and writes them on CommitChanges.
    /// </summary>
    public class Session
    {
        readonly List<XPBaseObject> changed = new List<XPBaseObject>();

        public Session(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString { get; }

        internal SqliteConnection Connect()
        {
            SqliteConnection c = new SqliteConnection(ConnectionString);
            c.Open();
            return c;
        }

        internal static SqliteCommand Command(SqliteConnection c, string sql, object[] values)
        {
            SqliteCommand cmd = new SqliteCommand(sql, c);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        internal void Track(XPBaseObject o)
        {
            if (!changed.Contains(o))
                changed.Add(o);
        }

        internal void Untrack(XPBaseObject o) { changed.Remove(o); }

        /// <summary>
        /// A plain Session here also holds changes until CommitChanges. In XPO, only UnitOfWork
        /// collects changes, and a plain Session writes an object when its Save is called.
        /// </summary>
        public virtual void CommitChanges()
        {
            using (SqliteConnection c = Connect())
            using (SqliteTransaction t = c.BeginTransaction())
            {
                foreach (XPBaseObject o in changed)
                    o.Save(c);
                t.Commit();
            }
            changed.Clear();
        }

        /// <summary>Drops the changes not yet committed.</summary>
        public virtual void RollbackTransaction() { changed.Clear(); }

        public SelectedData ExecuteQuery(string sql)
        {
            using (SqliteConnection c = Connect())
            using (IDataReader r = Command(c, sql, new object[0]).ExecuteReader())
            {
                List<SelectStatementResultRow> rows = new List<SelectStatementResultRow>();
                while (r.Read())
                {
                    object[] values = new object[r.FieldCount];
                    r.GetValues(values);
                    rows.Add(new SelectStatementResultRow { Values = values });
                }
                return new SelectedData { ResultSet = new[] { new SelectStatementResult { Rows = rows.ToArray() } } };
            }
        }
    }

    public class UnitOfWork : Session
    {
        public UnitOfWork(string connectionString) : base(connectionString) { }
    }

    public class SelectedData
    {
        public SelectStatementResult[] ResultSet { get; internal set; }
    }

    public class SelectStatementResult
    {
        public SelectStatementResultRow[] Rows { get; internal set; }
    }

    public class SelectStatementResultRow
    {
        public object[] Values { get; internal set; }
    }

    /// <summary>
    /// A persistent object: its row's values by field name, keyed by the integer column ID. A new
    /// object is inserted on the session's next commit, a changed one updated.
    /// </summary>
    public abstract class XPBaseObject
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        protected XPBaseObject(Session session)
        {
            Session = session;
            session.Track(this);
        }

        public Session Session { get; }

        internal static string Table(Type t)
        {
            PersistentAttribute a = (PersistentAttribute)Attribute.GetCustomAttribute(t, typeof(PersistentAttribute));
            return "[" + (a != null ? a.MapTo : t.Name) + "]";
        }

        public object GetMemberValue(string name)
        {
            object v;
            return values.TryGetValue(name, out v) && v != DBNull.Value ? v : null;
        }

        public void SetMemberValue(string name, object value)
        {
            values[name] = value;
            dirty.Add(name);
            Session.Track(this);
        }

        protected virtual void OnSaving() { }

        internal void Fill(IDataRecord r)
        {
            for (int i = 0; i < r.FieldCount; i++)
                values[r.GetName(i)] = r.GetValue(i);
            dirty.Clear();
            Session.Untrack(this);
        }

        /// <summary>Reads the stored row again; a new object has none yet.</summary>
        public void Reload()
        {
            object id = GetMemberValue("ID");
            if (id == null || Convert.ToInt64(id) == 0)
                return;
            using (SqliteConnection c = Session.Connect())
            using (IDataReader r = Session.Command(c, "SELECT * FROM " + Table(GetType()) + " WHERE ID = @p0", new[] { id }).ExecuteReader())
                if (r.Read())
                    Fill(r);
        }

        internal void Save(SqliteConnection c)
        {
            OnSaving();
            string[] names = dirty.Where(n => !n.Equals("ID", StringComparison.OrdinalIgnoreCase)).ToArray();
            object[] args = names.Select(n => values[n]).ToArray();
            object id = GetMemberValue("ID");
            if (id == null || Convert.ToInt64(id) == 0)
            {
                string sql = "INSERT INTO " + Table(GetType()) + " (" + string.Join(", ", names.Select(n => "[" + n + "]"))
                    + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")";
                Session.Command(c, names.Length == 0 ? "INSERT INTO " + Table(GetType()) + " DEFAULT VALUES" : sql, args).ExecuteNonQuery();
                values["ID"] = Convert.ToInt32(new SqliteCommand("SELECT last_insert_rowid()", c).ExecuteScalar());
            }
            else if (names.Length > 0)
            {
                string sql = "UPDATE " + Table(GetType()) + " SET " + string.Join(", ", names.Select((n, i) => "[" + n + "] = @p" + i))
                    + " WHERE ID = @p" + names.Length;
                Session.Command(c, sql, args.Concat(new[] { id }).ToArray()).ExecuteNonQuery();
            }
            dirty.Clear();
        }
    }

    /// <summary>The stored objects of T that meet the criterion, in key order.</summary>
    public class XPCollection<T> : List<T> where T : XPBaseObject
    {
        /// <summary>
        /// This reads every matching row when it is constructed, whereas XPO's XPCollection loads
        /// on first access.
        /// </summary>
        public XPCollection(Session session, CriteriaOperator criteria)
        {
            string sql = "SELECT * FROM " + XPBaseObject.Table(typeof(T)) + (criteria == null ? "" : " WHERE" + criteria.Sql) + " ORDER BY ID";
            using (SqliteConnection c = session.Connect())
            using (IDataReader r = Session.Command(c, sql, criteria == null ? new object[0] : criteria.Values).ExecuteReader())
                while (r.Read())
                {
                    T o = (T)Activator.CreateInstance(typeof(T), session);
                    o.Fill(r);
                    Add(o);
                }
        }
    }
}
