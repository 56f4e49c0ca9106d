/*
 * Plain data holder that Newtonsoft.Json fills from, or writes to, JSON. Two properties carry
 * JsonProperty names with hyphens, and the rest match their JSON keys by property name.
 */
using System;
using Newtonsoft.Json;

namespace KraftSalesBusiness
{
    public class RastreamentoInfoPedido
    {
        public string estabelecimentoID { get; set; }
        public int pedido { get; set; }
        public int clienteId { get; set; }
        /// <summary>
        /// Maps the JSON key "cod-evento", which is not a valid C# identifier, onto CodEvento.
        /// </summary>
        [JsonProperty("cod-evento")]
        public int CodEvento { get; set; }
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
        public int CodStat { get; set; }
        public string dePara { get; set; }
        public string numeroCT { get; set; }
        /// <summary>
        /// Nullable, so a JSON null or a missing key leaves it null instead of failing
        /// deserialization.
        /// </summary>
        public DateTime? datahorainclusao { get; set; }
        /// <summary>
        /// Typed as object, so any JSON value, including null or a plain string, is kept without
        /// being forced into a DateTime.
        /// </summary>
        public object datahorachegada { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string canhoto { get; set; }
    }
}
