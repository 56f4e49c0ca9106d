using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace KRAFTSALES.DATAENTITIES.Utility
{
    public class Utility
    {
        /// <summary>
        /// Appends time, message and stack trace to Log/yyyyMMdd.txt under the application folder.
        /// </summary>
        public static void WriteLog(Exception ex)
        {
            string pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            Directory.CreateDirectory(pasta);
            File.AppendAllText(Path.Combine(pasta, DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - " + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine);
        }

        /// <summary>
        /// Returns the text as a regular expression that matches it literally.
        /// </summary>
        public static string FormataStringPesquisa(string texto)
        {
            return Regex.Escape(texto);
        }

        /// <summary>
        /// Runs the SQL on the caller's command (its connection and transaction), or on a connection
        /// of its own when _comm is null. Parameters come as name/value pairs.
        /// </summary>
        private static T Executar<T>(SqlCommand _comm, string sql, object[] parametros, Func<SqlCommand, T> acao)
        {
            SqlConnection conn = null;
            SqlCommand comm = _comm;
            try
            {
                if (comm == null)
                {
                    conn = new SqlConnection(ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString);
                    conn.Open();
                    comm = new SqlCommand() { CommandType = CommandType.Text, Connection = conn };
                }
                comm.CommandText = sql;
                comm.Parameters.Clear();
                for (int i = 0; i < parametros.Length; i += 2)
                    comm.Parameters.AddWithValue((string)parametros[i], parametros[i + 1]);
                return acao(comm);
            }
            finally
            {
                if (conn != null) conn.Dispose();
            }
        }

        public static DataTable Consultar(SqlCommand _comm, string sql, params object[] parametros)
        {
            return Executar(_comm, sql, parametros, c =>
            {
                DataTable dt = new DataTable();
                new SqlDataAdapter(c).Fill(dt);
                return dt;
            });
        }

        public static int Executar(SqlCommand _comm, string sql, params object[] parametros)
        {
            return Executar(_comm, sql, parametros, c => c.ExecuteNonQuery());
        }

        public static object Escalar(SqlCommand _comm, string sql, params object[] parametros)
        {
            return Executar(_comm, sql, parametros, c => c.ExecuteScalar());
        }

        /// <summary>
        /// Rows of the table whose columns equal every pair (column, value) given with a value;
        /// a null value leaves its column out of the filter.
        /// </summary>
        public static DataTable Filtrar(string tabela, params object[] filtros)
        {
            List<object> parametros = new List<object>();
            string sql = "SELECT * FROM " + tabela + " WHERE 1 = 1";
            for (int i = 0; i < filtros.Length; i += 2)
            {
                if (filtros[i + 1] == null) continue;
                sql += " AND " + filtros[i] + " = @" + filtros[i];
                parametros.Add("@" + filtros[i]);
                parametros.Add(filtros[i + 1]);
            }
            return Consultar(null, sql, parametros.ToArray());
        }

        /// <summary>
        /// Inserts the entity's properties named in colunas into the table's columns of the same names.
        /// </summary>
        public static int Incluir(SqlCommand _comm, string tabela, object entidade, IEnumerable<string> colunas)
        {
            return Executar(_comm, "INSERT INTO " + tabela + " (" + string.Join(", ", colunas) + ") VALUES (@" + string.Join(", @", colunas) + ")",
                Valores(entidade, colunas));
        }

        /// <summary>
        /// Updates the table's columns from the entity's properties, on the row whose chaves equal the entity's.
        /// </summary>
        public static int Alterar(SqlCommand _comm, string tabela, object entidade, string[] chaves, IEnumerable<string> colunas)
        {
            return Executar(_comm, "UPDATE " + tabela + " SET " + string.Join(", ", colunas.Select(c => c + " = @" + c))
                + " WHERE " + string.Join(" AND ", chaves.Select(c => c + " = @" + c)), Valores(entidade, colunas.Union(chaves)));
        }

        private static object[] Valores(object entidade, IEnumerable<string> colunas)
        {
            return colunas.SelectMany(c => new object[] { "@" + c, entidade.GetType().GetProperty(c).GetValue(entidade) }).ToArray();
        }

        /// <summary>
        /// One object per row, each property filled from the column of the same name.
        /// </summary>
        public static List<T> Converter<T>(DataTable dt) where T : new()
        {
            return dt.AsEnumerable().Select(row =>
            {
                T obj = new T();
                foreach (DataColumn col in dt.Columns)
                {
                    var prop = typeof(T).GetProperty(col.ColumnName);
                    if (prop != null && row[col] != DBNull.Value) prop.SetValue(obj, Convert.ChangeType(row[col], prop.PropertyType));
                }
                return obj;
            }).ToList();
        }
    }
}
