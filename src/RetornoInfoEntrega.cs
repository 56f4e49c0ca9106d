/*
 * Adds five properties to InfoBase. pedidoDataHora is a non-nullable DateTime and defaults to
 * DateTime.MinValue when unset.
 */
using System;

namespace KraftSalesBusiness
{
    // RetornoInfoEntrega : InfoBase
    // CodEvento, Evento, linkDoArquivo, pedidoDataHora, usuarioId
    public class RetornoInfoEntrega : InfoBase
    {
        public String CodEvento { get; set; }
        public String Evento { get; set; }
        public String linkDoArquivo { get; set; }
        public DateTime pedidoDataHora { get; set; }
        public String usuarioId { get; set; }
    }
}
