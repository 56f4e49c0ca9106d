/*
 * Checks PedidoBusiness's Fidelize and Merck rules. While a Habilita_ parameter is off, a plain
 * item list (itemFidelize, produtoMerck) decides. Once it is on, the per-client configuration
 * tables decide and that list no longer counts. Resending a Fidelize order is checked too: it logs
 * a pre-order, opens a new one and moves the order back to approval.
 */
using System.Data;
using KRAFTSALES.DATAENTITIES.Entidades;
using KRAFTSALES.DATAENTITIES.Utility;
using Xunit;

namespace KraftSalesBusiness.Tests
{
    public class FidelizeMerckTests : TesteBase
    {
        private readonly PedidoBusiness business = new PedidoBusiness();

        [Fact]
        public void ValidaIntegracaoFidelize_ItemRegraEClienteSemRegra()
        {
            // With the parameter off, membership in itemFidelize alone decides, whatever the
            // client.
            Sql("INSERT INTO itemFidelize (itemId) VALUES ('X')");
            Assert.True(business.ValidaIntegracaoFidelize("X", "01", 42).IntegraFidelize);
            Assert.False(business.ValidaIntegracaoFidelize("Y", "01", 42).IntegraFidelize);

            Parametro("Habilita_ConfigFidelize", "true");
            Sql("INSERT INTO item (itemId, itemDescricao) VALUES ('Y', 'Vacina Y')");
            Sql("INSERT INTO cliente (clienteId, clienteIdERP, clienteRazaoSocial, clienteTipoPessoa) VALUES (42, 'E42', 'Hospital', 'J'), (45, 'E45', 'Paciente', 'F')");
            // Both rows are for client 43. X was listed in itemFidelize, yet for client 42 it now
            // gives false.
            Sql("INSERT INTO configClienteFidelize (itemId, estabelecimentoId, clienteId, TestarItemSemCliente, IntegraFidelizePF) VALUES "
                + "('Y', '01', 43, 1, 0), ('X', '01', 43, 0, 0)");
            Assert.False(business.ValidaIntegracaoFidelize("X", "01", 42).IntegraFidelize);
            RetornoConfigFidelize regra = business.ValidaIntegracaoFidelize("Y", "01", 43);
            Assert.True(regra.IntegraFidelize);
            Assert.Equal("", regra.MensagemErro);

            // Y has a row with TestarItemSemCliente 1 for another client. Legal entity 42 is
            // blocked with a message naming the item and the client's ERP id and name.
            RetornoConfigFidelize pj = business.ValidaIntegracaoFidelize("Y", "01", 42);
            Assert.False(pj.IntegraFidelize);
            Assert.StartsWith("Não é possível incluir o item Y - Vacina Y para venda.", pj.MensagemErro);
            Assert.EndsWith("Para prosseguir é necessária vincular o item ao cliente E42 - Hospital na configuração OL Fidelize.", pj.MensagemErro);
            // Client 45, typed F, gets false with no message.
            RetornoConfigFidelize pf = business.ValidaIntegracaoFidelize("Y", "01", 45);
            Assert.False(pf.IntegraFidelize);
            Assert.Equal("", pf.MensagemErro);
        }

        [Fact]
        public void ValidaIntegracaoFidelizeLICEItemPF_SoComAFlag()
        {
            Sql("INSERT INTO configClienteFidelizeLIC (itemId, estabelecimentoId, clienteId) VALUES ('X', '01', 42)");
            Sql("INSERT INTO configClienteFidelize (itemId, estabelecimentoId, clienteId, TestarItemSemCliente, IntegraFidelizePF) VALUES ('X', '01', 42, 0, 1), ('Y', '01', 42, 0, 0)");
            // Matching rows exist, but both checks stay false until their parameters are on.
            Assert.False(business.ValidaIntegracaoFidelizeLIC("X", "01", 42));
            Assert.False(business.ValidaIntegracaoItemFidelizePF("X"));

            Parametro("Habilita_ConfigFidelizeLIC", "true");
            Parametro("Habilita_ConfigFidelizePF", "true");
            // The LIC check needs a row for the exact client. The PF check follows the item's
            // IntegraFidelizePF flag: X has 1 and Y has 0.
            Assert.True(business.ValidaIntegracaoFidelizeLIC("X", "01", 42));
            Assert.False(business.ValidaIntegracaoFidelizeLIC("X", "01", 43));
            Assert.True(business.ValidaIntegracaoItemFidelizePF("X"));
            Assert.False(business.ValidaIntegracaoItemFidelizePF("Y"));
        }

        [Fact]
        public void ReenviaPedidoFidelize_LogaNovoPrePedidoEVoltaParaAprovacao()
        {
            Sql("INSERT INTO pedido (pedidoId, pedidoSituacao) VALUES (7, 'RESERVA')");
            // Order 7 has pre-orders 1 (CREATED) and 2 (DENIED). Id 3 belongs to order 8.
            Sql("INSERT INTO prePedidoFidelize (id, pedidoId, status, Metodo) VALUES (1, 7, 'CREATED', 'CreatePrePedido'), (2, 7, 'DENIED', 'CreatePrePedido'), (3, 8, 'CREATED', 'CreatePrePedido')");

            // Pre-order 2, the highest id for order 7, is logged as NegadoFidelize by the given
            // user.
            Assert.True(business.ReenviaPedidoFidelize(7, "ana"));

            DataRow log = Utility.Consultar(null, "SELECT * FROM logReenvioFidelize").Rows[0];
            Assert.Equal(2, log["id"]);
            Assert.Equal("DENIED", log["statusFidelize"]);
            Assert.Equal("NegadoFidelize", log["Metodo"]);
            Assert.Equal("ana", log["usuarioId"]);
            // The new pre-order gets id 4, one past the highest id in the table, even though that
            // id belongs to order 8.
            DataRow novo = Utility.Consultar(null, "SELECT * FROM prePedidoFidelize WHERE id = 4").Rows[0];
            Assert.Equal(7, novo["pedidoId"]);
            Assert.Equal("AWAITING_CREATE_ORDER", novo["status"]);
            Assert.Equal("CreatePrePedido", novo["Metodo"]);
            Assert.Equal("EM_APROVACAO", Valor("SELECT pedidoSituacao FROM pedido WHERE pedidoId = 7"));
        }

        [Fact]
        public void ValidaIntegracaoMerck_RegraComFlagProdutoSemEla()
        {
            // P is only in produtoMerck, and R only has a client rule for 42.
            Sql("INSERT INTO produtoMerck (ItemId) VALUES ('P')");
            Sql("INSERT INTO configClienteMerck (itemId, estabelecimentoId, clienteId) VALUES ('R', '01', 42)");
            Assert.True(business.ValidaIntegracaoMerckItem("P"));
            Assert.False(business.ValidaIntegracaoMerckItem("R"));
            Assert.True(business.ValidaIntegracaoMerck("P", "01", 42));
            Assert.False(business.ValidaIntegracaoMerck("R", "01", 42));

            // With the parameter on, produtoMerck is ignored. R passes for client 42 and fails for
            // 43, which has no rule.
            Parametro("Habilita_ConfigMerck", "true");
            Assert.True(business.ValidaIntegracaoMerckItem("R"));
            Assert.False(business.ValidaIntegracaoMerckItem("P"));
            Assert.True(business.ValidaIntegracaoMerck("R", "01", 42));
            Assert.False(business.ValidaIntegracaoMerck("R", "01", 43));
        }
    }
}
