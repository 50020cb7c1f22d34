// Stand-in for the mobile server's database: users, schema scripts, code tables, documents and patients
// loaded from the data folder, plus what devices upload and register while it runs.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    class Store
    {
        public readonly object Sync = new object();
        public readonly string DataDir;
        public readonly List<JObject> Users;
        public readonly SortedDictionary<int, List<string>> Scripts = new SortedDictionary<int, List<string>>();
        // Code tables by name, each a list of rows; row order is the download order.
        public readonly Dictionary<string, List<JObject>> Tables = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> TableOrder = new List<string>();
        public readonly List<JObject> Patients;

        public Store(string dataDir)
        {
            DataDir = dataDir;
            Users = ReadRecords("users.json", "USER_ID");
            Patients = ReadRecords("patients.json", "PT_MAIN");
            LoadSchema(File.ReadAllText(Path.Combine(dataDir, "schema.sql")));

            JObject code = (JObject)Json(File.ReadAllText(Path.Combine(dataDir, "codetables.json")));
            foreach (var table in code.Properties().Where(p => p.Value is JArray))
                AddTable(table.Name, table.Value.Children<JObject>().ToList());

            string usersStamp = Stamp(File.GetLastWriteTimeUtc(Path.Combine(dataDir, "users.json")));
            AddTable("USERS", Users.Select(u => new JObject
            {
                ["USER_ID"] = u["USER_ID"], ["USERNAME"] = u["USERNAME"],
                ["PASSWORD"] = Convert.ToBase64String(new MDTComm.tripleDES().Encrypt((string)u["PASSWORD"], false)), ["FIRST_NAME"] = u["FIRST_NAME"], ["LAST_NAME"] = u["LAST_NAME"],
                ["SERVICE_ID"] = u["SERVICES"].First, ["USERID"] = u["USER_ID"], ["TS_MODIFIED"] = usersStamp
            }).ToList());
            AddTable("SERVICE_USER", Users.SelectMany(u => u["SERVICES"].Select(s => new JObject
            { ["USER_ID"] = u["USER_ID"], ["SERVICE_ID"] = s, ["TS_MODIFIED"] = usersStamp })).ToList());
            AddTable("SEC_ROLE_USER", Users.Select(u => new JObject
            { ["ROLE_ID"] = u["ROLE_ID"], ["USER_ID"] = u["USER_ID"], ["TS_MODIFIED"] = usersStamp }).ToList());
            int xslId = 0;
            AddTable("TB_XSL", Directory.GetFiles(Path.Combine(dataDir, "print")).OrderBy(f => f).Select(f => new JObject
            {
                ["ID"] = ++xslId, ["NAME"] = Path.GetFileName(f), ["CONTENTS"] = File.ReadAllText(f),
                ["TS_MODIFIED"] = Stamp(File.GetLastWriteTimeUtc(f))
            }).ToList());
        }

        /// <summary>Parses JSON keeping date-like strings as strings.</summary>
        public static JToken Json(string text)
        {
            using (var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(text)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        public static string Stamp(DateTime utc)
        {
            return utc.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        List<JObject> ReadRecords(string file, string key)
        {
            return ((JArray)Json(File.ReadAllText(Path.Combine(DataDir, file)))).Children<JObject>().Where(o => o[key] != null).ToList();
        }

        void AddTable(string name, List<JObject> rows)
        {
            if (!Tables.ContainsKey(name)) TableOrder.Add(name);
            Tables[name] = rows;
        }

        void LoadSchema(string text)
        {
            int id = 0;
            var statement = new StringBuilder();
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                Match m = Regex.Match(line, @"^-- ID (\d+)");
                if (m.Success) { id = int.Parse(m.Groups[1].Value); Scripts[id] = new List<string>(); }
                else if (line.StartsWith("--")) continue;
                else if (line.Trim() == "GO")
                {
                    if (id > 0 && statement.Length > 0) Scripts[id].Add(statement.ToString().Trim());
                    statement.Clear();
                }
                else statement.AppendLine(line);
            }
        }

        /// <summary>The scripts with an ID above afterId, as meldaRel's LoadDBSchema reads them.</summary>
        public string SchemaXml(int afterId)
        {
            // Carriage returns are written as &#xD; so the "\r\nGO" separators survive XML parsing.
            var xml = new StringBuilder("<SCHEMA>");
            foreach (var script in Scripts.Where(s => s.Key > afterId))
                xml.Append("<SCRIPT><ID>" + script.Key + "</ID><DDL>")
                    .Append(System.Security.SecurityElement.Escape(string.Join("\r\nGO\r\n", script.Value) + "\r\nGO").Replace("\r", "&#xD;"))
                    .Append("</DDL></SCRIPT>");
            return xml.Append("</SCHEMA>").ToString();
        }

        public JObject User(string name)
        {
            return Users.FirstOrDefault(u => string.Equals((string)u["USERNAME"], name, StringComparison.OrdinalIgnoreCase));
        }

        public JObject User(int id)
        {
            return Users.FirstOrDefault(u => (int)u["USER_ID"] == id);
        }

        static bool ForService(JObject row, int serviceId)
        {
            return row["SERVICE_ID"] == null || row["SERVICE_ID"].Type == JTokenType.Null || (int)row["SERVICE_ID"] == serviceId;
        }

        /// <summary>Code tables a new device downloads, after nextTable (the last one it loaded) when given.</summary>
        public DataTable TableList(int serviceId, string nextTable)
        {
            var list = new DataTable("TABLES");
            list.Columns.Add("TABNAME");
            list.Columns.Add("READABLENAME");
            List<string> names = TableOrder.Where(t => t != "TB_TB_CODETABLE_DELETES").ToList();
            int start = names.FindIndex(t => string.Equals(t, nextTable, StringComparison.OrdinalIgnoreCase)) + 1;
            foreach (string name in names.Skip(start))
                list.Rows.Add(name, name.Replace("TB_PR", "").Replace("TB_", "").Replace('_', ' ').ToLowerInvariant());
            return list;
        }

        public DataSet Fill(int serviceId, IEnumerable<string> names, Func<JObject, bool> filter = null)
        {
            var ds = new DataSet("RESULTS");
            foreach (string name in names)
            {
                if (!Tables.TryGetValue(name, out var rows)) continue;
                ds.Tables.Add(ToTable(name, rows.Where(r => ForService(r, serviceId) && (filter == null || filter(r)))));
            }
            return ds;
        }

        /// <summary>Rows changed after `since` (the device's LastUpdate), table by table, and the deletes.</summary>
        public DataSet Updates(int serviceId, DateTime since)
        {
            Func<JObject, bool> changed = r => r["TS_MODIFIED"] != null && ParseStamp((string)r["TS_MODIFIED"]) > since;
            DataSet ds = Fill(serviceId, TableOrder.Where(t => Tables[t].Any(changed)), changed);
            if (!ds.Tables.Contains("TB_TB_CODETABLE_DELETES"))
                ds.Tables.Add(ToTable("TB_TB_CODETABLE_DELETES", new JObject[0], "TABLE_NAME", "TABLE_ID", "TABLE_ID2"));
            return ds;
        }

        public static DateTime ParseStamp(string text)
        {
            string[] formats = { "MM.dd.yyyy.HH.mm.ss.fff", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss", "O" };
            return DateTime.ParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        /// <summary>A DataTable from JSON rows: integer columns as Int64, the rest as strings.</summary>
        public static DataTable ToTable(string name, IEnumerable<JObject> rows, params string[] columns)
        {
            var table = new DataTable(name);
            List<JObject> list = rows.ToList();
            foreach (string col in columns.Concat(list.SelectMany(r => r.Properties().Select(p => p.Name))).Distinct())
            {
                var values = list.Select(r => r[col]).Where(v => v != null && v.Type != JTokenType.Null).ToList();
                table.Columns.Add(col, values.Count > 0 && values.All(v => v.Type == JTokenType.Integer) ? typeof(long) : typeof(string));
            }
            foreach (JObject r in list)
            {
                DataRow row = table.NewRow();
                foreach (var p in r.Properties())
                    row[p.Name] = p.Value.Type == JTokenType.Null ? DBNull.Value : p.Value.Type == JTokenType.Integer ? (object)(long)p.Value : p.Value.ToString();
                table.Rows.Add(row);
            }
            return table;
        }

        public static string Xml(DataSet ds)
        {
            var sw = new StringWriter();
            ds.WriteXml(sw, XmlWriteMode.WriteSchema);
            return sw.ToString();
        }

        public static string Xml(DataTable table)
        {
            var ds = new DataSet("RESULTS");
            ds.Tables.Add(table);
            return Xml(ds);
        }

        /// <summary>Changes or adds one code table row (typed on the console); it goes out with the next update.</summary>
        public string Upsert(string table, JObject row)
        {
            lock (Sync)
            {
                row["TS_MODIFIED"] = Stamp(DateTime.Now);
                if (!Tables.ContainsKey(table)) AddTable(table, new List<JObject>());
                var rows = Tables[table];
                string key = row.Properties().First().Name;
                int at = rows.FindIndex(r => JToken.DeepEquals(r[key], row[key]));
                if (at >= 0) rows[at] = row; else rows.Add(row);
                return (at >= 0 ? "changed " : "added ") + table + " " + key + "=" + row[key];
            }
        }

        public string Delete(string table, string id)
        {
            lock (Sync)
            {
                if (!Tables.TryGetValue(table, out var rows)) return "no table " + table;
                string key = rows.FirstOrDefault()?.Properties().First().Name ?? "ID";
                int removed = rows.RemoveAll(r => (string)r[key] == id);
                Upsert("TB_TB_CODETABLE_DELETES", new JObject { ["ID"] = Tables["TB_TB_CODETABLE_DELETES"].Count + 1, ["TABLE_NAME"] = table, ["TABLE_ID"] = id });
                return "deleted " + removed + " row(s) of " + table + " " + key + "=" + id;
            }
        }
    }
}
