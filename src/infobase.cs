/*
 * Abstract base type holding two settable strings, a status and a message.
 */
namespace KraftSalesBusiness
{
    public abstract class InfoBase
    {
        public string Status { get; set; }
        public string Mensagem { get; set; }
    }
}
