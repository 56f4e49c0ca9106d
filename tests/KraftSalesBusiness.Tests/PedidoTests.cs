/*
 * Checks PedidoBusiness.SalvarPedidoPJ, which stores the order, its items, special payment
 * conditions and history rows. It returns the new order id as text or an ERRO - message. The file
 * also covers the OL discount rules it applies and the helpers for conditions, item counts and the
 * OL lock. NovoPedido and NovoItem fix the customer, state and price ceiling that the numbers
 * below rely on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using KRAFTSALES.DATAENTITIES.Entidades;
using KRAFTSALES.DATAENTITIES.Utility;
using Xunit;

namespace KraftSalesBusiness.Tests
{
    public class PedidoTests : TesteBase
    {
        private readonly PedidoBusiness business = new PedidoBusiness();

        private static Pedido NovoPedido(string tipoPedidoId = "601")
        {
            return new Pedido()
            {
                clienteId = "42", clienteIdErp = "77", estabelecimentoId = "01", tipoPedidoId = tipoPedidoId, unidadeNegocioId = "PJD", UfDestino = "RJ",
                pedidoSituacao = "PEDIDO", pedidoObservacoesInternas = "", usuarioId = "ana", usuarioIdHistorico = "ana", pedidoData = new DateTime(2026, 3, 2)
            };
        }

        private static PedidoItem NovoItem(string itemId, decimal quantidade, decimal precoTabela, decimal precoFabrica = 0, string tipoPedidoId = "601")
        {
            return new PedidoItem()
            {
                itemId = itemId, tipoPedidoId = tipoPedidoId, itemTipoPedido = tipoPedidoId, pedidoItemQuantidade = quantidade,
                pedidoItemPrecoTabela = precoTabela, itemPrecoFabrica = precoFabrica, tabelaPrecoVlrMaximo = 1000
            };
        }

        private static void RegraOl(string itemId, string medicoCli, int tipoRegraId, string mercadoId, decimal valorVendaLiq, decimal percIndustria, bool venda100, string projeto = "P1")
        {
            // Each call adds one importacaoRegraOL row, with the industry financial discount fixed
            // at 0.02.
            Sql("INSERT INTO importacaoRegraOL (itemId, medicoCli, tipoRegraId, mercadoId, Estabelecimento, Projeto, PercDescontoIndustria, PercDescontoFinanceiroInd, ValorVendaLiq, venda100) "
                + "VALUES (@i, @m, @t, @mer, 0, @proj, @p, 0.02, @v, @v100)", "@proj", projeto, "@i", itemId, "@m", medicoCli, "@t", tipoRegraId, "@mer", mercadoId,
                "@p", percIndustria, "@v", valorVendaLiq, "@v100", venda100);
        }

        [Fact]
        public void SalvarPedidoPJ_GravaPedidoItensECondicoesNumaTransacao()
        {
            // Order 1 already holds ordemReserva 4, so the new order gets id 2 and ordemReserva 5.
            Sql("INSERT INTO pedido (pedidoId, pedidoSituacao, ordemReserva) VALUES (1, 'RESERVA', 4)");
            Pedido pedido = NovoPedido();
            pedido.listaCondicaoEspecial = new List<CondicaoPagamentoEspecial>() { new CondicaoPagamentoEspecial(), new CondicaoPagamentoEspecial() };
            var itens = new List<PedidoItem>() { NovoItem("X", 10, 12.5m), NovoItem("Y", 2, 40) };

            Assert.Equal("2", business.SalvarPedidoPJ(pedido, itens));

            DataRow salvo = Utility.Consultar(null, "SELECT * FROM pedido WHERE pedidoId = 2").Rows[0];
            Assert.Equal("RESERVA", salvo["pedidoSituacao"]);
            Assert.Equal(5, salvo["ordemReserva"]);
            // The total is 10 × 12.5 + 2 × 40 = 205. QtdTotalItens counts the two lines, not the
            // 12 units.
            Assert.Equal(205m, salvo["pedidoValorTotal"]);
            Assert.Equal(2, salvo["QtdTotalItens"]);
            Assert.Equal(2L, Valor("SELECT COUNT(*) FROM pedidoItem WHERE pedidoId = 2"));
            // Special conditions are numbered in steps of 10.
            Assert.Equal(new[] { 10, 20 }, Utility.Consultar(null, "SELECT condicaoEspecialSeq FROM condicaoPagamentoEspecial WHERE pedidoId = 2 ORDER BY 1")
                .AsEnumerable().Select(r => r.Field<int>(0)));
            Assert.Equal("RESERVA", Valor("SELECT pedidoSituacao FROM pedidoHistorico WHERE pedidoId = 2"));
            Assert.Equal(2L, Valor("SELECT COUNT(*) FROM pedidoItemHistorico h INNER JOIN pedidoHistorico p ON p.pedidoIdHistorico = h.pedidoIdHistorico WHERE h.pedidoId = 2"));

            // A status set by the caller or by the checks is kept: IMPLANTAÇÃO checks the representative.
            Sql("INSERT INTO cliente (clienteId, representanteId) VALUES (42, 'R2')");
            Pedido implantacao = NovoPedido();
            implantacao.pedidoSituacao = "IMPLANTAÇÃO";
            implantacao.representanteId = "R1";
            // The caller's representative R1 is replaced by the client's R2, and this order gets
            // two history rows.
            Assert.Equal("3", business.SalvarPedidoPJ(implantacao, new List<PedidoItem>() { NovoItem("X", 1, 10) }));
            Assert.Equal("R2", Valor("SELECT representanteId FROM pedido WHERE pedidoId = 3"));
            Assert.Equal(2L, Valor("SELECT COUNT(*) FROM pedidoHistorico WHERE pedidoId = 3"));
            Assert.Equal("4", business.SalvarPedidoPJ(NovoPedido(), new List<PedidoItem>() { NovoItem("X", 1, 1500) }));
            Assert.Equal("BONIFICACAO", Valor("SELECT pedidoSituacao FROM pedido WHERE pedidoId = 4"));

            // An empty item list throws, while the failure below comes back as a returned string.
            Assert.Equal("ERRO - Nenhum item informado!", Assert.Throws<Exception>(() => business.SalvarPedidoPJ(NovoPedido(), new List<PedidoItem>())).Message);
        }

        [Fact]
        public void SalvarPedidoPJ_FalhaNoItemDesfazTudo()
        {
            // With the item history table renamed, that insert fails. No order, item or history
            // row remains afterwards.
            Sql("ALTER TABLE pedidoItemHistorico RENAME TO pedidoItemHistoricoAntigo");
            Assert.StartsWith("ERRO -", business.SalvarPedidoPJ(NovoPedido(), new List<PedidoItem>() { NovoItem("X", 1, 10) }));
            Assert.Equal(0L, Valor("SELECT COUNT(*) FROM pedido"));
            Assert.Equal(0L, Valor("SELECT COUNT(*) FROM pedidoItem"));
            Assert.Equal(0L, Valor("SELECT COUNT(*) FROM pedidoHistorico"));
        }

        [Fact]
        public void SalvarPedidoPJ_RegraOlPrecoFabricaEDescontos()
        {
            Parametro("HABILITA_REGRA_OL", "true");
            Sql("INSERT INTO precoFabMode (PfabricaMode) VALUES ('2')");
            Sql("INSERT INTO tipoPedido (tipoPedidoId, tipoPedidoSiglaId, consignado) VALUES ('601', 'VEN', 0)");
            // The RJ prices apply. X's SP price of 1 is never used, since the order goes to RJ.
            Sql("INSERT INTO precoCmed (itemId, UfDestino, PrFabrica) VALUES ('X', 'RJ', 100), ('W', 'RJ', 30), ('X', 'SP', 1)");
            RegraOl("X", "", 0, "1", 0, 0.05m, true);
            RegraOl("W", "", 0, "1", 0, 0.05m, true);
            RegraOl("Y", "77", 1, "1", 30, 0.04m, false);
            RegraOl("Y", "88", 1, "1", 30, 0.09m, false);
            RegraOl("Y", "", 2, "2", 30, 0.07m, false);
            RegraOl("Y", "77", 1, "1", 45, 0.5m, false);
            RegraOl("G", "88", 1, "1", 40, 0.09m, false, "PG8");
            RegraOl("G", "77", 1, "1", 40, 0.07m, false, "PG7");
            RegraOl("H", "", 0, "1", 0, 0.10m, true);
            RegraOl("J", "", 0, "1", 50, 0.05m, true);
            RegraOl("K", "", 0, "1", 0, 0.05m, true);

            // X: its fábrica price becomes 100 from CMED. The boleto discount gives 50 / (10 × 80)
            // = 0.0625, and the commercial discount is 1 − 80/100 − 0.05 = 0.15.
            PedidoItem x = NovoItem("X", 10, 80, 90);
            x.pedidoItemValorDescontoBoleto = 50;
            // Y: rule 77 with ValorVendaLiq 30 gives 0.04, while its 0.5 row needs 45, above price
            // 40. The commercial discount is 1 − 40/50 − 0.04 = 0.16.
            PedidoItem y = NovoItem("Y", 1, 40, 50);
            // W: its CMED price of 30 is below the sale price of 40, so both industry discounts
            // are 0.
            PedidoItem w = NovoItem("W", 1, 40);
            // G takes client 77's project PG7 (1 − 45/60 − 0.07 = 0.18). H's 1 − 95/100 − 0.10 is
            // negative and ends at 0. J gets 1 − 70/100 − 0.05 = 0.25. K has no fábrica price and
            // gets 0.
            PedidoItem g = NovoItem("G", 1, 45, 60), h = NovoItem("H", 1, 95, 100), j = NovoItem("J", 1, 70, 100), semFabrica = NovoItem("K", 1, 40);
            Assert.DoesNotContain("ERRO", business.SalvarPedidoPJ(NovoPedido(), new List<PedidoItem>() { x, y, w, g, h, j, semFabrica }));
            Assert.Equal(100m, x.itemPrecoFabrica);
            Assert.Equal(0.0625m, x.itemDescontoFinanceiro);
            Assert.Equal(0.05m, x.itemDescontoIndustria);
            Assert.Equal(0.15m, x.itemDescontoComercial);
            Assert.Equal(0.02m, x.itemDescontoFinIndustria);
            Assert.Equal(0.04m, y.itemDescontoIndustria);
            Assert.Equal(0.16m, y.itemDescontoComercial);
            Assert.Equal(0m, w.itemDescontoIndustria);
            Assert.Equal(0m, w.itemDescontoFinIndustria);
            Assert.Equal(("PG7", 0.07m, 0.18m), (g.projetoOL, g.itemDescontoIndustria, g.itemDescontoComercial));
            Assert.Equal(0m, h.itemDescontoComercial);
            Assert.Equal((0.05m, 0.25m), (j.itemDescontoIndustria, j.itemDescontoComercial));
            Assert.Equal(0m, semFabrica.itemDescontoComercial);

            Sql("UPDATE precoFabMode SET PfabricaMode = '3'");
            Sql("UPDATE tipoPedido SET tipoPedidoSiglaId = 'DOA'");
            PedidoItem semCmed = NovoItem("V", 1, 80, 90);
            PedidoItem doa = NovoItem("X", 1, 80, 90);
            // After both changes, V keeps its own 90 for lack of a CMED row. X still takes CMED's
            // 100, with no industry discounts.
            Assert.DoesNotContain("ERRO", business.SalvarPedidoPJ(NovoPedido(), new List<PedidoItem>() { semCmed, doa }));
            Assert.Equal(90m, semCmed.itemPrecoFabrica);
            Assert.Equal(100m, doa.itemPrecoFabrica);
            Assert.Equal(0m, doa.itemDescontoIndustria);
            Assert.Equal(0m, doa.itemDescontoFinIndustria);

            var bonificacao = NovoItem("X", 1, 80);
            bonificacao.itemTipoPedido = "910";
            // A 910 item mixed with a 601 item is refused.
            Assert.Equal("ERRO -  Não é permitido venda e bonificação no mesmo pedido!", business.SalvarPedidoPJ(NovoPedido(), new List<PedidoItem>() { NovoItem("Y", 1, 40), bonificacao }));
        }

        [Fact]
        public void SalvarCondicaoEspecial_SubstituiCondicoesDoPedido()
        {
            Sql("INSERT INTO condicaoPagamentoEspecial (pedidoId, condicaoEspecialSeq) VALUES (7, 10), (7, 20), (7, 30), (8, 10)");
            // Order 7's three conditions are replaced by two, numbered 10 and 20. Order 8's single
            // row is untouched.
            business.SalvarCondicaoEspecial(7, new List<CondicaoPagamentoEspecial>() { new CondicaoPagamentoEspecial(), new CondicaoPagamentoEspecial() });
            Assert.Equal(new[] { 10, 20 }, Utility.Consultar(null, "SELECT condicaoEspecialSeq FROM condicaoPagamentoEspecial WHERE pedidoId = 7 ORDER BY 1")
                .AsEnumerable().Select(r => r.Field<int>(0)));
            Assert.Equal(1L, Valor("SELECT COUNT(*) FROM condicaoPagamentoEspecial WHERE pedidoId = 8"));
        }

        [Fact]
        public void ValidaQuantidadeItensPedido_ComparaGravadosERecebidos()
        {
            Sql("INSERT INTO pedidoItem (pedidoId, itemId) VALUES (7, 'X'), (7, 'Y'), (8, 'Z')");
            Assert.Equal("", business.ValidaQuantidadeItensPedido(7, new List<PedidoItem>() { new PedidoItem(), new PedidoItem() }));
            // Only order 7's two stored items count, so receiving one gives this text.
            Assert.Equal("A quantidade de itens gravados no pedido 7  está  diferente da quantidade recebida! Quantidade recebida 1, quantidade gravada 2.  ",
                business.ValidaQuantidadeItensPedido(7, new List<PedidoItem>() { new PedidoItem() }));
        }

        [Fact]
        public void ValidaTravaOLFidelize_RegraDoClienteDepoisDoItem()
        {
            // In this check, medicoCli matches the numeric client id passed in.
            RegraOl("X", "42", 1, "1", 50, 0.05m, false);
            RegraOl("Z", "", 2, "1", 50, 0.05m, false);
            // Client 42 passes for X, since 60 is not below 50, but 40 fails. Client 43 has no X
            // rule. Z's type-2 rule has no client, so it passes for 43.
            Assert.True(business.ValidaTravaOLFidelize(42, "X", 60));
            Assert.False(business.ValidaTravaOLFidelize(43, "X", 60));
            Assert.True(business.ValidaTravaOLFidelize(43, "Z", 60));
            Assert.False(business.ValidaTravaOLFidelize(42, "X", 40));
        }
    }
}
