/*
 * Reads and writes Fidelize pre-order rows in prePedidoFidelize for one pedidoId, and sets that
 * order's situation in pedido. Each method passes a null command, so each opens its own connection
 * and none shares a transaction. Colunas fixes the inserted columns and leaves out
 * pedidoSituacaoAnterior, which only AlterarStatusPedido uses.
 */
using System;
using System.Data;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KSINTEGRACAOFIDELIZE
{
    public class PrePedidoData
    {
        private static readonly string[] Colunas = { "id", "pedidoId", "client_identification", "wholesaler", "client_code",
            "commercial_condition", "status", "total_products", "Metodo", "DataCriacao" };

        public int id { get; set; }
        public int pedidoId { get; set; }
        public string client_identification { get; set; }
        public string wholesaler { get; set; }
        public string client_code { get; set; }
        public string commercial_condition { get; set; }
        public string status { get; set; }
        public int total_products { get; set; }
        public string Metodo { get; set; }
        public DateTime DataCriacao { get; set; }
        public string pedidoSituacaoAnterior { get; set; }

        /// <summary>
        /// The order's Fidelize pre-orders, newest first.
        /// </summary>
        public DataTable GetPrePedido()
        {
            // With the order DESC, row 0 is the pre-order with the highest id.
            return Consultar(null, "SELECT * FROM prePedidoFidelize WHERE pedidoId = @pedidoId ORDER BY id DESC", "@pedidoId", pedidoId);
        }

        /// <summary>
        /// Stores the pre-order; id 0 stores it as a new one.
        /// </summary>
        public void ReenviaPedidoFidelize()
        {
            // The next id is the current maximum plus one, from a separate query: ids 1 to 7 give
            // 8, and an empty table gives COALESCE(NULL, 0) + 1 = 1. A nonzero id is inserted
            // unchanged.
            if (id == 0)
                id = Convert.ToInt32(Escalar(null, "SELECT COALESCE(MAX(id), 0) + 1 FROM prePedidoFidelize"));
            Incluir(null, "prePedidoFidelize", this, Colunas);
        }

        /// <summary>
        /// Sets the order's situation to pedidoSituacaoAnterior.
        /// </summary>
        public void AlterarStatusPedido()
        {
            Executar(null, "UPDATE pedido SET pedidoSituacao = @pedidoSituacao WHERE pedidoId = @pedidoId",
                "@pedidoSituacao", pedidoSituacaoAnterior, "@pedidoId", pedidoId);
        }
    }
}
