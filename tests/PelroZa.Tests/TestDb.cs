using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace PelroZa.Tests
{
    /// <summary>Fresh databases on the SQL Server stand-in, which .ci/run starts on 127.0.0.1,1433.</summary>
    static class TestDb
    {
        public const string Server = "Data Source=127.0.0.1,1433;User ID=sa;Password=sa;Connect Timeout=5;Initial Catalog=";

        /// <summary>Creates a uniquely named database and returns its connection string; with tables, also
        /// creates the schema (see CreateTables).</summary>
        public static string Create(bool tables = false, bool triggers = false)
        {
            string name = "T" + Guid.NewGuid().ToString("N");
            if (new PelroZa(Server + "master").CreateDataBase(name) != 0)
                throw new InvalidOperationException("CreateDataBase " + name + " failed");
            if (tables)
                CreateTables(Server + name, triggers);
            return Server + name;
        }

        /// <summary>Runs CreateTables 1 to 16 in the order its comment gives (10 to 12 only with triggers) and
        /// returns each table's result.</summary>
        public static Dictionary<int, int> CreateTables(string cs, bool triggers)
        {
            var db = new PelroZa(cs);
            return Enumerable.Range(1, 16).Where(t => triggers || t < 10 || t > 12).ToDictionary(t => t, t => db.CreateTables(t, triggers));
        }

        /// <summary>Runs sql with parameters given as name, value pairs and returns its rows.</summary>
        public static DataTable Query(string cs, string sql, params object[] parameters)
        {
            using (var adapter = new SqlDataAdapter(sql, cs))
            {
                for (int i = 0; i < parameters.Length; i += 2)
                    adapter.SelectCommand.Parameters.AddWithValue("@" + parameters[i], parameters[i + 1]);
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>Inserts one row given as column, value pairs.</summary>
        public static void Insert(string cs, string table, params object[] row)
        {
            var columns = Enumerable.Range(0, row.Length / 2).Select(i => (string)row[2 * i]).ToList();
            Query(cs, "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select(c => "@" + c)) + ")", row);
        }
    }
}
