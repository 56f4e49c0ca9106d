using System.Data;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class PrecoFabMode
    {
        /// <summary>
        /// The factory price mode (PfabricaMode).
        /// </summary>
        public DataTable Listar()
        {
            return Filtrar("precoFabMode");
        }
    }

    public class PrecoCmed
    {
        public string itemId { get; set; }
        public string UfDestino { get; set; }

        /// <summary>
        /// The item's CMED factory price (PrFabrica) for the destination UF.
        /// </summary>
        public DataTable Listar()
        {
            return Filtrar("precoCmed", "itemId", itemId, "UfDestino", UfDestino);
        }
    }

    public class ImportacaoRegraOL
    {
        public string itemId { get; set; }
        public string medicoCli { get; set; }
        public decimal ValorVendaLiq { get; set; }
        public int tipoRegraId { get; set; }
        public bool venda100 { get; set; }

        /// <summary>
        /// The item's OL rules with this venda100, narrowed by medicoCli when set, by tipoRegraId
        /// when above 0, and, unless venda100, to rules whose ValorVendaLiq is at most the given
        /// one when above 0.
        /// </summary>
        public DataTable ListarRegraOl()
        {
            return Consultar(null, "SELECT * FROM importacaoRegraOL WHERE itemId = @itemId AND venda100 = @venda100"
                + " AND (@medicoCli IS NULL OR medicoCli = @medicoCli) AND (@tipoRegraId = 0 OR tipoRegraId = @tipoRegraId)"
                + " AND (@ValorVendaLiq = 0 OR ValorVendaLiq <= @ValorVendaLiq)",
                "@itemId", itemId, "@venda100", venda100, "@medicoCli", string.IsNullOrEmpty(medicoCli) ? null : medicoCli,
                "@tipoRegraId", tipoRegraId, "@ValorVendaLiq", venda100 ? 0 : ValorVendaLiq);
        }
    }
}
