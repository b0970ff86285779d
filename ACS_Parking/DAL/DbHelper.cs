using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using MySqlConnector;

namespace ACS_Parking.DAL
{
    /// <summary>
    /// The one data-access helper: runs SQL on MariaDB and maps rows to models by column name.
    /// Values go in as parameters @p0, @p1, ...
    /// </summary>
    public static class DbHelper
    {
        /// <summary>
        /// The host's App.config connection string "ACS_Parking", else the database on this machine.
        /// </summary>
        public static string ConnectionString = ConfigurationManager.ConnectionStrings["ACS_Parking"]?.ConnectionString
            ?? "Server=localhost;Port=3306;Database=acs_parking;Uid=parking;Pwd=parking;CharSet=utf8mb4;";

        private static MySqlCommand Command(MySqlConnection conn, string sql, object[] args)
        {
            var cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, ToDb(args[i]));
            return cmd;
        }

        /// <summary>
        /// DATETIME columns hold whole seconds, so times are cut to the second and equal times
        /// still match; DateTime.MinValue (unset) is stored as NULL.
        /// </summary>
        private static object ToDb(object value)
        {
            if (value == null || (value is DateTime && (DateTime)value == DateTime.MinValue)) return DBNull.Value;
            if (value is DateTime)
            {
                DateTime time = (DateTime)value;
                return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
            }
            return value;
        }

        public static int Execute(string sql, params object[] args)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                return Command(conn, sql, args).ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                object value = Command(conn, sql, args).ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        public static List<T> Query<T>(string sql, params object[] args) where T : new()
        {
            var list = new List<T>();
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (var reader = Command(conn, sql, args).ExecuteReader())
                {
                    var props = new PropertyInfo[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                        props[i] = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    while (reader.Read())
                    {
                        T model = new T();
                        for (int i = 0; i < props.Length; i++)
                        {
                            if (props[i] == null || !props[i].CanWrite || reader.IsDBNull(i)) continue;
                            props[i].SetValue(model, Convert.ChangeType(reader.GetValue(i), Plain(props[i].PropertyType)));
                        }
                        list.Add(model);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The type itself, or the type inside a Nullable.
        /// </summary>
        private static Type Plain(Type type)
        {
            return Nullable.GetUnderlyingType(type) ?? type;
        }

        /// <summary>
        /// Properties of plain value types and strings: the columns of a model.
        /// </summary>
        private static List<PropertyInfo> Columns(object model, string key)
        {
            return model.GetType().GetProperties().Where(p => p.CanRead && !string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)
                && (Plain(p.PropertyType).IsPrimitive || new[] { typeof(string), typeof(decimal), typeof(DateTime) }.Contains(Plain(p.PropertyType)))).ToList();
        }

        /// <summary>
        /// Inserts the model, leaving out the auto-increment key, and returns the new ID.
        /// </summary>
        public static long Insert(string table, object model, string key)
        {
            var cols = Columns(model, key);
            string sql = "insert into " + table + " (" + string.Join(",", cols.Select(c => "`" + c.Name + "`")) + ") values ("
                + string.Join(",", cols.Select((c, i) => "@p" + i)) + ")";
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = Command(conn, sql, cols.Select(c => c.GetValue(model)).ToArray());
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }

        /// <summary>
        /// Updates every column of the row whose key equals the model's key.
        /// </summary>
        public static int Update(string table, object model, string key)
        {
            var cols = Columns(model, key);
            var values = cols.Select(c => c.GetValue(model)).ToList();
            values.Add(model.GetType().GetProperty(key).GetValue(model));
            string sql = "update " + table + " set " + string.Join(",", cols.Select((c, i) => "`" + c.Name + "`=@p" + i))
                + " where `" + key + "`=@p" + cols.Count;
            return Execute(sql, values.ToArray());
        }
    }
}
