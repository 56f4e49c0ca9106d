/*
 * Base class for the database-backed tests. Its constructor drops every table in the SQLite
 * database and recreates the schema from kraftsales.sql, which sits beside the test binaries. It
 * then creates a per-instance temp folder and points the appServer parameters at it. The static
 * Sql, Valor and Parametro helpers call Utility with a null first argument. RespostaErp writes XML
 * files into the folder, named by program and inputs. Parallel execution is disabled for the
 * assembly because all tests share one database, and Dispose deletes the folder.
 */
using System;
using System.Data;
using System.IO;
using KRAFTSALES.DATAENTITIES.Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KraftSalesBusiness.Tests
{
    /// <summary>
    /// Each test starts on a fresh schema in the shared SQLite file, with an empty ERP folder for
    /// the AppServer stand-in.
    /// </summary>
    public abstract class TesteBase : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps each test's folder separate. The "N" format drops the
        /// hyphens.
        /// </summary>
        protected readonly string PastaErp = Path.Combine(Path.GetTempPath(), "erp-" + Guid.NewGuid().ToString("N"));

        protected TesteBase()
        {
            // The table list is read before the loop, so tables a test created or renamed (for
            // example restricaoProdutoAntiga) are dropped before the schema script runs again.
            foreach (DataRow tabela in Utility.Consultar(null, "SELECT name FROM sqlite_master WHERE type = 'table'").Rows)
                Sql("DROP TABLE " + tabela["name"]);
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "kraftsales.sql")));
            Directory.CreateDirectory(PastaErp);
            Parametro("appServerName", "ems2");
            Parametro("appServerURL", PastaErp);
            Parametro("operationMode", "1");
        }

        protected static void Sql(string sql, params object[] parametros)
        {
            Utility.Executar(null, sql, parametros);
        }

        protected static object Valor(string sql, params object[] parametros)
        {
            return Utility.Escalar(null, sql, parametros);
        }

        protected static void Parametro(string chave, string valor)
        {
            Sql("INSERT INTO parametrosConfig (parametroKey, parametroValue) VALUES (@k, @v)", "@k", chave, "@v", valor);
        }

        /// <summary>
        /// Writes the ERP's answer to a program call whose inputs are the given values.
        /// </summary>
        protected void RespostaErp(string programa, string entradas, string texto)
        {
            // The program folder must exist first, because File.WriteAllText does not create
            // directories.
            Directory.CreateDirectory(Path.Combine(PastaErp, programa));
            File.WriteAllText(Path.Combine(PastaErp, programa, entradas + ".xml"), texto);
        }

        protected void RespostaErp(string programa, string entradas, DataTable tabela)
        {
            Directory.CreateDirectory(Path.Combine(PastaErp, programa));
            // WriteSchema embeds the column types in the XML, so int and DateTime columns can be
            // read back as those types instead of strings.
            tabela.WriteXml(Path.Combine(PastaErp, programa, entradas + ".xml"), XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// An empty ttksLogTnix temp-table, with the ERP's 21 columns in their order.
        /// </summary>
        protected static DataTable LogErp()
        {
            DataTable dt = new DataTable("ttksLogTnix");
            foreach (string coluna in new[] { "estabelecimentoID", "pedido:i", "clienteId:i", "cod-evento:i", "evento", "pedidoDataHora:d", "usuarioId",
                "tipoPedidoId", "pedidoSitIntegracao", "pedidoNumeroIntegracao", "pedidoObservacoes", "ID", "chave", "cod-stat:i", "dePara", "numeroCT",
                "datahorainclusao:d", "datahorachegada:d", "Latitude", "Longitude", "canhoto" })
            {
                // A ":i" suffix gives an int column, ":d" a DateTime column, and no suffix a
                // string column. For example, "pedido:i" becomes int column "pedido".
                string[] partes = coluna.Split(':');
                dt.Columns.Add(partes[0], partes.Length == 1 ? typeof(string) : partes[1] == "i" ? typeof(int) : typeof(DateTime));
            }
            return dt;
        }

        protected static void Evento(DataTable log, string evento, DateTime data, string chave = "", string canhoto = "", string usuario = "")
        {
            // Values follow LogErp's column order: store "01", order 123, client 42, event code 0
            // and status 0. The data value fills pedidoDataHora, datahorainclusao and
            // datahorachegada.
            log.Rows.Add("01", 123, 42, 0, evento, data, usuario, "", "", "", "", "", chave, 0, "", "", data, data, "", "", canhoto);
        }

        public virtual void Dispose()
        {
            Directory.Delete(PastaErp, true);
        }
    }
}
