using System;
using System.Data.SqlClient;
using System.Globalization;

namespace EldaDex.Net.Lib
{
    /// <summary>
    /// Wraps one SQL Server connection.
    /// </summary>
    public class MsSQL
    {
        private SqlConnection conn;

        /// <summary>
        /// Creates the wrapper. The code is not used.
        /// </summary>
        /// <param name="mCode">The caller code.</param>
        public MsSQL(string mCode)
        {
        }

        /// <summary>
        /// Opens the connection; throws when it fails.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public void OpenConnection(string connectionString)
        {
            CloseConnection();
            conn = new SqlConnection(connectionString);
            conn.Open();
        }

        /// <summary>
        /// Closes the connection. Safe to call more than once or without an open connection.
        /// </summary>
        public void CloseConnection()
        {
            if (conn != null)
            {
                conn.Dispose();
                conn = null;
            }
        }

        private SqlCommand CreateCommand(string sql, SqlParameter[] args)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.CommandTimeout = 300;
            cmd.Parameters.AddRange(args);
            return cmd;
        }

        /// <summary>
        /// Runs a batch of statements; throws on SQL errors.
        /// </summary>
        /// <param name="sql">The SQL text.</param>
        /// <param name="args">The values of its @parameters.</param>
        public void ExecuteSql(string sql, params SqlParameter[] args)
        {
            using (SqlCommand cmd = CreateCommand(sql, args))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns an open reader on this connection. The caller closes it.
        /// </summary>
        /// <param name="sql">The query.</param>
        /// <param name="args">The values of its @parameters.</param>
        public SqlDataReader ExecuteSqlRs(string sql, params SqlParameter[] args)
        {
            return CreateCommand(sql, args).ExecuteReader();
        }

        /// <summary>
        /// Returns one page of rows sorted by the key field.
        /// </summary>
        /// <param name="pageSize">Rows per page.</param>
        /// <param name="page">The page, 1-based.</param>
        /// <param name="fields">The column list, kept in order.</param>
        /// <param name="table">The table name without brackets.</param>
        /// <param name="where">The condition without "where".</param>
        /// <param name="keyField">The key column, also the sort column.</param>
        /// <param name="orderDir">The direction, appended as it is (may carry more terms).</param>
        /// <param name="args">The values of the @parameters in where.</param>
        public SqlDataReader ExecuteSqlRs(int pageSize, int page, string fields, string table, string where, string keyField, string orderDir, params SqlParameter[] args)
        {
            return ExecuteSqlRs(pageSize, page, fields, table, where, keyField, keyField, orderDir, args);
        }

        /// <summary>
        /// Returns one page of rows sorted by orderField. The extra row-number column comes after the fields.
        /// </summary>
        /// <param name="pageSize">Rows per page.</param>
        /// <param name="page">The page, 1-based.</param>
        /// <param name="fields">The column list, kept in order.</param>
        /// <param name="table">The table name without brackets.</param>
        /// <param name="where">The condition without "where".</param>
        /// <param name="keyField">The key column.</param>
        /// <param name="orderField">The sort column.</param>
        /// <param name="orderDir">The direction, appended as it is (may carry more terms).</param>
        /// <param name="args">The values of the @parameters in where.</param>
        public SqlDataReader ExecuteSqlRs(int pageSize, int page, string fields, string table, string where, string keyField, string orderField, string orderDir, params SqlParameter[] args)
        {
            if (page < 1)
                page = 1;
            string sql = "select * from (select " + fields + ", row_number() over (order by " + orderField + " " + orderDir
                + ") as eldadex_rn from [" + table + "] where " + where
                + ") t where eldadex_rn between @eldadex_first and @eldadex_last order by eldadex_rn";
            SqlCommand cmd = CreateCommand(sql, args);
            cmd.Parameters.AddWithValue("@eldadex_first", (page - 1) * pageSize + 1);
            cmd.Parameters.AddWithValue("@eldadex_last", page * pageSize);
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// The first column of the first row as text; null when there is no row or no result set, "" for NULL.
        /// Throws on SQL errors.
        /// </summary>
        /// <param name="sql">The query.</param>
        /// <param name="args">The values of its @parameters.</param>
        public string SingleColValue(string sql, params SqlParameter[] args)
        {
            using (SqlCommand cmd = CreateCommand(sql, args))
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                if (reader.FieldCount > 0 && reader.Read())
                    return ValueToString(reader.GetValue(0));
                return null;
            }
        }

        /// <summary>
        /// Formats a database value as text: NULL gives "", dates "yyyy-MM-dd HH:mm:ss", numbers in invariant culture.
        /// </summary>
        /// <param name="value">The value.</param>
        internal static string ValueToString(object value)
        {
            if (value == null || value is DBNull)
                return "";
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
