/*
 * Small lookup classes for the order-blocking rules. A caller fills the key properties, then calls
 * the query method, which hands a table name and alternating column and value pairs to Filtrar
 * from Utility. Answers come back as typed lists through Converter, as a raw DataTable, or as a
 * bool from the row count. ValorExcecaoEstab and Item take their keys as method arguments instead
 * of properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class RetornoBloqueioRegra
    {
        public bool Bloqueia { get; set; }
        public string MensagemRetorno { get; set; }
        public bool PedidoExcecao { get; set; }
    }

    public class BloqueioEstabRegraFiscal
    {
        public string estabelecimentoId { get; set; }
        public bool Contribuinte { get; set; }
        public string TipoVenda { get; set; }
        public string TipoDestino { get; set; }

        /// <summary>
        /// The fiscal block rules of the establishment for this taxpayer flag, sale and destination type.
        /// </summary>
        public List<BloqueioEstabRegraFiscal> ValidaBloqueioEstabelecimento()
        {
            // Contribuinte goes in as a bool value beside the three strings; Converter maps each
            // returned row back onto this class.
            return Converter<BloqueioEstabRegraFiscal>(Filtrar("bloqueioEstabRegraFiscal", "estabelecimentoId", estabelecimentoId,
                "Contribuinte", Contribuinte, "TipoVenda", TipoVenda, "TipoDestino", TipoDestino));
        }
    }

    public class EstabelecimentoUnidadeNegocio
    {
        public string estabelecimentoId { get; set; }
        public string estabelecimentoRazaoSocial { get; set; }
        public bool ValidaCNAE { get; set; }
        public bool BloqueiaItemControlado { get; set; }

        /// <summary>
        /// A row per business unit of the establishment.
        /// </summary>
        public List<EstabelecimentoUnidadeNegocio> RetornaEstabelecimento()
        {
            // Only estabelecimentoId is passed, so the other properties are outputs filled by
            // Converter.
            return Converter<EstabelecimentoUnidadeNegocio>(Filtrar("estabelecimentoUnidadeNegocio", "estabelecimentoId", estabelecimentoId));
        }
    }

    public class CNAES
    {
        public string CNAE { get; set; }
        public string estabelecimentoId { get; set; }

        /// <summary>
        /// The CNAE when it is enabled for the establishment.
        /// </summary>
        public DataTable RetornaListaCNAES()
        {
            return Filtrar("cnaes", "CNAE", CNAE, "estabelecimentoId", estabelecimentoId);
        }
    }

    public class ExcecaoCliente
    {
        public int clienteId { get; set; }
        public string estabelecimentoId { get; set; }

        public bool ExisteRegistro()
        {
            // Zero rows gives false; one or more gives true, whatever their content.
            return Filtrar("excecaoCliente", "clienteId", clienteId, "estabelecimentoId", estabelecimentoId).Rows.Count > 0;
        }
    }

    public class ValorExcecaoEstab
    {
        public string Estabelecimentoid { get; set; }

        /// <summary>
        /// The establishment's value exception: DtIniValidade, DtIFimValidade, valorLimiteTotal.
        /// </summary>
        public DataTable ListarValorExcecao(string estabelecimentoId)
        {
            // Reads the argument, not the Estabelecimentoid property.
            return Filtrar("valorExcecaoEstab", "estabelecimentoId", estabelecimentoId);
        }

        /// <summary>
        /// Total value of the establishment's orders dated inside the exception's validity.
        /// </summary>
        public decimal ListarValorTotalPedidos(string estabelecimentoId)
        {
            // SUM over no rows is NULL, and COALESCE turns it into 0 so Convert.ToDecimal gets a
            // number. Both validity bounds are inclusive, so an order dated on DtIFimValidade
            // itself is counted.
            return Convert.ToDecimal(Escalar(null, "SELECT COALESCE(SUM(p.pedidoValorTotal), 0) FROM pedido p"
                + " INNER JOIN valorExcecaoEstab v ON v.estabelecimentoId = p.estabelecimentoId"
                + " WHERE p.estabelecimentoId = @estabelecimentoId AND p.pedidoData >= v.DtIniValidade AND p.pedidoData <= v.DtIFimValidade",
                "@estabelecimentoId", estabelecimentoId));
        }
    }

    public class BloqueioEstabelecimentoEstadoItem
    {
        public string estabelecimentoId { get; set; }
        public string ufId { get; set; }

        public List<BloqueioEstabelecimentoEstadoItem> ListaUFSelecionados()
        {
            // Both estabelecimentoId and ufId are passed, so a result lists the establishment's
            // block for that one UF only.
            return Converter<BloqueioEstabelecimentoEstadoItem>(Filtrar("bloqueioEstabelecimentoEstadoItem", "estabelecimentoId", estabelecimentoId, "ufId", ufId));
        }
    }

    public class BloqueioMedicoPedido
    {
        public string medicoCRM { get; set; }
        public string medicoUFidCRM { get; set; }

        public List<BloqueioMedicoPedido> ListarMedicosSelecionados()
        {
            // Matches on the CRM number together with its UF, since both are passed.
            return Converter<BloqueioMedicoPedido>(Filtrar("bloqueioMedicoPedido", "medicoCRM", medicoCRM, "medicoUFidCRM", medicoUFidCRM));
        }
    }

    public class BloqueioDistribuidora
    {
        public string estabelecimentoId { get; set; }

        /// <summary>
        /// Whether the establishment has a distributor rule.
        /// </summary>
        public bool ValidaDistribuidora()
        {
            // Counts rows whatever their ativo value, unlike ListaFiltroEstabSelecionados below,
            // which adds ativo true.
            return Filtrar("bloqueioDistribuidora", "estabelecimentoId", estabelecimentoId).Rows.Count > 0;
        }

        /// <summary>
        /// The establishment's active distributor rules.
        /// </summary>
        public DataTable ListaFiltroEstabSelecionados()
        {
            return Filtrar("bloqueioDistribuidora", "estabelecimentoId", estabelecimentoId, "ativo", true);
        }
    }

    public class ClienteBloqueioEstabelecimento
    {
        /// <summary>
        /// The SAR stores (estabelecimentoId).
        /// </summary>
        public DataTable Listar()
        {
            // Called with the table name alone, without any column and value pair.
            return Filtrar("clienteBloqueioEstabelecimento");
        }
    }

    public class Item
    {
        /// <summary>
        /// Whether the item is controlled or a C4 exception.
        /// </summary>
        public bool ItemControladoOuExcecaoC4(string itemId)
        {
            // True when any returned row has itemControlado or excecaoC4 set; no row gives false.
            // Field<bool> throws on a DBNull, so both columns must hold values.
            return Filtrar("item", "itemId", itemId).AsEnumerable().Any(r => r.Field<bool>("itemControlado") || r.Field<bool>("excecaoC4"));
        }
    }

    public class BloqueioItem
    {
        public string itemId { get; set; }

        public bool ExisteRegistro()
        {
            // True as soon as the item has one row in bloqueioItem.
            return Filtrar("bloqueioItem", "itemId", itemId).Rows.Count > 0;
        }
    }
}
