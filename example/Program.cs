/*
 * Rebuilds the example database from the schema script next to the program and seeds one customer
 * and one lead time. It then saves a two-item order and simulates a delivery date through
 * PedidoBusiness, printing each result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KRAFTSALES.DATAENTITIES.Entidades;
using KRAFTSALES.DATAENTITIES.Utility;
using KraftSalesBusiness;

namespace Example
{
    /// <summary>
    /// Creates a SQLite database from db/kraftsales.sql, saves an order and simulates its delivery date.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            // File.Delete raises no error when the file does not exist, so the first run needs no
            // check.
            File.Delete("kraftsales-example.db");
            Utility.Executar(null, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "kraftsales.sql")));
            Utility.Executar(null, "INSERT INTO cliente (clienteId, clienteRazaoSocial, clienteTipoPessoa) VALUES (42, 'Farmácia Exemplo', 'J')");
            // In CalculoDataEntrega.BuscarPrazo an empty cidadeDestino matches any city and
            // clienteId 0 marks a general row. So this SP to RJ row of 2 business days can serve
            // the Niterói query for customer 42 below.
            Utility.Executar(null, "INSERT INTO prazoEntrega (ufOrigem, ufDestino, cidadeDestino, unidadeNegocioId, tipoCargaId, consignado, clienteId, prazoDias) "
                + "VALUES ('SP', 'RJ', '', 'PJD', 'SE', 0, 0, 2)");

            var business = new PedidoBusiness();
            Console.WriteLine("Tipo 604 consignado: " + PedidoBusiness.ValidaPedidoConsig("604"));

            var pedido = new Pedido() { clienteId = "42", estabelecimentoId = "01", tipoPedidoId = "601", unidadeNegocioId = "PJD",
                pedidoSituacao = "PEDIDO", pedidoObservacoesInternas = "", usuarioId = "exemplo", pedidoData = DateTime.Today };
            var itens = new List<PedidoItem>()
            {
                new PedidoItem() { itemId = "1001", tipoPedidoId = "601", itemTipoPedido = "601", pedidoItemQuantidade = 10, pedidoItemPrecoTabela = 12.5m, tabelaPrecoVlrMaximo = 100 },
                new PedidoItem() { itemId = "1002", tipoPedidoId = "601", itemTipoPedido = "601", pedidoItemQuantidade = 2, pedidoItemPrecoTabela = 40m, tabelaPrecoVlrMaximo = 100 }
            };
            Console.WriteLine("Pedido salvo: " + business.SalvarPedidoPJ(pedido, itens));

            // 11 December 2026 is a Friday, so the weekend falls inside the count of business
            // days.
            SimulacaoDataEntrega simulacao = business.RetornarDataEntrega(new DateTime(2026, 12, 11), "SP", "RJ", "Niterói", "PJD", "SE", false, 42);
            Console.WriteLine(simulacao.DadosDoCalculo);
        }
    }
}
