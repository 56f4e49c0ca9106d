/*
 * Pairs the status and descricao strings with one nested StatusOcorrenciaResposta, which is null
 * unless set.
 */
using System;

namespace KraftSalesBusiness
{
    public class Tnix
    {
        // Tnix
        // status, descricao, statusOcorrenciaResposta
        public String status { get; set; }
        public String descricao { get; set; }
        public StatusOcorrenciaResposta statusOcorrenciaResposta { get; set; }
    }
}
