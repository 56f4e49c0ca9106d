/*
 * Wrapper whose single list holds RastreamentoPedido records, and is null unless set.
 */
using System.Collections.Generic;

namespace KraftSalesBusiness
{
    // RetornoRastreamentoPedido
    // RastreamentoPedido
    public class RetornoRastreamentoPedido
    {
        public List<RastreamentoPedido> RastreamentoPedido { get; set; }
    }
}
