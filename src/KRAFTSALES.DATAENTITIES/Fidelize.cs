/*
 * Read-only lookups of the Fidelize and Merck item rules, plus an insert into the Fidelize resend
 * log. Each query hands a table and its key values to Filtrar or sends its own SQL to Consultar,
 * with no command, and returns a DataTable. ItemFidelize sits in the parent namespace, the other
 * classes in Entidades.
 */
using System;
using System.Data;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES
{
    public class ItemFidelize
    {
        public string itemId { get; set; }

        public DataTable ListarItem()
        {
            return Filtrar("itemFidelize", "itemId", itemId);
        }
    }
}

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class RetornoConfigFidelize
    {
        public bool IntegraFidelize { get; set; }
        public string MensagemErro { get; set; }
    }

    public class ConfigClienteFidelize
    {
        /// <summary>
        /// The item's Fidelize rules, with its description and TestarItemSemCliente.
        /// </summary>
        public DataTable ListarRegraItem(string itemId)
        {
            // The LEFT JOIN keeps a rule whose item is missing from the item table; itemDescricao
            // is then null.
            return Consultar(null, "SELECT c.itemId, i.itemDescricao, c.TestarItemSemCliente FROM configClienteFidelize c"
                + " LEFT JOIN item i ON i.itemId = c.itemId WHERE c.itemId = @itemId", "@itemId", itemId);
        }

        public DataTable ListarRegra(string itemId, string estabelecimentoId, int clienteId)
        {
            return Filtrar("configClienteFidelize", "itemId", itemId, "estabelecimentoId", estabelecimentoId, "clienteId", clienteId);
        }

        /// <summary>
        /// The item's rules that integrate PF orders with Fidelize.
        /// </summary>
        public DataTable ListarRegraItemPF(string itemId)
        {
            // Keeps only the item's rules with IntegraFidelizePF set, whatever their establishment
            // or customer.
            return Filtrar("configClienteFidelize", "itemId", itemId, "IntegraFidelizePF", true);
        }
    }

    public class ConfigClienteFidelizeLIC
    {
        public DataTable ListarRegra(string itemId, string estabelecimentoId, int clienteId)
        {
            // Same keys as ConfigClienteFidelize.ListarRegra, read from the LIC table.
            return Filtrar("configClienteFidelizeLIC", "itemId", itemId, "estabelecimentoId", estabelecimentoId, "clienteId", clienteId);
        }
    }

    public class LogReenvioFidelize
    {
        public int id { get; set; }
        public int pedidoId { get; set; }
        public string statusFidelize { get; set; }
        public string usuarioId { get; set; }
        public DateTime dataLog { get; set; }
        public string Metodo { get; set; }

        public void Incluir()
        {
            // All six properties are written, id included, so id goes in with whatever value it
            // holds, 0 by default.
            Utility.Utility.Incluir(null, "logReenvioFidelize", this, new[] { "id", "pedidoId", "statusFidelize", "usuarioId", "dataLog", "Metodo" });
        }
    }

    public class ConfigClienteMerck
    {
        /// <summary>
        /// This overload filters by item only; the one below adds establishment and customer.
        /// </summary>
        public DataTable ListarRegra(string itemId)
        {
            return Filtrar("configClienteMerck", "itemId", itemId);
        }

        public DataTable ListarRegra(string itemId, string estabelecimentoId, int clienteId)
        {
            return Filtrar("configClienteMerck", "itemId", itemId, "estabelecimentoId", estabelecimentoId, "clienteId", clienteId);
        }
    }

    public class ProdutoMerck
    {
        public string ItemId { get; set; }

        public DataTable ListarFiltro()
        {
            return Filtrar("produtoMerck", "ItemId", ItemId);
        }
    }
}
