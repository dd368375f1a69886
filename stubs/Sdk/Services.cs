// Stand-in for the host's services behind the SDK interfaces: settings, user, version, encryption, the
// persistent address, and the database services (schema, query, keywords, duplicates plug-in and
// blacklist), working on the host stand-in's SQLite database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cobra.Common.Database.BusinessObjects.Data;
using Cobra.Common.Database.Interfaces;
using Cobra.Common.Database.Interfaces.Data;
using Cobra.Common.Duplicates.Classes;
using Cobra.Common.Duplicates.Interfaces;
using Cobra.Common.ParkedQueries.Interfaces;
using Cobra.Common.PersonalData.Interfaces;
using Cobra.Common.Settings.Interfaces;
using Cobra.Common.SystemInfo;
using Cobra.Common.UserManagement;
using DevExpress.Xpo;
using Mono.Data.Sqlite;

namespace Cobra.Common.Database.Data
{
    /// <summary>
    /// An address row of ADDRESSES. On each save the host fills DUPIDENT from its definition: a
    /// backslash and the field's value cut to its length for each "FIELD,length" part.
    /// </summary>
    [Persistent("ADDRESSES")]
    public class Address : XPBaseObject
    {
        public Address(Session session) : base(session) { }

        public int ID { get { return Convert.ToInt32(GetMemberValue("ID") ?? 0); } }

        public Guid AddressGuid
        {
            get { object v = GetMemberValue("AddressGuid"); return v == null ? Guid.Empty : new Guid(v.ToString()); }
            set { SetMemberValue("AddressGuid", value.ToString()); }
        }

        protected override void OnSaving()
        {
            string def = CobraMain.Container.ResolveType<IDatabaseSchema>().GetFieldByLogicalName("ADDRESSES", "DUPIDENT")?.AutoValue;
            if (string.IsNullOrEmpty(def))
                return;
            StringBuilder dupident = new StringBuilder();
            foreach (string part in def.Split('/'))
            {
                string[] p = part.Split(',');
                string val = Convert.ToString(GetMemberValue(p[0]));
                int len = Convert.ToInt32(p[1]);
                dupident.Append("\\" + (val.Length > len ? val.Substring(0, len) : val));
            }
            SetMemberValue("DUPIDENT", dupident.ToString());
        }
    }
}

namespace Cobra.Common.UserManagement
{
    /// <summary>AES with a key derived from the given text; the random IV leads the Base64 line.</summary>
    public static class Encrypt
    {
        static Aes Create(string key)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            return aes;
        }

        public static string EncryptString(string text, string key)
        {
            using (Aes aes = Create(key))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public static string DecryptString(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Create(key))
            {
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}

namespace Cobra.Common
{
    public class HostSettings : ISettings, IUserManagement, ICobraSystemInfo
    {
        public string SystemDirectory { get; set; }
        public string UserDirctory { get; set; }
        public User CurrentUser { get; set; }
        public int VersionMajor { get; set; }
    }

    /// <summary>The host's services that work on its database.</summary>
    public class HostDatabase : IDatabaseSchema, IQueryController, IQueryInfo, IQueryManager, IKeywordManager,
        IDuplicatesController, IDuplicatesPlugin, IPersonalDataController, IBlacklistController
    {
        readonly string connectionString;
        int boundAddress;

        public HostDatabase(string connectionString) { this.connectionString = connectionString; }

        /// <summary>Raised when the query is switched on, for the host window to show it.</summary>
        public event Action QueryTurnedOn;

        public DataTable Query(string sql, params object[] values)
        {
            using (SqliteConnection c = new SqliteConnection(connectionString))
            {
                c.Open();
                SqliteCommand cmd = new SqliteCommand(sql, c);
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                DataTable t = new DataTable();
                t.Load(cmd.ExecuteReader());
                return t;
            }
        }

        /// <summary>Rows of the table whose fields equal the values, ignoring case; only known fields count.</summary>
        DataTable Matches(string table, IEnumerable<string> fields, Dictionary<string, object> values, string columns)
        {
            KeyValuePair<string, object>[] known = values.Where(v => fields.Contains(v.Key, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (known.Length == 0)
                return new DataTable();
            return Query("SELECT " + columns + " FROM " + table + " WHERE "
                + string.Join(" AND ", known.Select((v, i) => "[" + v.Key + "] = @p" + i + " COLLATE NOCASE")),
                known.Select(v => v.Value).ToArray());
        }

        // IDatabaseSchema
        public IList<DatabaseField> GetFields(string tableLogicalName)
        {
            DataTable auto = Query("SELECT FIELDNAME, AUTOVALUE FROM AUTOVALUES WHERE TABLENAME = @p0", tableLogicalName);
            return Query("PRAGMA table_info([" + tableLogicalName + "])").Rows.Cast<DataRow>().Select(r => new DatabaseField
            {
                LogicalName = r["name"].ToString(),
                Length = int.TryParse(Regex.Match(r["type"].ToString(), @"\((\d+)\)").Groups[1].Value, out int length) ? length : 0,
                AutoValue = auto.Rows.Cast<DataRow>().Where(a => a[0].ToString() == r["name"].ToString()).Select(a => a[1].ToString()).FirstOrDefault()
            }).ToList();
        }

        public DatabaseField GetFieldByLogicalName(string tableLogicalName, string fieldLogicalName)
        {
            return GetFields(tableLogicalName).FirstOrDefault(f => f.LogicalName.Equals(fieldLogicalName, StringComparison.OrdinalIgnoreCase));
        }

        // IQueryController, IQueryInfo, IQueryManager: the current query is the table of its address IDs.
        public string QueryTableName { get { return "QUERYADDRESSES"; } }

        public IQueryManager QueryManager { get { return this; } }

        public int GetQueryAddressCount()
        {
            return Convert.ToInt32(Query("SELECT COUNT(*) FROM [" + QueryTableName + "]").Rows[0][0]);
        }

        /// <summary>The count is read from the table each time, so there is nothing cached to reset.</summary>
        public void ResetCount() { }

        public void TurnQueryOn(QueryViewFlags flags)
        {
            QueryOn = flags.HasFlag(QueryViewFlags.Addresses);
            QueryTurnedOn?.Invoke();
        }

        public bool QueryOn { get; private set; }

        // IKeywordManager
        public void Bind(int addressId) { boundAddress = addressId; }

        public void AddKeyword(string keyword, AddressScope scope)
        {
            Query("INSERT INTO KEYWORDS (ADDRESSID, KEYWORD, SCOPE) VALUES (@p0, @p1, @p2)", boundAddress, keyword, (int)scope);
        }

        // IDuplicatesController, IDuplicatesPlugin: equal values in the configured fields.
        public IDuplicatesPlugin ActiveDuplicatesPlugin { get { return this; } }

        public Dictionary<string, List<DuplicatesFieldDefinition>> GetConfiguration()
        {
            return Query("SELECT TABLENAME, FIELDNAME FROM DUPFIELDS").Rows.Cast<DataRow>()
                .GroupBy(r => r[0].ToString())
                .ToDictionary(g => g.Key, g => g.Select(r => new DuplicatesFieldDefinition { TableLogicalName = g.Key, FieldLogicalName = r[1].ToString() }).ToList());
        }

        public Task<List<int>> GetDuplicatesAsync(int mode, Dictionary<string, object> values)
        {
            IEnumerable<string> fields = GetConfiguration().Where(k => k.Key == "ADDRESSES").SelectMany(k => k.Value).Select(f => f.FieldLogicalName);
            return Task.Run(() => Matches("ADDRESSES", fields, values, "ID").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToList());
        }

        // IPersonalDataController, IBlacklistController: the rows of BLACKLIST.
        public IBlacklistController BlacklistController { get { return this; } }

        public IEnumerable<string> BlackListFields
        {
            get { return GetFields("BLACKLIST").Select(f => f.LogicalName).Where(f => f != "ID").ToList(); }
        }

        public IList<Dictionary<string, object>> BlackListEntries
        {
            get
            {
                DataTable t = Query("SELECT * FROM BLACKLIST");
                return t.Rows.Cast<DataRow>().Select(r => t.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c])).ToList();
            }
        }

        public bool IsBlacklisted(Dictionary<string, object> values)
        {
            return Matches("BLACKLIST", BlackListFields, values, "1").Rows.Count > 0;
        }
    }
}
