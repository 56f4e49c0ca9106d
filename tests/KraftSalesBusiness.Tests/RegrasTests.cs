/*
 * Exercises PedidoBusiness's order-rule checks against rows seeded straight into the database that
 * TesteBase rebuilds before every test. Each test inserts only the tables the rule under test
 * reads, calls the method, and asserts either the exact message returned or the boolean flag.
 * Several tests then change the data and call the same method again to check that the result
 * flips: they rename a table, move an expiry date or set a parameter. The Cliente and Sp25 helpers
 * keep the repeated client insert and the long BloqueiaEstabelecimentoRegraSP25 argument list in
 * one place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KRAFTSALES.DATAENTITIES.Entidades;
using Xunit;

namespace KraftSalesBusiness.Tests
{
    public class RegrasTests : TesteBase
    {
        /// <summary>
        /// xUnit builds a new class instance for each fact, so this business object carries no
        /// state from one test to the next.
        /// </summary>
        private readonly PedidoBusiness business = new PedidoBusiness();

        private static void Cliente(int clienteId, string razaoSocial, string tipoPessoa, bool autorizado = false)
        {
            Sql("INSERT INTO cliente (clienteId, clienteIdERP, clienteRazaoSocial, clienteTipoPessoa, AutorizaRetinoide, AutorizaVacinas, BloqMisoprostol, "
                + "Autoriza_Medic, Autoriza_Psico, Autoriza_Imunosupressor, Autoriza_Antibiotico, RGSAP) VALUES (@id, @erp, @r, @t, @a, @a, @a, @a, @a, @a, @a, @a)",
                "@id", clienteId, "@erp", "E" + clienteId, "@r", razaoSocial, "@t", tipoPessoa, "@a", autorizado);
        }

        [Fact]
        public void ValidacaoBloqueioItem_MensagemDaRestricao()
        {
            // Three restrictions are seeded, with '' in unset columns. Item X has a non-blocking
            // row with no store and a blocking row for store 01. Item Y is blocked only for client
            // 99.
            Sql("INSERT INTO restricaoProduto (itemId, estabelecimentoId, clienteId, tipoEnderecoId, bloqueado, mensagem) VALUES "
                + "('X', '', '', '', 0, 'Aviso'), ('X', '01', '', '', 1, 'Item X bloqueado para a loja'), ('Y', '', '99', '', 1, 'Y bloqueado para 99')");
            // Store 01 hits the blocking X row, so its message comes back rather than the
            // non-blocking row's 'Aviso'.
            Assert.Equal("Item X bloqueado para a loja", business.ValidacaoBloqueioItem("X", "01", 42, "E"));
            // For store 02 only the non-blocking X row is left, and the test expects an empty
            // string.
            Assert.Equal("", business.ValidacaoBloqueioItem("X", "02", 42, "E"));
            // Y's restriction names client 99, so client 42 gets no message.
            Assert.Equal("", business.ValidacaoBloqueioItem("Y", "01", 42, "E"));

            // Renaming the table makes the query fail. The method is expected to return the error
            // text, prefixed by its fixed marker and naming the missing table, instead of
            // throwing.
            Sql("ALTER TABLE restricaoProduto RENAME TO restricaoProdutoAntiga");
            Assert.StartsWith("TESTE NÃO OCORREU DEVIDAMENTE. <br>", business.ValidacaoBloqueioItem("X", "01", 42, "E"));
            Assert.Contains("restricaoProduto", business.ValidacaoBloqueioItem("X", "01", 42, "E"));
        }

        [Fact]
        public void ValidaTamanhoEnderecoCliente_Ate62Caracteres()
        {
            // 62 and 63 characters sit on either side of the limit in the test name: the
            // 62-character address passes and the 63-character one fails.
            Sql("INSERT INTO clienteEndereco (clienteId, tipoEnderecoId, endereco) VALUES (42, 'E', @a), (43, 'E', @b)", "@a", new string('a', 62), "@b", new string('b', 63));
            Assert.True(business.ValidaTamanhoEnderecoCliente(42, "E"));
            Assert.False(business.ValidaTamanhoEnderecoCliente(43, "E"));
        }

        /// <summary>
        /// Store '01', the true flag and 0 are fixed. The single item has quantity 1 and table
        /// price valorItens, so the order's item total equals valorItens.
        /// </summary>
        private RetornoBloqueioRegra Sp25(string unidade, string ufOrigem, string ufDestino, string cnae, int clienteId, decimal valorItens)
        {
            return business.BloqueiaEstabelecimentoRegraSP25("01", unidade, true, ufOrigem, ufDestino, cnae, clienteId, 0,
                new List<PedidoItem>() { new PedidoItem() { pedidoItemQuantidade = 1, pedidoItemPrecoTabela = valorItens } });
        }

        [Fact]
        public void BloqueiaEstabelecimentoRegraSP25_RegrasFiscaisCnaeEExcecao()
        {
            // These two checks run before any store, client or rule row exists, so the missing-UF
            // messages are expected regardless of the other data.
            Assert.EndsWith("O UF de origem não foi informado!", Sp25("PJD", "", "RJ", "", 42, 1).MensagemRetorno);
            Assert.EndsWith("O UF de destino não foi informado!", Sp25("PJD", "SP", "", "", 42, 1).MensagemRetorno);

            Cliente(42, "Hospital", "J");
            Cliente(43, "Paciente", "F");
            // Store 01 under unit PJD validates CNAE and has BloqueiaItemControlado off. It gets
            // two fiscal-rule rows, and 4771 is the only CNAE registered for it.
            Sql("INSERT INTO estabelecimentoUnidadeNegocio (estabelecimentoId, unidadeNegocioId, estabelecimentoRazaoSocial, ValidaCNAE, BloqueiaItemControlado) VALUES ('01', 'PJD', 'Loja SP', 1, 0)");
            Sql("INSERT INTO bloqueioEstabRegraFiscal (estabelecimentoId, Contribuinte, TipoVenda, TipoDestino) VALUES ('01', 1, 'PJ', '3'), ('01', 1, 'PJP', '1')");
            Sql("INSERT INTO cnaes (CNAE, estabelecimentoId) VALUES ('4771', '01')");
            string naoHabilitada = "Venda não permitida devido a restrições fiscais CD cross de venda!  A loja não está habilitada para esse tipo de venda!";
            // The "not enabled" message comes back for three cases with the legal-entity client
            // 42: an interstate PJD sale, an in-state PJP sale, and a PF-unit sale. The PF unit
            // with the natural-person client 43 and the in-state PJD sale both pass.
            Assert.Equal(naoHabilitada, Sp25("PJD", "SP", "RJ", "4771", 42, 1).MensagemRetorno);
            Assert.Equal(naoHabilitada, Sp25("PJP", "SP", "SP", "4771", 42, 1).MensagemRetorno);
            Assert.Equal(naoHabilitada, Sp25("PF", "SP", "RJ", "4771", 42, 1).MensagemRetorno);
            Assert.False(Sp25("PF", "SP", "RJ", "4771", 43, 1).Bloqueia);
            Assert.False(Sp25("PJD", "SP", "SP", "4771", 42, 1).Bloqueia);
            // The same in-state PJD sale with unregistered CNAE 1111 now fails on the CNAE check
            // alone.
            Assert.EndsWith("O CNAE do cliente não está habilitado para venda nessa Loja", Sp25("PJD", "SP", "SP", "1111", 42, 1).MensagemRetorno);

            // With the parameter on, client 42 gets an exception at store 01. The store's limit is
            // 10000, valid from ten days ago to ten days ahead.
            Parametro("HABILITA_CLIENTE_SP25", "true");
            Sql("INSERT INTO excecaoCliente (clienteId, estabelecimentoId) VALUES (42, '01')");
            Sql("INSERT INTO valorExcecaoEstab (estabelecimentoId, DtIniValidade, DtIFimValidade, valorLimiteTotal) VALUES ('01', @ini, @fim, 10000)",
                "@ini", DateTime.Now.AddDays(-10), "@fim", DateTime.Now.AddDays(10));
            // Only order 1 (9000, yesterday, store 01) counts against the window. Order 2 predates
            // it and order 3 belongs to store 02. That leaves 10000 - 9000 = 1000: a 500 sale fits
            // and sets PedidoExcecao, while 1500 is refused.
            Sql("INSERT INTO pedido (pedidoId, estabelecimentoId, pedidoData, pedidoValorTotal) VALUES (1, '01', @d, 9000), (2, '01', @antes, 5000), (3, '02', @d, 5000)",
                "@d", DateTime.Now.AddDays(-1), "@antes", DateTime.Now.AddDays(-20));
            RetornoBloqueioRegra excecao = Sp25("PJD", "SP", "SP", "1111", 42, 500);
            Assert.False(excecao.Bloqueia);
            Assert.True(excecao.PedidoExcecao);
            Assert.EndsWith("A loja não possui limite disponível para a venda! ", Sp25("PJD", "SP", "SP", "1111", 42, 1500).MensagemRetorno);
            // Client 43 has no excecaoCliente row for store 01, so its CNAE failure is not waived.
            Assert.EndsWith("O Cliente não possui exceção para esse Estabelecimento.", Sp25("PF", "SP", "SP", "1111", 43, 1).MensagemRetorno);
            // Moving the end date to yesterday expires the window. The doubled space in the
            // expected message is matched verbatim.
            Sql("UPDATE valorExcecaoEstab SET DtIFimValidade = @fim", "@fim", DateTime.Now.AddDays(-1));
            Assert.EndsWith("A regra  do valor exceção da loja está expirada.", Sp25("PJD", "SP", "SP", "1111", 42, 1).MensagemRetorno);
        }

        [Fact]
        public void BloqueiosDeEstabelecimentoMedicoItemEPedido()
        {
            // Here store 01 skips CNAE validation but blocks controlled items.
            Sql("INSERT INTO estabelecimentoUnidadeNegocio (estabelecimentoId, unidadeNegocioId, estabelecimentoRazaoSocial, ValidaCNAE, BloqueiaItemControlado) VALUES ('01', 'PJD', 'Loja SP', 0, 1)");
            // X is controlled. C4 carries only the excecaoC4 flag. Y has neither flag.
            Sql("INSERT INTO item (itemId, itemDescricao, itemControlado, excecaoC4) VALUES ('X', 'Controlado', 1, 0), ('C4', 'Exceção C4', 0, 1), ('Y', 'Livre', 0, 0)");
            // Y comes first in the list, so the message must name the offending item X. The store
            // appears as "id - razão social".
            var controlado = business.BloqueiaItemControladoPorEstabelecimento("01", new List<PedidoItem>() { new PedidoItem() { itemId = "Y" }, new PedidoItem() { itemId = "X" } });
            Assert.True(controlado.Bloqueia);
            Assert.Equal("Venda não permitida! Não é permitido a venda de produtos controlados para a loja (01 - Loja SP)! Código do Item: X", controlado.MensagemRetorno);
            Assert.False(business.BloqueiaItemControladoPorEstabelecimento("01", new List<PedidoItem>() { new PedidoItem() { itemId = "Y" } }).Bloqueia);
            // An item with only excecaoC4 set still counts for ItemControladoOuExcecaoC4.
            Assert.True(business.ItemControladoOuExcecaoC4("C4"));
            Assert.False(business.ItemControladoOuExcecaoC4("Y"));

            // 604 is a consignment type and 601 is not. Only the consignment type combined with
            // the controlled item X is blocked.
            Sql("INSERT INTO tipoPedido (tipoPedidoId, tipoPedidoSiglaId, consignado) VALUES ('604', 'CON', 1), ('601', 'VEN', 0)");
            Assert.True(business.BloqueiaPedidoConsignadoItemControlado("604", "X"));
            Assert.False(business.BloqueiaPedidoConsignadoItemControlado("604", "Y"));
            Assert.False(business.BloqueiaPedidoConsignadoItemControlado("601", "X"));

            // The single row blocks store 01 for RJ, and SP stays open.
            Sql("INSERT INTO bloqueioEstabelecimentoEstadoItem (estabelecimentoId, ufId) VALUES ('01', 'RJ')");
            Assert.True(business.BloqueiaEstabelecimentoRegraFiscalUF("01", "RJ"));
            Assert.False(business.BloqueiaEstabelecimentoRegraFiscalUF("01", "SP"));

            Sql("INSERT INTO bloqueioMedicoPedido (medicoCRM, medicoUFidCRM) VALUES ('1234', 'SP')");
            // Padded CRM and UF values still match the stored '1234' and 'SP', so the lookup is
            // expected to ignore surrounding spaces.
            Assert.True(business.ValidaMedicoPadrao(" 1234 ", "SP "));
            Assert.False(business.ValidaMedicoPadrao("1234", "RJ"));

            // Store 05 is listed and 01 is not. At 05 a PJ client is refused when the second
            // client argument is null or also PJ, and allowed when it is PF.
            Sql("INSERT INTO clienteBloqueioEstabelecimento (estabelecimentoId) VALUES ('05')");
            var pj = new Cliente() { clienteTipoPessoa = "J" };
            var pf = new Cliente() { clienteTipoPessoa = "F" };
            Assert.Equal("Venda não permitida para cliente PJ no estabelecimento SAR.", business.ValidaBloqueioVendaEstabelecimentoSAR(pj, null, "05"));
            Assert.Equal("Venda não permitida para cliente PJ no estabelecimento SAR.", business.ValidaBloqueioVendaEstabelecimentoSAR(pj, pj, "05"));
            Assert.Equal("", business.ValidaBloqueioVendaEstabelecimentoSAR(pj, pf, "05"));
            Assert.Equal("", business.ValidaBloqueioVendaEstabelecimentoSAR(pj, null, "01"));
        }

        [Fact]
        public void ValidaBloqueioItem_PedidoFidelizeNaoBloqueia()
        {
            // X is listed in bloqueioItem. Order 7 is flagged pedidoIntegraFidelize and order 8 is
            // not.
            Sql("INSERT INTO bloqueioItem (itemId) VALUES ('X')");
            Sql("INSERT INTO pedido (pedidoId, pedidoIntegraFidelize) VALUES (7, 1), (8, 0)");
            // Without HABILITA_BLOQ_ITEM, even a listed item is not blocked.
            Assert.False(business.ValidaBloqueioItem(0, "X"));
            Parametro("HABILITA_BLOQ_ITEM", "true");
            // Once enabled, the block applies to order 0 (no row) and to the unflagged order 8. An
            // unlisted item Y stays free, and the flagged order 7 bypasses the block.
            Assert.True(business.ValidaBloqueioItem(0, "X"));
            Assert.True(business.ValidaBloqueioItem(8, "X"));
            Assert.False(business.ValidaBloqueioItem(0, "Y"));
            Assert.True(business.PedidoFidelizeWe(7));
            Assert.False(business.ValidaBloqueioItem(7, "X"));
        }

        [Fact]
        public void ValidaBloqueioRegulatorio_PermissoesDoClienteOuDoTriangular()
        {
            // The {0} in each template receives the client's razão social, and " Item:" plus the
            // item id is appended after the template text.
            Parametro("HabilitaRegulatorio", "true");
            Parametro("msgItemAutorizaVacinas", "O cliente {0} não possui autorização para vacinas.");
            Parametro("msgAutorizaPsico", "O cliente {0} não possui autorização para psicotrópicos.");
            Cliente(42, "Hospital Central", "J");
            Cliente(43, "Clínica Triangular", "J");
            Cliente(44, "Hospital Autorizado", "J", true);
            Cliente(45, "Paciente", "F");
            // Client 42 has no authorizations. The third argument picks the check: 1 gives the
            // vaccine message, 3 the psychotropic one, and 4 gives no message.
            Assert.Equal("O cliente Hospital Central não possui autorização para vacinas. Item:X", business.ValidaBloqueioRegulatorio(42, 0, 1, "X", "PJPrivado"));
            Assert.Equal("O cliente Hospital Central não possui autorização para psicotrópicos. Item:X", business.ValidaBloqueioRegulatorio(42, 0, 3, "X", "PF"));
            Assert.Equal("", business.ValidaBloqueioRegulatorio(42, 0, 4, "X", "PJPrivado"));
            // Natural-person client 45 gets no message, even without any authorization.
            Assert.Equal("", business.ValidaBloqueioRegulatorio(45, 0, 1, "X", "PJPrivado"));
            // With a second client id and PJPublico, that client's permissions decide the result.
            // Authorized 44 is refused through unauthorized 43, and unauthorized 42 passes through
            // authorized 44.
            Assert.Equal("O cliente Clínica Triangular não possui autorização para vacinas. Item:X", business.ValidaBloqueioRegulatorio(44, 43, 1, "X", "PJPublico"));
            Assert.Equal("", business.ValidaBloqueioRegulatorio(42, 44, 1, "X", "PJPublico"));
        }

        [Fact]
        public void ValidaBloqueioDistribuidora_TriangularPessoaFisica()
        {
            // Store '5' has an active block and '6' an inactive one. The expected text shows '05',
            // so the id is padded to two digits. Only the F client at the active store is refused.
            Parametro("HabilitaDistribuidora", "true");
            Cliente(43, "Clínica", "J");
            Cliente(45, "Paciente", "F");
            Sql("INSERT INTO bloqueioDistribuidora (estabelecimentoId, ativo) VALUES ('5', 1), ('6', 0)");
            Assert.Equal("Venda triangular para Pessoa Física não permitida pelo estabelecimento 05.", business.ValidaBloqueioDistribuidora(45, "5"));
            Assert.Equal("", business.ValidaBloqueioDistribuidora(45, "6"));
            Assert.Equal("", business.ValidaBloqueioDistribuidora(43, "5"));
        }

        [Fact]
        public void PedidoEdiB2CEReceita()
        {
            // A store with no configured user yields an empty string rather than null.
            Sql("INSERT INTO usuarioAprovacaoReceita (estabelecimentoId, usuarioId) VALUES ('01', 'farmaceutico')");
            Assert.Equal("farmaceutico", business.RetornaUsuarioPadraoReceita("01"));
            Assert.Equal("", business.RetornaUsuarioPadraoReceita("02"));

            // Order 7 entered through EDI, order 9 through PORTAL, and order 8 has no approval
            // row. EDI has rows with PossuiCancelamento 0 and 1, and order 7 still counts as
            // cancellable. PORTAL's only row has 0.
            Sql("INSERT INTO aprovacaoPedidoEntire (pedidoIdGerado, SistemaEntrada) VALUES (7, 'EDI'), (9, 'PORTAL')");
            Sql("INSERT INTO configSiglaIntegracao (sistemaEntrada, PossuiCancelamento) VALUES ('EDI', 0), ('EDI', 1), ('PORTAL', 0)");
            Assert.True(business.ValidaPedidoEDI(7));
            Assert.False(business.ValidaPedidoEDI(8));
            Assert.True(business.ValidaCancelamentoPedidoEDI(7));
            Assert.False(business.ValidaCancelamentoPedidoEDI(9));

            // Only order 7 is in pedidoB2C.
            Sql("INSERT INTO pedidoB2C (pedidoId) VALUES (7)");
            Assert.True(business.ValidaPedidoB2C(7));
            Assert.False(business.ValidaPedidoB2C(8));
        }

        [Fact]
        public void GestaoEstoque_SaldoMenosPedidosDoMes()
        {
            // Client 42 starts with SaldoItem 100 plus SaldoAdicional 20 for X, 120 in all.
            Sql("INSERT INTO gestaoEstoqueCliente (clienteId, itemId, SaldoItem, SaldoAdicional) VALUES (42, 'X', 100, 20)");
            Assert.True(business.ValidaClienteGestaoEstoque(42));
            Assert.False(business.ValidaClienteGestaoEstoque(43));

            DateTime hoje = DateTime.Now;
            Sql("INSERT INTO pedido (pedidoId, clienteId, pedidoData) VALUES (1, '42', @hoje), (2, '42', @hoje), (3, '42', @mesPassado), (4, '43', @hoje)",
                "@hoje", hoje, "@mesPassado", hoje.AddMonths(-1));
            // For client 42 and item X this month, orders 1 and 2 take 30 and 5. Order 3 is last
            // month and Y is a different item.
            Sql("INSERT INTO pedidoItem (pedidoId, itemId, pedidoItemQuantidade) VALUES (1, 'X', 30), (1, 'Y', 8), (2, 'X', 5), (3, 'X', 7), (4, 'X', 9)");
            // The test expects order 2, passed as the third argument, to be left out: 120 - 30 =
            // 90.
            Assert.Equal(90m, business.RetornaSaldoGestaoEstoque(42, "X", 2).SaldoTotal);
            // Client 43 has no stock row, so it starts from 0: 0 - 9 = -9.
            Assert.Equal(-9m, business.RetornaSaldoGestaoEstoque(43, "X", 0).SaldoTotal);

            // Order 5 adds the fractional quantity 12.5, so the expected balance is 120 - 30 -
            // 12.5 = 77.5.
            Sql("INSERT INTO pedido (pedidoId, clienteId, pedidoData) VALUES (5, '42', @hoje)", "@hoje", hoje);
            Sql("INSERT INTO pedidoItem (pedidoId, itemId, pedidoItemQuantidade) VALUES (5, 'X', 12.5)");
            var cultura = CultureInfo.CurrentCulture;
            // pt-BR uses a comma as its decimal separator, so the 12.5 must come through that
            // culture unchanged. The finally block restores the previous culture for later tests.
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            try { Assert.Equal(77.5m, business.RetornaSaldoGestaoEstoque(42, "X", 2).SaldoTotal); }
            finally { CultureInfo.CurrentCulture = cultura; }
        }
    }
}
