/*
 * Checks PedidoBusiness's delivery dates against a fixed SP to RJ route table. RetornarDataEntrega
 * counts working days forward from a departure, and RetornarDataSaida counts back from a delivery.
 * ValidaDataEntrega and ValidaDataSaida do the same for a list of items, each with its own cargo
 * type. The constructor seeds the deadlines and holidays, and xUnit builds a new instance for each
 * test, so every test starts from those rows.
 */
using System;
using System.Collections.Generic;
using KRAFTSALES.DATAENTITIES.Entidades;
using Xunit;

namespace KraftSalesBusiness.Tests
{
    /// <summary>
    /// Route SP to RJ: 2 days in general, 1 for customer 42, 4 to Niterói; Monday 09/03/2026 is a
    /// holiday in RJ only.
    /// </summary>
    public class DataEntregaTests : TesteBase
    {
        private readonly PedidoBusiness business = new PedidoBusiness();
        /// <summary>
        /// Friday 6 March 2026 at 15:00. The expected DataSaida is midnight of that day, so the
        /// time is dropped.
        /// </summary>
        private readonly DateTime sexta = new DateTime(2026, 3, 6, 15, 0, 0);

        public DataEntregaTests()
        {
            // SE cargo takes 2 days in general, 4 to Niterói, 1 for customer 42 and 6 when
            // consigned. PR cargo takes 3 days and RE takes 5.
            Sql("INSERT INTO prazoEntrega (ufOrigem, ufDestino, cidadeDestino, unidadeNegocioId, tipoCargaId, consignado, clienteId, prazoDias) VALUES "
                + "('SP', 'RJ', '', 'PJD', 'SE', 0, 0, 2), ('SP', 'RJ', 'Niterói', 'PJD', 'SE', 0, 0, 4), ('SP', 'RJ', '', 'PJD', 'SE', 0, 42, 1), "
                + "('SP', 'RJ', '', 'PJD', 'SE', 1, 0, 6), ('SP', 'RJ', '', 'PJD', 'PR', 0, 0, 3), ('SP', 'RJ', '', 'PJD', 'RE', 0, 0, 5)");
            // The Campinas holiday on Tuesday the 10th is in SP, and no RJ result below is moved
            // by it.
            Sql("INSERT INTO feriado (dataFeriado, descricao, ufId, cidade) VALUES (@d, 'Feriado RJ', 'RJ', ''), (@d2, 'Feriado de Campinas', 'SP', 'Campinas')",
                "@d", new DateTime(2026, 3, 9), "@d2", new DateTime(2026, 3, 10));
        }

        [Fact]
        public void RetornarDataEntrega_DiasUteisFeriadosEPrazos()
        {
            // The 9th is skipped as the RJ holiday, so the two days are the 10th and the 11th.
            SimulacaoDataEntrega geral = business.RetornarDataEntrega(sexta, "SP", "RJ", "Rio de Janeiro", "PJD", "SE", false, 0);
            Assert.Equal("", geral.RetornoErro);
            Assert.Equal(new DateTime(2026, 3, 6), geral.DataSaida);
            Assert.Equal(new DateTime(2026, 3, 11), geral.DataEntrega);
            Assert.Equal("09/03/2026 - Feriado RJ", geral.InfoFeriados);
            Assert.Contains("11/03/2026", geral.DadosDoCalculo);

            // A Saturday departure moves to Monday the 9th, since that holiday is only in RJ. The
            // two days are still the 10th and the 11th.
            SimulacaoDataEntrega sabado = business.RetornarDataEntrega(sexta.AddDays(1), "SP", "RJ", "Rio de Janeiro", "PJD", "SE", false, 0);
            Assert.Equal(new DateTime(2026, 3, 9), sabado.DataSaida);
            Assert.Equal(new DateTime(2026, 3, 11), sabado.DataEntrega);

            // Customer 42's one-day row applies, giving the 10th. Niterói takes 10 to 13.
            // Consigned takes 10 to 13, then the 16th and the 17th.
            Assert.Equal(new DateTime(2026, 3, 10), business.RetornarDataEntrega(sexta, "SP", "RJ", "Rio de Janeiro", "PJD", "SE", false, 42).DataEntrega);
            Assert.Equal(new DateTime(2026, 3, 13), business.RetornarDataEntrega(sexta, "SP", "RJ", "Niterói", "PJD", "SE", false, 0).DataEntrega);
            Assert.Equal(new DateTime(2026, 3, 17), business.RetornarDataEntrega(sexta, "SP", "RJ", "Rio de Janeiro", "PJD", "SE", true, 0).DataEntrega);

            // With no SP to MG row, the call gives an error text and DataEntrega stays at
            // DateTime.MinValue.
            SimulacaoDataEntrega semRota = business.RetornarDataEntrega(sexta, "SP", "MG", "Belo Horizonte", "PJD", "SE", false, 0);
            Assert.NotEqual("", semRota.RetornoErro);
            Assert.Equal(DateTime.MinValue, semRota.DataEntrega);
            Assert.NotEqual("", business.RetornarDataEntrega(sexta, "SP", "RJ", "Rio de Janeiro", "PJD", "XX", false, 0).RetornoErro);
        }

        [Fact]
        public void RetornarDataSaida_MesmaRotaAoContrario()
        {
            // Two days back from the 11th are the 10th and then, past the RJ holiday and the
            // weekend, Friday the 6th.
            SimulacaoDataEntrega saida = business.RetornarDataSaida(new DateTime(2026, 3, 11), "SP", "RJ", "Rio de Janeiro", "PJD", "SE", false, 0);
            Assert.Equal(new DateTime(2026, 3, 11), saida.DataEntrega);
            Assert.Equal(new DateTime(2026, 3, 6), saida.DataSaida);
            Assert.Equal("09/03/2026 - Feriado RJ", saida.InfoFeriados);

            // A Sunday delivery moves to the 10th, the first RJ working day. Two days back are
            // then the 6th and the 5th.
            SimulacaoDataEntrega domingo = business.RetornarDataSaida(new DateTime(2026, 3, 8), "SP", "RJ", "Rio de Janeiro", "PJD", "SE", false, 0);
            Assert.Equal(new DateTime(2026, 3, 10), domingo.DataEntrega);
            Assert.Equal(new DateTime(2026, 3, 5), domingo.DataSaida);

            Sql("INSERT INTO prazoEntrega (ufOrigem, ufDestino, cidadeDestino, unidadeNegocioId, tipoCargaId, consignado, clienteId, prazoDias) VALUES ('SP', 'PR', '', 'PJD', 'SE', 0, 42, 1)");
            Sql("INSERT INTO feriado (dataFeriado, descricao, ufId, cidade) VALUES (@d, 'Feriado SP', 'SP', ''), (@d2, 'Tiradentes', '', '')",
                "@d", new DateTime(2026, 4, 22), "@d2", new DateTime(2026, 4, 21));
            // One day back from Thursday the 23rd passes over the SP-only 22nd and the stateless
            // 21st, landing on Monday the 20th.
            SimulacaoDataEntrega origemFechada = business.RetornarDataSaida(new DateTime(2026, 4, 23), "SP", "PR", "Curitiba", "PJD", "SE", false, 42);
            Assert.Equal(new DateTime(2026, 4, 23), origemFechada.DataEntrega);
            Assert.Equal(new DateTime(2026, 4, 20), origemFechada.DataSaida);
        }

        private static List<PedidoItem> Itens(params string[] tiposCarga)
        {
            var itens = new List<PedidoItem>();
            // Ids run I0, I1 and so on, so the empty cargo type below belongs to I1.
            foreach (string tipo in tiposCarga) itens.Add(new PedidoItem() { itemId = "I" + itens.Count, itemDescricao = "Item", ItemTipoCarga = tipo });
            return itens;
        }

        [Fact]
        public void ValidaDataEntregaESaida_DadosFaltandoETipoDeCarga()
        {
            Assert.Equal("A Uf de Origem não foi informada no método ValidaDataEntrega!", business.ValidaDataEntrega(sexta, "", "RJ", "Rio", "PJD", Itens("SE"), false, 0).RetornoErro);
            Assert.Equal("A Uf de Destino não foi informada no método ValidaDataEntrega!", business.ValidaDataEntrega(sexta, "SP", "", "Rio", "PJD", Itens("SE"), false, 0).RetornoErro);
            Assert.Equal("A Cidade de Destino não foi informada no método ValidaDataEntrega!", business.ValidaDataSaida(sexta, "SP", "RJ", "", "PJD", Itens("SE"), false, 0).RetornoErro);
            Assert.Equal("Nenhum item informado!", business.ValidaDataSaida(sexta, "SP", "RJ", "Rio", "PJD", Itens(), false, 0).RetornoErro);
            Assert.Equal("O item I1 - Item não possui informação do tipo de carga!", business.ValidaDataEntrega(sexta, "SP", "RJ", "Rio", "PJD", Itens("SE", ""), false, 0).RetornoErro);

            // Padded states and a lower-case cargo type are accepted. With SE (2 days) and PR (3
            // days), the longer deadline gives 10, 11, 12.
            Assert.Equal(new DateTime(2026, 3, 12), business.ValidaDataEntrega(sexta, " SP", "RJ ", "Rio", "PJD", Itens("SE", "pr"), false, 0).DataEntrega);
            // RE's 5 days are the longest of the three, giving 10 to 13 and then the 16th.
            Assert.Equal(new DateTime(2026, 3, 16), business.ValidaDataEntrega(sexta, "SP", "RJ", "Rio", "PJD", Itens("PR", "re", "SE"), false, 0).DataEntrega);
            Assert.Equal(new DateTime(2026, 3, 6), business.ValidaDataSaida(new DateTime(2026, 3, 11), "SP", "RJ", "Rio", "PJD", Itens("SE"), false, 0).DataSaida);
        }
    }
}
