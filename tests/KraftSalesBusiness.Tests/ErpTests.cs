/*
 * Checks IntegracoesExternasBusiness against canned ERP responses. It covers note XML from the
 * retxml program (as access key and as full text), an ERP failure on both the status-returning and
 * the throwing call, and the order track built from logtnix events.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace KraftSalesBusiness.Tests
{
    public class ErpTests : TesteBase
    {
        /// <summary>
        /// A minimal authorized NF-e with note number 123. RetornoNumeroChaveNfe reads the 44-digit
        /// key from protNFe/infProt/chNFe.
        /// </summary>
        private const string Nfe = "<nfeProc><NFe><infNFe><ide><nNF>123</nNF></ide></infNFe></NFe><protNFe><infProt><chNFe>35261212345678000199550010000001231000001234</chNFe></infProt></protNFe></nfeProc>";
        private const string Prefixo = "AppServer (retorno de XML da Nota) - ";

        [Fact]
        public void XmlDaNota_ChaveXmlComDeclaracaoEStatusOk()
        {
            Parametro("programaRetXml", "retxml");
            // The response key puts establishment 01 first, then the second and first arguments of
            // the calls below.
            RespostaErp("retxml", "01_1_123", Nfe);
            var business = new IntegracoesExternasBusiness();

            Assert.Equal("35261212345678000199550010000001231000001234", business.RetornoNumeroChaveNfe("123", "1", "01"));
            // Both XML calls place an XML declaration before the stored text.
            Assert.Equal("<?xml version='1.0' encoding='UTF-8'?>" + Nfe, business.RetornoXMLNota("123", "1", "01"));
            RetornoNota nota = business.RetornoXMLNotas("123", "1", "01");
            Assert.Equal("OK", nota.Status);
            Assert.Equal("<?xml version='1.0' encoding='UTF-8'?>" + Nfe, nota.XML);
        }

        [Fact]
        public void XmlDaNota_FalhaDoErp()
        {
            Parametro("programaRetXml", "retxml");
            var business = new IntegracoesExternasBusiness();

            // With no response stored, RetornoXMLNotas reports ERRO while RetornoXMLNota throws.
            // Both messages start with the same prefix.
            RetornoNota nota = business.RetornoXMLNotas("123", "1", "01");
            Assert.Equal("ERRO", nota.Status);
            Assert.StartsWith(Prefixo, nota.Mensagem);
            Assert.StartsWith(Prefixo, Assert.Throws<Exception>(() => business.RetornoXMLNota("123", "1", "01")).Message);
        }

        [Fact]
        public void TrackPedido_StatusNaOrdemDoCodigo()
        {
            Parametro("ProgramaLogTnix", "logtnix");
            DataTable log = LogErp();
            DateTime inicio = new DateTime(2026, 3, 2, 8, 0, 0);
            // Events are added newest first, yet the statuses below come out oldest first.
            Evento(log, "Canhoto Anexado", inicio.AddDays(4), canhoto: "canhoto-123.pdf");
            Evento(log, "Documento Entregue", inicio.AddDays(3));
            Evento(log, "NF IMPRESSA", inicio.AddDays(2));
            Evento(log, "Romaneio Aberto", inicio.AddDays(1));
            Evento(log, "EMBALADO", inicio.AddHours(5));
            Evento(log, "ALOCADO", inicio);
            RespostaErp("logtnix", "01_123_000000042", log);
            var business = new IntegracoesExternasBusiness();

            Assert.Equal(6, business.RetornaTrackPedido(123, "01", "42").Rows.Count);
            // Six events become seven status rows. The closing Canhoto row takes the delivered
            // event's time and the attached file name. Times are compared as DateTime.ToString()
            // text, so the current culture shapes both sides.
            DataTable track = business.TrackPedidoAdapitacao(123, "01", "42");
            Assert.Equal(new[] { "Pedido Aprovado", "Aguardando Faturamento", "Em Trânsito", "Em Trânsito", "Pedido Faturado", "Pedido Entregue", "Canhoto" },
                track.AsEnumerable().Select(r => r["status"].ToString()));
            Assert.Equal(inicio.ToString(), track.Rows[0]["dataAtualizacao"]);
            Assert.Equal(inicio.AddDays(3).ToString(), track.Rows[6]["dataAtualizacao"]);
            Assert.Equal("canhoto-123.pdf", track.Rows[6]["canhoto"]);

            // Order 124 has no stored log, so the track is empty.
            Assert.Equal(0, business.TrackPedidoAdapitacao(124, "01", "42").Rows.Count);
        }
    }
}
