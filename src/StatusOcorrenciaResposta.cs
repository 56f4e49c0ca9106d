/*
 * Holds four string fields. DataEntrega is kept as text, not parsed as a date.
 */
namespace KraftSalesBusiness
{
    public class StatusOcorrenciaResposta
    {
        public string chave { get; set; }
        public string DataEntrega { get; set; }
        public string Recebedor { get; set; }
        public string PathFile { get; set; }
    }
}
