/*
 * Stores alarms, messages and trend samples in one SQLite database. Every public method opens its
 * own connection and binds its values as parameters through Execute. Alarms and Messages have
 * fixed columns taken from Tables, while a trend table starts with a timestamp column and gains a
 * REAL column for each new tag name. Timestamps are kept as TimeFormat text, so the date range in
 * Select is a string comparison. Readers get parallel string arrays or, for trends, JSON
 * fragments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace DataStorage
{
    /// <summary>
    /// Архив сигнализаций, сообщений и трендов: одна база SQLite в текущей папке (папке проекта).
    /// </summary>
    public class Storage
    {
        /// <summary>
        /// Static and read again by every Open, so assigning it switches all Storage instances to
        /// another database from their next call on.
        /// </summary>
        public static string ConnectionString = "Data Source=storage.db";
        /// <summary>
        /// Fixed width with the largest unit first, so the stored text sorts and compares in time
        /// order; Select depends on this to filter dates as strings.
        /// </summary>
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        static readonly Dictionary<string, string> Tables = new Dictionary<string, string>
        {
            { "Alarms", "id TEXT, timestamp TEXT, tagname TEXT, value TEXT, prefix TEXT, text TEXT, suffix1 TEXT, suffix2 TEXT, alrstatus INTEGER" },
            { "Messages", "id TEXT, timestamp TEXT, user TEXT, recipient TEXT, prefix TEXT, text TEXT, suffix1 TEXT, suffix2 TEXT" }
        };

        static SqliteConnection Open()
        {
            SqliteConnection con = new SqliteConnection(ConnectionString);
            con.Open();
            return con;
        }

        /// <summary>
        /// Values bind by position to $p0, $p1 and so on, and a null is stored as SQL NULL. Table
        /// and column names cannot be parameters, so callers splice them into the text in double
        /// quotes.
        /// </summary>
        static void Execute(SqliteConnection con, string sql, params object[] values)
        {
            using SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // Колонки задает сам архив (ColNames вызывающих не заполняют).
        public void CheckStorage(string TableName, string[] ColNames, out int err)
        {
            // err is 0 on success and 1 on any failure. This includes a TableName with no entry in
            // Tables, such as a trend table, whose lookup throws.
            err = 0;
            try
            {
                using SqliteConnection con = Open();
                Execute(con, "CREATE TABLE IF NOT EXISTS \"" + TableName + "\" (" + Tables[TableName] + ")");
            }
            catch
            {
                err = 1;
            }
        }

        // Таблица создается и здесь: соединение из пула, открытое до CheckStorage другой задачи, может не видеть ее
        // в своей схеме, пока база занята записью; CREATE берет блокировку и перечитывает схему.
        public void SaveAlarm(string id, DateTime timestamp, string tagname, object value, string prefix, string text, string suffix1, string suffix2, int alrstatus)
        {
            using SqliteConnection con = Open();
            Execute(con, "CREATE TABLE IF NOT EXISTS Alarms (" + Tables["Alarms"] + ")");
            // The value becomes invariant text, so a double 1.5 is stored as 1.5 whatever the
            // machine's decimal separator.
            Execute(con, "INSERT INTO Alarms VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8)",
                id, timestamp.ToString(TimeFormat, CultureInfo.InvariantCulture), tagname, Convert.ToString(value, CultureInfo.InvariantCulture), prefix, text, suffix1, suffix2, alrstatus);
        }

        // Таблица создается и здесь: TaskMessage может включить сохранение тегом уже после CheckStorage в Init.
        public void SaveMessage(string id, DateTime timestamp, string user, string recipient, string prefix, string text, string suffix1, string suffix2)
        {
            using SqliteConnection con = Open();
            Execute(con, "CREATE TABLE IF NOT EXISTS Messages (" + Tables["Messages"] + ")");
            Execute(con, "INSERT INTO Messages VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7)",
                id, timestamp.ToString(TimeFormat, CultureInfo.InvariantCulture), user, recipient, prefix, text, suffix1, suffix2);
        }

        // Одна строка на вызов; таблица и недостающие колонки создаются по именам тегов.
        public void SaveTrend(string TableName, DateTime timestamp, string[] names, object[] values)
        {
            using SqliteConnection con = Open();
            Execute(con, "CREATE TABLE IF NOT EXISTS \"" + TableName + "\" (timestamp TEXT)");
            List<string> cols = Columns(con, TableName);
            // Each tag name that is not yet a column is added as a REAL column, so rows written
            // earlier hold NULL in it.
            foreach (string name in names.Where(n => !cols.Contains(n)))
                Execute(con, "ALTER TABLE \"" + TableName + "\" ADD COLUMN \"" + name + "\" REAL");
            Execute(con, "INSERT INTO \"" + TableName + "\" (timestamp" + string.Concat(names.Select(n => ", \"" + n + "\"")) + ") VALUES ($p0"
                + string.Concat(names.Select((n, i) => ", $p" + (i + 1))) + ")",
                new object[] { timestamp.ToString(TimeFormat, CultureInfo.InvariantCulture) }.Concat(values.Select(v => (object)Convert.ToDouble(v))).ToArray());
        }

        public void GetAlarms(DateOnly first, DateOnly second, ref string[] id, ref string[] timestamp, ref string[] tagname, ref string[] value, ref int[] alrstatus,
            ref string[] prefix, ref string[] text, ref string[] suffix1, ref string[] suffix2)
        {
            // The select list puts alrstatus fifth, unlike the table, and the indexes passed to
            // Column below follow this list. The ref arrays are replaced, not filled.
            List<string[]> rows = Select("SELECT id, timestamp, tagname, value, alrstatus, prefix, text, suffix1, suffix2 FROM Alarms", first, second);
            id = Column(rows, 0); timestamp = Column(rows, 1); tagname = Column(rows, 2); value = Column(rows, 3);
            alrstatus = Column(rows, 4).Select(int.Parse).ToArray();
            prefix = Column(rows, 5); text = Column(rows, 6); suffix1 = Column(rows, 7); suffix2 = Column(rows, 8);
        }

        public void GetMessages(DateOnly first, DateOnly second, ref string[] id, ref string[] timestamp, ref string[] user, ref string[] recipient,
            ref string[] prefix, ref string[] text, ref string[] suffix1, ref string[] suffix2)
        {
            List<string[]> rows = Select("SELECT id, timestamp, user, recipient, prefix, text, suffix1, suffix2 FROM Messages", first, second);
            id = Column(rows, 0); timestamp = Column(rows, 1); user = Column(rows, 2); recipient = Column(rows, 3);
            prefix = Column(rows, 4); text = Column(rows, 5); suffix1 = Column(rows, 6); suffix2 = Column(rows, 7);
        }

        // Части JSON: "datetime":[...] и "<тег>":[...] для каждого запрошенного тега.
        public void GetTrend(DateOnly first, DateOnly second, string table, string[] tags, ref string datetime, ref string[] fields)
        {
            List<string> cols;
            using (SqliteConnection con = Open())
                cols = Columns(con, table);
            // Only requested tags that exist as columns are selected, so result column k + 1 holds
            // known[k].
            string[] known = tags.Where(cols.Contains).ToArray();
            List<string[]> rows = Select("SELECT timestamp" + string.Concat(known.Select(t => ", \"" + t + "\"")) + " FROM \"" + table + "\"", first, second);
            datetime = "\"datetime\":[" + string.Join(",", rows.Select(r => "\"" + r[0] + "\"")) + "]";
            // Every requested tag gets an entry, in request order. With tags {T1, X}, where X has
            // no column and two rows hold T1 as 1.5 and NULL, the result is "T1":[1.5,null] and
            // "X":[].
            fields = tags.Select(t => "\"" + t + "\":[" + (Array.IndexOf(known, t) < 0 ? "" :
                string.Join(",", rows.Select(r => r[Array.IndexOf(known, t) + 1] == "" ? "null" : r[Array.IndexOf(known, t) + 1]))) + "]").ToArray();
        }

        static List<string> Columns(SqliteConnection con, string table)
        {
            List<string> cols = new List<string>();
            using SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText = "SELECT name FROM pragma_table_info($t)";
            cmd.Parameters.AddWithValue("$t", table);
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
                cols.Add(r.GetString(0));
            return cols;
        }

        // Строки от начала первого дня до конца второго, старые первыми.
        static List<string[]> Select(string sql, DateOnly first, DateOnly second)
        {
            List<string[]> rows = new List<string[]>();
            using SqliteConnection con = Open();
            using SqliteCommand cmd = con.CreateCommand();
            // Half-open range on text. With first and second both day D, rows from the bare date D
            // up to the next day's bare date match: any time on D sorts after D, and even midnight
            // of the next day sorts after that day's bare date. If second is before first, nothing
            // matches.
            cmd.CommandText = sql + " WHERE timestamp >= $from AND timestamp < $to ORDER BY timestamp";
            cmd.Parameters.AddWithValue("$from", first.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$to", second.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)).ToArray());
            return rows;
        }

        static string[] Column(List<string[]> rows, int i)
        {
            return rows.Select(r => r[i]).ToArray();
        }
    }
}
