/*
 * Plain settable properties with no logic or validation, so every value is whatever a caller
 * assigns; unset strings stay null and unset numbers 0.
 */
using System;
using KraftSalesBusiness;
using KRAFTSALES.DATAENTITIES;


namespace KraftSalesBusiness
{
    public class LogTnix
    {
        public string estabelecimentoId { get; set; }
        public Int32 pedido { get; set; }

        public Int32 clienteId { get; set; }
        public Int32 cod_evento { get; set; }

        public string evento { get; set; }


        /// <summary>
        /// Unset DateTime properties hold DateTime.MinValue, since DateTime is a value type and
        /// cannot be null.
        /// </summary>
        public DateTime pedidoDataHora { get; set; }

        public string usuarioId { get; set; }

        public string tipoPedidoId { get; set; }

        public string pedidoSitIntegracao { get; set; }

        public string pedidoNumeroIntegracao { get; set; }
        public string pedidoObservacoes { get; set; }

        public string ID { get; set; }

        public string chave { get; set; }

        public Int32 cod_stat { get; set; }

        public string dePara { get; set; }
        public string numeroCT { get; set; }

        public DateTime datahorainclusao { get; set; }

        public DateTime datahorachegada { get; set; }

        /// <summary>
        /// Coordinates are stored as text, so no numeric format or range is checked here.
        /// </summary>
        public string Latitude { get; set; }

        public string Longitude { get; set; }

        public string canhoto { get; set; }
    }



}
