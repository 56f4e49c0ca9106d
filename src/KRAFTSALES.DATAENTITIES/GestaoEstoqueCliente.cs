using System;
using System.Data;
using System.Linq;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class GestaoEstoqueCliente
    {
        public int clienteId { get; set; }
        public string itemId { get; set; }
        public decimal SaldoItem { get; set; }
        public decimal SaldoAdicional { get; set; }
        public decimal SaldoTotal { get; set; }

        /// <summary>
        /// The stored record of the customer's item; zero balances when there is none.
        /// </summary>
        public GestaoEstoqueCliente GetRegistroEstoqueCliente()
        {
            return Converter<GestaoEstoqueCliente>(Filtrar("gestaoEstoqueCliente", "clienteId", clienteId, "itemId", itemId)).FirstOrDefault()
                ?? new GestaoEstoqueCliente() { clienteId = clienteId, itemId = itemId };
        }

        /// <summary>
        /// Whether the customer has a stock management record.
        /// </summary>
        public bool ValidaClienteGestaoEstoque()
        {
            return Filtrar("gestaoEstoqueCliente", "clienteId", clienteId).Rows.Count > 0;
        }

        /// <summary>
        /// totalAQ: quantity of the item in the customer's other orders dated in the date's month.
        /// </summary>
        public DataTable getSaldoItemClienteAtual(int clienteId, string itemId, DateTime data, int pedidoId)
        {
            DateTime inicio = new DateTime(data.Year, data.Month, 1);
            return Consultar(null, "SELECT COALESCE(SUM(i.pedidoItemQuantidade), 0) AS totalAQ FROM pedidoItem i"
                + " INNER JOIN pedido p ON p.pedidoId = i.pedidoId WHERE p.clienteId = @clienteId AND i.itemId = @itemId"
                + " AND p.pedidoId <> @pedidoId AND p.pedidoData >= @inicio AND p.pedidoData < @fim",
                "@clienteId", clienteId.ToString(), "@itemId", itemId, "@pedidoId", pedidoId, "@inicio", inicio, "@fim", inicio.AddMonths(1));
        }
    }
}
