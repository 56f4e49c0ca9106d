/*
 * Maps one order item onto rows of pedidoItem and pedidoItemHistorico through the shared Utility
 * helpers. Colunas is built by reflection from the public properties and drives both the insert
 * and the update, so every property name must match a pedidoItem column. The writes run on the
 * caller's SqlCommand, so they join its connection and transaction. The reads (item count, order
 * type) pass a null command and open a connection of their own, outside any caller transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class PedidoItem
    {
        /// <summary>
        /// Columns of table pedidoItem: every property but the history id.
        /// </summary>
        private static readonly string[] Colunas = typeof(PedidoItem).GetProperties()
            .Where(p => p.Name != "pedidoIdHistorico").Select(p => p.Name).ToArray();

        public int pedidoId { get; set; }
        /// <summary>
        /// Written only to pedidoItemHistorico, since Colunas leaves it out of pedidoItem; it
        /// groups the history rows of one save.
        /// </summary>
        public int pedidoIdHistorico { get; set; }
        public string itemId { get; set; }
        public string itemDescricao { get; set; }
        public string tipoPedidoId { get; set; }
        public string itemTipoPedido { get; set; }
        public string estabelecimentoId { get; set; }
        public string projetoOL { get; set; }
        public string ItemTipoCarga { get; set; }
        public int codidentific { get; set; }
        public decimal pedidoItemQuantidade { get; set; }
        public decimal pedidoItemPrecoTabela { get; set; }
        public decimal pedidoItemValorBruto { get; set; }
        public decimal pedidoItemValorDescontoBoleto { get; set; }
        public decimal itemPrecoFabrica { get; set; }
        public decimal itemDescontoComercial { get; set; }
        public decimal itemDescontoFinanceiro { get; set; }
        public decimal itemDescontoIndustria { get; set; }
        public decimal itemDescontoFinIndustria { get; set; }
        public decimal tabelaPrecoVlrMinimo { get; set; }
        public decimal tabelaPrecoVlrMaximo { get; set; }

        /// <summary>
        /// Stores the item and its history row.
        /// </summary>
        public void SalvarItem(SqlCommand _comm)
        {
            // The item row goes in first, then its history row on the same command; each Executar
            // call clears and refills the command's parameters, so reusing _comm carries nothing
            // over between the two statements.
            Incluir(_comm, "pedidoItem", this, Colunas);
            Executar(_comm, "INSERT INTO pedidoItemHistorico (pedidoIdHistorico, pedidoId, itemId, pedidoItemQuantidade, pedidoItemPrecoTabela) "
                + "VALUES (@pedidoIdHistorico, @pedidoId, @itemId, @pedidoItemQuantidade, @pedidoItemPrecoTabela)",
                "@pedidoIdHistorico", pedidoIdHistorico, "@pedidoId", pedidoId, "@itemId", itemId,
                "@pedidoItemQuantidade", pedidoItemQuantidade, "@pedidoItemPrecoTabela", pedidoItemPrecoTabela);
        }

        public void Alterar(SqlCommand _comm)
        {
            // pedidoId and itemId form the WHERE clause and every other column of Colunas is SET;
            // if no row matches the keys, nothing changes and the returned count of 0 is
            // discarded.
            Utility.Utility.Alterar(_comm, "pedidoItem", this, new[] { "pedidoId", "itemId" }, Colunas.Where(c => c != "pedidoId" && c != "itemId"));
        }

        /// <summary>
        /// History rows of all the order's stored items, under pedidoIdHistorico.
        /// </summary>
        public void IncluirHistoricoCriacaoItem(SqlCommand _comm)
        {
            // Copies every item already stored for pedidoId, so it belongs after the items are
            // saved; for example, 3 stored items give 3 history rows sharing one
            // pedidoIdHistorico, and none gives no row.
            Executar(_comm, "INSERT INTO pedidoItemHistorico (pedidoIdHistorico, pedidoId, itemId, pedidoItemQuantidade, pedidoItemPrecoTabela) "
                + "SELECT @pedidoIdHistorico, pedidoId, itemId, pedidoItemQuantidade, pedidoItemPrecoTabela FROM pedidoItem WHERE pedidoId = @pedidoId",
                "@pedidoIdHistorico", pedidoIdHistorico, "@pedidoId", pedidoId);
        }

        public int ListarQunatidadeItensPedido()
        {
            return Convert.ToInt32(Escalar(null, "SELECT COUNT(*) FROM pedidoItem WHERE pedidoId = @pedidoId", "@pedidoId", pedidoId));
        }

        public DataTable RetornarTipoPedidoItem(string tipoPedidoId)
        {
            return Filtrar("tipoPedido", "tipoPedidoId", tipoPedidoId);
        }

        /// <summary>
        /// True when the order type is a consignment and the item is controlled (or C4 exception).
        /// </summary>
        public bool BloqueiaPedidoConsignadoItemControlado(string tipoPedidoId, string itemId)
        {
            DataTable dt = RetornarTipoPedidoItem(tipoPedidoId);
            // A type not found gives false without querying the item; Field<bool> throws if
            // consignado holds DBNull.
            return dt.Rows.Count > 0 && dt.Rows[0].Field<bool>("consignado") && new Item().ItemControladoOuExcecaoC4(itemId);
        }
    }
}
