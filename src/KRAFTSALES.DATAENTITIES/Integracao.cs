/*
 * Lookups for prescription approvers, EDI pre-orders, B2C orders and integration prefixes. Each
 * hands its table and key to Filtrar and returns rows, a typed list or one object.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class UsuarioAprovacaoReceita
    {
        public string estabelecimentoId { get; set; }
        public string usuarioId { get; set; }

        /// <summary>
        /// The establishment's first prescription approver, or null.
        /// </summary>
        public UsuarioAprovacaoReceita RetornarUsuarioSelecionandoPorEstabelecimento(string estabelecimentoId)
        {
            // FirstOrDefault gives null when the establishment has no approver; with several, the
            // first row returned wins.
            return Converter<UsuarioAprovacaoReceita>(Filtrar("usuarioAprovacaoReceita", "estabelecimentoId", estabelecimentoId)).FirstOrDefault();
        }
    }

    public class AprovacaoPedidoEntire
    {
        public int pedidoIdGerado { get; set; }

        /// <summary>
        /// The EDI pre-orders that generated the order, with their SistemaEntrada.
        /// </summary>
        public DataTable ListaFiltroPrePedido()
        {
            // Keyed by the generated order's id, so several pre-orders can come back for one
            // order.
            return Filtrar("aprovacaoPedidoEntire", "pedidoIdGerado", pedidoIdGerado);
        }
    }

    public class PedidoB2C
    {
        public int pedidoId { get; set; }

        public DataTable ListarPedidos()
        {
            return Filtrar("pedidoB2C", "pedidoId", pedidoId);
        }
    }

    public class ConfigSiglaIntegracao
    {
        public string sistemaEntrada { get; set; }
        public bool PossuiCancelamento { get; set; }

        public List<ConfigSiglaIntegracao> ListaSiglaIntegracao(string sistemaEntrada)
        {
            // Uses the argument; the sistemaEntrada property on the instance plays no part.
            return Converter<ConfigSiglaIntegracao>(Filtrar("configSiglaIntegracao", "sistemaEntrada", sistemaEntrada));
        }
    }
}
