/*
 * Order entity for table pedido, with the writes that create, update and historize it. Colunas is
 * built once by reflection from the public properties, so any new property also becomes a column
 * in every insert and update unless it is excluded there. SalvarPedido picks pedidoId as the table
 * maximum plus 1, inserts the row and then copies it into pedidoHistorico. Every write runs on the
 * caller's SqlCommand; PedidoFidelizeWE runs on none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class Pedido
    {
        /// <summary>
        /// pedidoSituacao is a string, so these names are compared and stored as text, as
        /// GetOrdemReserva does with RESERVA.
        /// </summary>
        public enum PedidoSituacao
        {
            PEDIDO,
            RESERVA,
            EM_APROVACAO,
            BONIFICACAO
        }

        /// <summary>
        /// Columns of table pedido: every property but the history id and the special conditions.
        /// </summary>
        private static readonly string[] Colunas = typeof(Pedido).GetProperties()
            .Where(p => p.Name != "pedidoIdHistorico" && p.Name != "listaCondicaoEspecial").Select(p => p.Name).ToArray();

        /// <summary>
        /// Left out of Colunas: the special conditions live in their own table.
        /// </summary>
        public List<CondicaoPagamentoEspecial> listaCondicaoEspecial { get; set; }
        public int pedidoId { get; set; }
        /// <summary>
        /// Left out of Colunas; filled by IncluirHistoricoCriacao for the pedidoHistorico row.
        /// </summary>
        public int pedidoIdHistorico { get; set; }
        public int QtdTotalItens { get; set; }
        /// <summary>
        /// Filled by GetOrdemReserva; it reaches the table only through a later insert or update of
        /// the order.
        /// </summary>
        public int ordemReserva { get; set; }
        public string clienteId { get; set; }
        public string representanteId { get; set; }
        public string estabelecimentoId { get; set; }
        public string tipoPedidoId { get; set; }
        public string condicaoPagamentoId { get; set; }
        public string tipoEnderecoId { get; set; }
        public string clienteIdTriangular { get; set; }
        public string tipoEnderecoIdTriangular { get; set; }
        public string tabelaPrecoId { get; set; }
        public string tipoMotivoId { get; set; }
        public string pedidoMotivoDescricao { get; set; }
        public string pedidoNumeroCliente { get; set; }
        public string pedidoObservacoesLogistica { get; set; }
        public string pedidoSitEnvio { get; set; }
        public string pedidoSitIntegracao { get; set; }
        public string pedidoSitIntegracaoMsg { get; set; }
        public string pedidoNumeroIntegracao { get; set; }
        public string naturezaOperacaoId { get; set; }
        public string estabelecimentoIdNF { get; set; }
        public string notaFiscalSerie { get; set; }
        public string notaFiscalNumero { get; set; }
        public string usuarioIdMotivo { get; set; }
        public string unidadeNegocioId { get; set; }
        public string empenhoCodigoId { get; set; }
        public string pedidoObservacoes { get; set; }
        public string pedidoObservacoesInternas { get; set; }
        public string medicoId { get; set; }
        public string medicoConsProfissional { get; set; }
        public string medicoCRM { get; set; }
        public string medicoUFidCRM { get; set; }
        public string pedidoEntregaPeriodo { get; set; }
        public string pedidoObservacoesNotaFiscal { get; set; }
        public string transportadoraId { get; set; }
        public string prazoEntrega { get; set; }
        /// <summary>
        /// Holds a PedidoSituacao name as text; the history row copies it from the stored order.
        /// </summary>
        public string pedidoSituacao { get; set; }
        public string boConferenciaAprovador { get; set; }
        public string boReceitaAprovador { get; set; }
        public string boFinanceiroAprovador { get; set; }
        public string motivoSupervisao { get; set; }
        /// <summary>
        /// Written to pedidoHistorico as the user of the history entry, while usuarioId goes to
        /// pedido.
        /// </summary>
        public string usuarioIdHistorico { get; set; }
        public string usuarioId { get; set; }
        public string sistemaEntrada { get; set; }
        public string PharmaSystemNrCentral { get; set; }
        public string PharmaSystemCartaoNro { get; set; }
        public string PharmaSystemProjeto { get; set; }
        public string notaFiscalNumeroTransf { get; set; }
        public string notaFiscalSerieTransf { get; set; }
        public string prefixoSigla { get; set; }
        public string pedidoNumeroClienteIntegracao { get; set; }
        public string clienteIdErp { get; set; }
        public string UfDestino { get; set; }
        public bool pedidoUrgente { get; set; }
        public bool pedidoTriangular { get; set; }
        public bool pedidoEfetuaReserva { get; set; }
        public bool vendaDireta { get; set; }
        public bool backOfficeConferencia { get; set; }
        public bool backOfficeReceita { get; set; }
        public bool backOfficeFinanceiro { get; set; }
        public bool pedidoFreteInformado { get; set; }
        public bool pedidoOrcamento { get; set; }
        public bool pedidoAguardaCliente { get; set; }
        public bool pedidoPossuiReembolso { get; set; }
        public bool Bionexo { get; set; }
        public bool PedidoAgendado { get; set; }
        public bool PharmaSystemPedidoIntegra { get; set; }
        public bool PharmaSystemEfetivado { get; set; }
        public bool PharmaSystemFinalizado { get; set; }
        public bool PharmaSystemCancelado { get; set; }
        public bool pedidoIntegraFuncional { get; set; }
        /// <summary>
        /// Read back from the stored order by PedidoFidelizeWE.
        /// </summary>
        public bool pedidoIntegraFidelize { get; set; }
        public bool transportadoraEmergencial { get; set; }
        public bool transportadoraOrcamento { get; set; }
        public bool BloqueiaPedido { get; set; }
        public bool PedidoEDI { get; set; }
        public bool pedidoReversoAcessar { get; set; }
        public decimal freteValorPadrao { get; set; }
        public decimal freteValorInformado { get; set; }
        /// <summary>
        /// Summed per establishment by ValorExcecaoEstab.ListarValorTotalPedidos for orders inside
        /// the exception's validity.
        /// </summary>
        public decimal pedidoValorTotal { get; set; }
        public decimal pedidoValorTotalItensBruto { get; set; }
        public decimal pedidoIcmsBase { get; set; }
        public decimal pedidoIcmsValor { get; set; }
        public decimal pedidoIcmsStBase { get; set; }
        public decimal pedidoIcmsStValor { get; set; }
        public decimal pedidoVlDescontoBoleto { get; set; }
        public DateTime pedidoSitEnvioData { get; set; }
        public DateTime pedidoSitIntegracaoData { get; set; }
        /// <summary>
        /// Compared with the validity window in ValorExcecaoEstab and with the calendar month in
        /// GestaoEstoqueCliente.
        /// </summary>
        public DateTime pedidoData { get; set; }
        public DateTime pedidoDataEntregaPrevista { get; set; }
        public DateTime boConferenciaAprovacaoData { get; set; }
        public DateTime boReceitaAprovacaoData { get; set; }
        public DateTime boFinanceiroAprovacaoData { get; set; }
        public DateTime pedidoOrcamentoValidade { get; set; }

        /// <summary>
        /// Stores a new order with the next pedidoId and writes its creation history.
        /// </summary>
        public void SalvarPedido(SqlCommand _comm)
        {
            // The next id is the highest stored plus 1: an empty table gives 1, and a maximum of
            // 41 gives 42.
            pedidoId = Convert.ToInt32(Escalar(_comm, "SELECT COALESCE(MAX(pedidoId), 0) + 1 FROM pedido"));
            // Writes every column of Colunas, pedidoId included, from this object's properties.
            Incluir(_comm, "pedido", this, Colunas);
            // Runs after the insert because the history INSERT ... SELECT reads the stored row;
            // before it, no history row would be written.
            IncluirHistoricoCriacao(_comm);
        }

        /// <summary>
        /// Writes a pedidoHistorico row, with the next pedidoIdHistorico, from the stored order.
        /// </summary>
        public void IncluirHistoricoCriacao(SqlCommand _comm)
        {
            // Same maximum plus 1 rule as pedidoId, over pedidoHistorico; the value is kept on the
            // object.
            pedidoIdHistorico = Convert.ToInt32(Escalar(_comm, "SELECT COALESCE(MAX(pedidoIdHistorico), 0) + 1 FROM pedidoHistorico"));
            // Situation and representative come from the stored row, the user from
            // usuarioIdHistorico and the time from the local clock.
            Executar(_comm, "INSERT INTO pedidoHistorico (pedidoIdHistorico, pedidoId, pedidoSituacao, representanteId, usuarioIdHistorico, dataHistorico) "
                + "SELECT @pedidoIdHistorico, pedidoId, pedidoSituacao, representanteId, @usuarioIdHistorico, @dataHistorico FROM pedido WHERE pedidoId = @pedidoId",
                "@pedidoIdHistorico", pedidoIdHistorico, "@usuarioIdHistorico", usuarioIdHistorico, "@dataHistorico", DateTime.Now, "@pedidoId", pedidoId);
        }

        public void Alterar(SqlCommand _comm)
        {
            // pedidoId is the key; the other Colunas names are the columns passed for update.
            Utility.Utility.Alterar(_comm, "pedido", this, new[] { "pedidoId" }, Colunas.Where(c => c != "pedidoId"));
        }

        /// <summary>
        /// Sets ordemReserva to the highest one of the RESERVA orders plus 1.
        /// </summary>
        public void GetOrdemReserva(SqlCommand _comm)
        {
            // The maximum runs over all RESERVA orders, not one customer's; with none it gives 1.
            // Only the property changes, and nothing is stored here.
            ordemReserva = Convert.ToInt32(Escalar(_comm, "SELECT COALESCE(MAX(ordemReserva), 0) + 1 FROM pedido WHERE pedidoSituacao = @situacao",
                "@situacao", PedidoSituacao.RESERVA.ToString()));
        }

        /// <summary>
        /// The customer's representative.
        /// </summary>
        public string GetRepresentantePF(SqlCommand _comm)
        {
            // Convert.ToString turns null or DBNull into an empty string, so a missing customer or
            // representative gives "".
            return Convert.ToString(Escalar(_comm, "SELECT representanteId FROM cliente WHERE clienteId = @clienteId", "@clienteId", clienteId));
        }

        /// <summary>
        /// The representative of the customer (Cliente) and of the order's address (Endereco).
        /// </summary>
        public DataTable GetRepresentantePJ(SqlCommand _comm)
        {
            // The LEFT JOIN keeps a customer without an address of that type, with Endereco then
            // DBNull; an unknown clienteId gives no row.
            return Consultar(_comm, "SELECT c.representanteId AS Cliente, e.representanteId AS Endereco FROM cliente c "
                + "LEFT JOIN clienteEndereco e ON e.clienteId = c.clienteId AND e.tipoEnderecoId = @tipoEnderecoId WHERE c.clienteId = @clienteId",
                "@tipoEnderecoId", tipoEnderecoId, "@clienteId", clienteId);
        }

        public void SetRepresentanteNew(SqlCommand _comm)
        {
            // Only representanteId changes; call it after the order is stored, as it updates by
            // pedidoId.
            Executar(_comm, "UPDATE pedido SET representanteId = @representanteId WHERE pedidoId = @pedidoId",
                "@representanteId", representanteId, "@pedidoId", pedidoId);
        }

        /// <summary>
        /// Whether the stored order is integrated with Fidelize.
        /// </summary>
        public bool PedidoFidelizeWE(int pedidoId)
        {
            // Reads the argument, not the pedidoId property; a null from Escalar becomes false.
            return Convert.ToBoolean(Escalar(null, "SELECT pedidoIntegraFidelize FROM pedido WHERE pedidoId = @pedidoId", "@pedidoId", pedidoId) ?? false);
        }
    }
}
