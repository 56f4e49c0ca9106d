using System.Data;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class PedidoFenvenor
    {
        /// <summary>
        /// The TNIX token rows (estabelecimentoId, token) of the establishment.
        /// </summary>
        public DataTable RetonaConfigTnix(string estabelecimentoId)
        {
            return Filtrar("configTnix", "estabelecimentoId", estabelecimentoId);
        }
    }
}
