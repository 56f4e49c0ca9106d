/*
 * Data holder with nearly the same JSON keys as RastreamentoInfoPedido. Here pedido is a string,
 * the hyphenated keys map to underscored names, both dates are non-nullable, and there is an extra
 * canhotos list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace KraftSalesBusiness
{
    public class RastreamentoPedido
    {
        public string estabelecimentoID { get; set; }
        /// <summary>
        /// A string, so non-numeric values also deserialize, unlike the int in
        /// RastreamentoInfoPedido.
        /// </summary>
        public string pedido { get; set; }
        public int clienteId { get; set; }
        [JsonProperty("cod-evento")]
        public int cod_evento { get; set; }
        public string evento { get; set; }
        public DateTime pedidoDataHora { get; set; }
        public string usuarioId { get; set; }
        public string tipoPedidoId { get; set; }
        public string pedidoSitIntegracao { get; set; }
        public string pedidoNumeroIntegracao { get; set; }
        public string pedidoObservacoes { get; set; }
        public string ID { get; set; }
        public string chave { get; set; }
        [JsonProperty("cod-stat")]
        public int cod_stat { get; set; }
        public string dePara { get; set; }
        public string numeroCT { get; set; }
        /// <summary>
        /// Non-nullable: a JSON null makes Newtonsoft throw, and a missing key leaves
        /// DateTime.MinValue.
        /// </summary>
        public DateTime datahorainclusao { get; set; }
        public DateTime datahorachegada { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string canhoto { get; set; }
        /// <summary>
        /// Stays null unless the JSON carries this key, because nothing initializes it.
        /// </summary>
        public List<String> canhotos { get; set; }
    }
}
