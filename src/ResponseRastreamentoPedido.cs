/*
 * Wrapper whose single list holds RastreamentoInfoPedido records.
 */
using System.Collections.Generic;

namespace KraftSalesBusiness
{
    public class ResponseRastreamentoPedido
    {
        public List<RastreamentoInfoPedido> RastreamentoPedido { get; set; }
    }
}
