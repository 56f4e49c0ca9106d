/*
 * Pairs the string fields Status and Mensagem with a nested Tnix object, which may be null.
 */
using System;

namespace KraftSalesBusiness
{


    // RetornoTnixBusiness
    // Status, Mensagem, tnix
    public class RetornoTnixBusiness
    {
        public String Status { get; set; }
        public String Mensagem { get; set; }
        public Tnix tnix { get; set; }
    }
}
