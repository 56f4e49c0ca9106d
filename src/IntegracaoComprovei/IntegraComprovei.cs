/*
 * Fetches the delivery history of an NF-e key from a SOAP service and maps the reply onto plain
 * classes. getDanfeHistory builds the request object tree and turns it into XML with
 * ReturnXMLSoap. It posts that with ExecutePostSoap, using the URL, user and password read by
 * GetParametroValue. It then reads the answer back through Deserializar into Envelope, whose tree
 * runs down to Ocorrencia, Fotos and Texto.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using KraftSalesBusiness;

namespace IntegracaoComprovei
{
    /// <summary>
    /// Client of the Comprovei proof-of-delivery service (SOAP, Basic authorization).
    /// </summary>
    public class IntegraComprovei : IntegracoesExternasBusiness
    {
        /// <summary>
        /// The delivery history of an NF-e key; null when the reply holds no getDanfeHistoryResponse.
        /// </summary>
        public getDanfeHistoryResponse getDanfeHistory(string chave)
        {
            var envelope = new EnvelopeRequisicao() { Body = new BodyRequisicao() { getDanfeHistory = new getDanfeHistory() { chave = chave } } };
            string xml = ReturnXMLSoap(envelope, false);
            string retorno = ExecutePostSoap(GetParametroValue("UrlComprovei"), xml, "getDanfeHistory", ContentType.TextXml, Charset.UTF_8, true,
                GetParametroValue("UsuarioComprovei"), GetParametroValue("SenhaComprovei"), false);
            var resposta = (Envelope)Deserializar(retorno, typeof(Envelope));
            // A reply without Body gives null instead of a NullReferenceException.
            return resposta.Body != null ? resposta.Body.getDanfeHistoryResponse : null;
        }
    }

    /// <summary>
    /// Puts the request root in the SOAP 1.1 envelope namespace; the reply classes below carry no
    /// namespace attributes.
    /// </summary>
    [XmlRoot("Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
    public class EnvelopeRequisicao
    {
        public BodyRequisicao Body { get; set; }
    }

    public class BodyRequisicao
    {
        /// <summary>
        /// Namespace "" keeps the operation element out of the envelope namespace its parent uses.
        /// </summary>
        [XmlElement(Namespace = "")]
        public getDanfeHistory getDanfeHistory { get; set; }
    }

    public class getDanfeHistory
    {
        public string chave { get; set; }
    }

    /// <summary>
    /// The reply, read after Deserializar has removed its namespaces.
    /// </summary>
    public class Envelope
    {
        public Body Body { get; set; }
    }

    public class Body
    {
        public getDanfeHistoryResponse getDanfeHistoryResponse { get; set; }
    }

    public class getDanfeHistoryResponse
    {
        public string MensagemRetorno { get; set; }
        public Danfe Danfe { get; set; }
    }

    public class Danfe
    {
        public Ocorrencias Ocorrencias { get; set; }
    }

    public class Ocorrencias
    {
        /// <summary>
        /// Binds each repeated Ocorrencia child directly to the list, with no extra wrapper element
        /// around them.
        /// </summary>
        [XmlElement("Ocorrencia")]
        public List<Ocorrencia> Ocorrencia { get; set; }
    }

    public class Ocorrencia
    {
        public Texto Codigo { get; set; }
        public Texto Data { get; set; }
        public Fotos Fotos { get; set; }
    }

    public class Fotos
    {
        public Texto Foto { get; set; }
    }

    public class Texto
    {
        /// <summary>
        /// Binds the element's text content, so Codigo, Data and Foto are read as plain strings
        /// through Text.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }
}
