// Stand-in for System.Data.SqlClient (SQL Server's ADO.NET provider): SQL Server does not run here,
// so each class hands its work to Microsoft.Data.Sqlite. The connection string is SQLite's
// ("Data Source=file.db"). Only the members the project calls are present.
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal SqliteConnection Inner;

        public SqlConnection(string connectionString)
        {
            Inner = new SqliteConnection(connectionString);
        }

        public ConnectionState State => Inner.State;

        public void Open() => Inner.Open();

        public void Close() => Inner.Close();

        public SqlTransaction BeginTransaction() => new SqlTransaction(Inner.BeginTransaction());

        public void Dispose() => Inner.Dispose();
    }

    public class SqlTransaction
    {
        internal SqliteTransaction Inner;

        internal SqlTransaction(SqliteTransaction inner)
        {
            Inner = inner;
        }

        public void Commit() => Inner.Commit();

        public void Rollback() => Inner.Rollback();
    }

    public class SqlParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Itens = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Null goes as DBNull; a decimal goes as a number, as SQL Server compares it (SQLite would
        /// bind it as text).
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            Itens.Add(new KeyValuePair<string, object>(parameterName, value is decimal d ? (double)d : value ?? DBNull.Value));
        }

        public void Clear() => Itens.Clear();
    }

    public class SqlCommand
    {
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        /// <summary>
        /// Criar ignores CommandType, so a StoredProcedure command runs its text as plain SQL.
        /// SqlClient would call the procedure by name instead.
        /// </summary>
        internal SqliteCommand Criar()
        {
            SqliteCommand cmd = Connection.Inner.CreateCommand();
            cmd.CommandText = CommandText;
            cmd.Transaction = Transaction?.Inner;
            foreach (var p in Parameters.Itens)
                cmd.Parameters.AddWithValue(p.Key, p.Value);
            return cmd;
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = Criar()) return cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            using (SqliteCommand cmd = Criar()) return cmd.ExecuteScalar();
        }
    }

    public class SqlDataAdapter
    {
        private readonly SqlCommand command;

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            command = selectCommand;
        }

        /// <summary>
        /// Types each column from its declared SQL type, as SQL Server would; a column with none
        /// (SUM, an expression) from its value, a REAL as Decimal.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            // SqlDataAdapter opens a closed connection for the fill and closes it again. This stub
            // reads on the connection as it is, so the connection must already be open.
            using (SqliteCommand cmd = command.Criar())
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (!dataTable.Columns.Contains(reader.GetName(i)))
                        dataTable.Columns.Add(reader.GetName(i), Tipo(reader.GetDataTypeName(i)));
                }
                int linhas = 0;
                while (reader.Read())
                {
                    DataRow row = dataTable.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        DataColumn col = dataTable.Columns[reader.GetName(i)];
                        if (reader.IsDBNull(i)) row[col] = DBNull.Value;
                        else row[col] = Valor(reader, i, col.DataType);
                    }
                    dataTable.Rows.Add(row);
                    linhas++;
                }
                return linhas;
            }
        }

        private static object Valor(SqliteDataReader reader, int i, Type tipo)
        {
            if (tipo == typeof(int)) return reader.GetInt32(i);
            if (tipo == typeof(decimal)) return reader.GetDecimal(i);
            if (tipo == typeof(bool)) return reader.GetBoolean(i);
            if (tipo == typeof(DateTime)) return reader.GetDateTime(i);
            return Convert.ToString(reader.GetValue(i), Globalization.CultureInfo.InvariantCulture);
        }

        private static Type Tipo(string declarado)
        {
            string t = (declarado ?? "").ToUpperInvariant();
            if (t.StartsWith("INT")) return typeof(int);
            if (t.StartsWith("DECIMAL") || t.StartsWith("NUMERIC") || t == "REAL") return typeof(decimal);
            if (t.StartsWith("BIT")) return typeof(bool);
            if (t.StartsWith("DATE")) return typeof(DateTime);
            return typeof(string);
        }
    }
}
