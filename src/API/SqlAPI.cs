using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Server.API
{
    /// <summary>
    /// Reads whole tables from the SQL server, one catalog at a time.
    /// </summary>
    public class SqlAPI
    {
        /// <summary>
        /// How the client logs in to the server.
        /// </summary>
        public enum ConnectionType
        {
            SQL_AUTHENTICATION
        }

        const int CONNECT_TIMEOUT_SECONDS = 5;

        /// <summary>
        /// Server address: host, instance and port, e.g. "host\\INSTANCE,1010".
        /// </summary>
        public string Database_path { get; set; }

        /// <summary>
        /// Login name for SQL authentication.
        /// </summary>
        public string Database_username { get; set; }

        /// <summary>
        /// Password for SQL authentication.
        /// </summary>
        public string Database_password { get; set; }

        /// <summary>
        /// The catalog that Get_table reads from.
        /// </summary>
        public string Database_initial_catalog { get; set; }

        /// <summary>
        /// SQL authentication, the only connection type, logs in with Database_username and Database_password
        /// </summary>
        public SqlAPI(ConnectionType connection_type)
        {
        }

        /// <summary>
        /// Opens a connection with the current properties; true when it opens.
        /// </summary>
        public bool Connect()
        {
            using (SqlConnection connection = new SqlConnection(Get_connection_string()))
            {
                connection.Open();
                return connection.State == ConnectionState.Open;
            }
        }

        /// <summary>
        /// Returns all the rows of a table of the current catalog.
        /// </summary>
        public DataTable Get_table(string table)
        {
            return Get_table(table, null);
        }

        /// <summary>
        /// Returns all the rows of a table of the current catalog, ordered by the given columns.
        /// </summary>
        public DataTable Get_table(string table, List<string> order_by_columns)
        {
            string query = "SELECT * FROM " + table;
            if (order_by_columns != null && order_by_columns.Count > 0)
                query += " ORDER BY " + string.Join(", ", order_by_columns.Select(column => "[" + column.Replace("]", "]]") + "]"));

            DataTable data_table = new DataTable(table);
            using (SqlConnection connection = new SqlConnection(Get_connection_string()))
            using (SqlDataAdapter adapter = new SqlDataAdapter(query, connection))
            {
                adapter.Fill(data_table);
            }
            return data_table;
        }

        string Get_connection_string()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                DataSource = Database_path,
                InitialCatalog = Database_initial_catalog,
                UserID = Database_username,
                Password = Database_password,
                ConnectTimeout = CONNECT_TIMEOUT_SECONDS
            };
            return builder.ConnectionString;
        }
    }
}
