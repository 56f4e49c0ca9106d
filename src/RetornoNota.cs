/*
 * Holds three string fields, Status, Mensagem and XML, that are never validated.
 */
using System;

namespace KraftSalesBusiness
{
    // RetornoNota
    // Status, Mensagem, XML
    public class RetornoNota
    {
        public String Status { get; set; }
        public String Mensagem { get; set; }
        public String XML { get; set; }
    }
}
