using System;
using System.Data;
using System.IO;
using System.Linq;
using Stubs;
using Xunit;

namespace KraftSalesBusiness.Tests
{
    /// <summary>
    /// Delivery tracking against the carrier-services stand-in: key A is delivered in TNIX, key B
    /// only has a Comprovei proof with a photo, key C is known to neither.
    /// </summary>
    public class EntregaTests : TesteBase
    {
        /// <summary>
        /// These credentials match the UsuarioComprovei and SenhaComprovei parameters below.
        /// Comprovei_CredenciaisErradasDaoErro changes only the parameter to make them differ.
        /// </summary>
        private readonly CarrierServices servicos = new CarrierServices() { UsuarioComprovei = "kraft", SenhaComprovei = "segredo" };
        private readonly IntegracoesExternasBusiness business = new IntegracoesExternasBusiness();
        private readonly DateTime dataTnix = new DateTime(2026, 3, 5, 10, 30, 0);
        private readonly DateTime dataComprovei = new DateTime(2026, 3, 6, 14, 0, 0);

        public EntregaTests()
        {
            Parametro("ProgramaLogTnix", "logtnix");
            Parametro("programaEntrega", "entrega");
            Parametro("UrlTnix", servicos.UrlTnix);
            Parametro("UrlComprovei", servicos.UrlComprovei);
            Parametro("UsuarioComprovei", "kraft");
            Parametro("SenhaComprovei", "segredo");
            Sql("INSERT INTO configTnix (estabelecimentoId, token) VALUES ('01', 'tok')");
            servicos.AdicionarTokenTnix("tok");
            servicos.AdicionarEntregaTnix("A", dataTnix, "Maria", "tnix/A.pdf");
            // Key B has a code "5" occurrence a day earlier and a code "0" one at dataComprovei.
            // The tests expect the code "0" date and photo.
            servicos.AdicionarOcorrenciaComprovei("B", "5", dataComprovei.AddDays(-1), "http://fotos/B-saida.jpg");
            servicos.AdicionarOcorrenciaComprovei("B", "0", dataComprovei, "http://fotos/B.jpg");
        }

        public override void Dispose()
        {
            servicos.Dispose();
            base.Dispose();
        }

        [Fact]
        public void CarregaEntregaComprovei_TnixDepoisComprovei()
        {
            // Key A is in TNIX, so its event, date, receiver and proof file come back as a
            // LogTnix.
            LogTnix tnix = business.CarregaEntregaComprovei(123, "01", "A");
            Assert.Equal("Documento Entregue", tnix.evento);
            Assert.Equal(dataTnix, tnix.pedidoDataHora);
            Assert.Equal("Maria", tnix.usuarioId);
            Assert.Equal("A", tnix.chave);
            Assert.Equal("tnix/A.pdf", tnix.canhoto);

            // Key B is found only in Comprovei, and its photo link fills canhoto.
            LogTnix comprovei = business.CarregaEntregaComprovei(123, "01", "B");
            Assert.Equal(dataComprovei, comprovei.pedidoDataHora);
            Assert.Equal("http://fotos/B.jpg", comprovei.canhoto);
            Assert.Equal("B", comprovei.chave);

            // A key known to neither service gives null, not an empty LogTnix.
            Assert.Null(business.CarregaEntregaComprovei(123, "01", "C"));

            // The request body keeps its accents.
            servicos.AdicionarOcorrenciaComprovei("Nº 7", "0", dataComprovei, "http://fotos/7.jpg");
            Assert.Equal("http://fotos/7.jpg", business.CarregaEntregaComprovei(123, "01", "Nº 7").canhoto);
        }

        [Fact]
        public void RetornaInfoEntrega_AcrescentaEntregaPelaOrdemDasChaves()
        {
            DataTable log = LogErp();
            // Keys appear in the order C, B, A. C has no delivery and B has a Comprovei proof, so
            // the appended fourth row is B's, even though A is delivered in TNIX.
            Evento(log, "Documento importado", dataTnix.AddDays(-3), chave: "C");
            Evento(log, "ChaveAcessoNFe", dataTnix.AddDays(-2), chave: "B");
            Evento(log, "Canhoto Anexado", dataTnix.AddDays(-1), chave: "A");
            RespostaErp("logtnix", "01_123_000000042", log);

            DataTable retorno = business.RetornaInfoEntrega(123, "01", "42");
            Assert.Equal(4, retorno.Rows.Count);
            Assert.Equal("Documento Entregue", retorno.Rows[3]["evento"]);
            Assert.Equal("B", retorno.Rows[3]["chave"]);
            Assert.Equal(dataComprovei, retorno.Rows[3]["pedidoDataHora"]);

            // Once the log already holds a Documento Entregue event, nothing is appended, so the
            // four rows are only the log's own.
            Evento(log, "Documento Entregue", dataTnix);
            RespostaErp("logtnix", "01_124_000000042", log);
            Assert.Equal(4, business.RetornaInfoEntrega(124, "01", "42").Rows.Count);
        }

        [Fact]
        public void RetornaInfoEntregaPedido_EventosComCanhotosEEntrega()
        {
            DataTable log = LogErp();
            Evento(log, "Documento importado", dataTnix.AddDays(-2), chave: "A");
            Evento(log, "Canhoto Anexado", dataTnix.AddDays(-1), canhoto: "canhoto-1.pdf");
            // A null arrival time in the first event comes back as DateTime.MinValue.
            log.Rows[0]["datahorachegada"] = DBNull.Value;
            RespostaErp("logtnix", "01_123_000000042", log);

            RetornoRastreamentoPedido retorno = business.RetornaInfoEntregaPedido(123, "01", "42");
            // The delivery is appended third, with A's TNIX data. Every row carries the full list
            // of proof files found in the log.
            Assert.Equal(new[] { "Documento importado", "Canhoto Anexado", "Documento Entregue" }, retorno.RastreamentoPedido.Select(x => x.evento));
            Assert.All(retorno.RastreamentoPedido, x => Assert.Equal(new[] { "canhoto-1.pdf" }, x.canhotos));
            Assert.Equal("123", retorno.RastreamentoPedido[0].pedido);
            Assert.Equal(DateTime.MinValue, retorno.RastreamentoPedido[0].datahorachegada);
            Assert.Equal("tnix/A.pdf", retorno.RastreamentoPedido[2].canhoto);
            Assert.Equal(dataTnix, retorno.RastreamentoPedido[2].pedidoDataHora);
        }

        private RetornoInfoEntrega InfoEntrega(int pedido, string evento, string chave = "", string usuario = "")
        {
            // The entrega folder is made but no entrega response is written for these orders. Each
            // case then rests on the one-event logtnix log written next.
            Directory.CreateDirectory(Path.Combine(PastaErp, "entrega"));
            DataTable log = LogErp();
            Evento(log, evento, dataTnix.AddDays(-1), chave: chave, usuario: usuario);
            RespostaErp("logtnix", "01_" + pedido + "_000000042", log);
            return business.RetornaInfoEntregaTnix(pedido, "01", "42");
        }

        [Fact]
        public void RetornaInfoEntregaTnix_ErpCanhotoTnixEComprovei()
        {
            DataTable tnix = new DataTable("tt-TNIX");
            tnix.Columns.Add("pedidoDataHora");
            tnix.Columns.Add("usuarioId");
            tnix.Columns.Add("cod-evento");
            tnix.Columns.Add("evento");
            tnix.Rows.Add("2026-03-04 09:00:00", "Joao", "7", "Entregue");
            // The entrega response key runs establishment, customer, order, unlike the logtnix
            // key.
            RespostaErp("entrega", "01_42_100", tnix);
            RetornoInfoEntrega erp = business.RetornaInfoEntregaTnix(100, "01", "42");
            Assert.Equal("OK", erp.Status);
            Assert.Equal("Joao", erp.usuarioId);
            Assert.Equal("Entregue", erp.Evento);

            // A Canhoto Anexado event without a key counts as delivered. It uses the event's date
            // and a fixed receiver placeholder.
            RetornoInfoEntrega canhoto = InfoEntrega(101, "Canhoto Anexado");
            Assert.Equal("OK", canhoto.Status);
            Assert.Equal("recebedorNaoinformado", canhoto.usuarioId);
            Assert.Equal(dataTnix.AddDays(-1), canhoto.pedidoDataHora);

            RetornoInfoEntrega entregaTnix = InfoEntrega(102, "Documento importado", "A");
            Assert.Equal("OK", entregaTnix.Status);
            Assert.Equal("Maria", entregaTnix.usuarioId);
            Assert.Equal(dataTnix, entregaTnix.pedidoDataHora);

            RetornoInfoEntrega entregaComprovei = InfoEntrega(103, "Documento importado", "B");
            Assert.Equal("OK", entregaComprovei.Status);
            Assert.Equal("http://fotos/B.jpg", entregaComprovei.linkDoArquivo);

            // No carrier knows key C, so Status is ERRO with its message.
            RetornoInfoEntrega semEntrega = InfoEntrega(104, "Documento importado", "C");
            Assert.Equal("ERRO", semEntrega.Status);
            Assert.Equal("Data de entrega não encontrada!", semEntrega.Mensagem);
        }

        [Fact]
        public void RetornaInfoEntregaTnix_TokenRecusadoELidoComoResposta()
        {
            Sql("UPDATE configTnix SET token = 'recusado'");
            RetornoInfoEntrega retorno = InfoEntrega(105, "Documento importado", "B");
            Assert.Equal("OK", retorno.Status);
            Assert.Equal("http://fotos/B.jpg", retorno.linkDoArquivo);
        }

        [Fact]
        public void Comprovei_CredenciaisErradasDaoErro()
        {
            Sql("UPDATE parametrosConfig SET parametroValue = 'errada' WHERE parametroKey = 'SenhaComprovei'");
            Assert.Null(business.CarregaEntregaComprovei(123, "01", "B"));
            RetornoInfoEntrega retorno = InfoEntrega(106, "Documento importado", "B");
            Assert.Equal("ERRO", retorno.Status);
            Assert.Equal("Comprovante não encontrado no Sistema Comprovei", retorno.Mensagem);
        }
    }
}
