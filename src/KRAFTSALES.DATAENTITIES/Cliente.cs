using System;
using System.Data;
using System.Linq;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class Cliente
    {
        public string clienteId { get; set; }
        public string clienteTipoPessoa { get; set; }

        /// <summary>
        /// The customer's row: ERP id, name, person type and regulatory permissions.
        /// </summary>
        public DataTable getInfoRegulatorio()
        {
            return Filtrar("cliente", "clienteId", clienteId);
        }

        public Cliente GetClienteById()
        {
            return Converter<Cliente>(getInfoRegulatorio()).FirstOrDefault();
        }
    }

    public class ClienteEndereco
    {
        public int clienteId { get; set; }
        public string tipoEnderecoId { get; set; }

        /// <summary>
        /// The address text, "" when the customer has none of that type.
        /// </summary>
        public string GetEnderecoCliente()
        {
            return Convert.ToString(Escalar(null, "SELECT endereco FROM clienteEndereco WHERE clienteId = @clienteId AND tipoEnderecoId = @tipoEnderecoId",
                "@clienteId", clienteId, "@tipoEnderecoId", tipoEnderecoId));
        }
    }

    public class CheckRestricProduto
    {
        private readonly bool lerBloqueado;

        /// <param name="lerBloqueado">Whether the rule's bloqueado flag is read.</param>
        public CheckRestricProduto(bool lerBloqueado)
        {
            this.lerBloqueado = lerBloqueado;
        }

        public string itemId { get; set; }
        public string estabelecimentoId { get; set; }
        public string clienteId { get; set; }
        public string tipoEnderecoId { get; set; }
        public bool bloqueado { get; set; }
        public string mensagem { get; set; }
        public string retornoErro { get; set; } = "";

        /// <summary>
        /// Looks up the restriction rules of the item; an empty rule column matches any value. A
        /// blocking rule comes first. A failure leaves its message in retornoErro.
        /// </summary>
        public void VerificarRestricao()
        {
            try
            {
                DataTable dt = Consultar(null, "SELECT bloqueado, mensagem FROM restricaoProduto"
                    + " WHERE (COALESCE(itemId, '') = '' OR itemId = @itemId) AND (COALESCE(estabelecimentoId, '') = '' OR estabelecimentoId = @estabelecimentoId)"
                    + " AND (COALESCE(clienteId, '') = '' OR clienteId = @clienteId) AND (COALESCE(tipoEnderecoId, '') = '' OR tipoEnderecoId = @tipoEnderecoId)"
                    + " ORDER BY bloqueado DESC",
                    "@itemId", itemId, "@estabelecimentoId", estabelecimentoId, "@clienteId", clienteId, "@tipoEnderecoId", tipoEnderecoId);
                retornoErro = "";
                if (dt.Rows.Count > 0)
                {
                    mensagem = dt.Rows[0]["mensagem"].ToString();
                    bloqueado = lerBloqueado && dt.Rows[0].Field<bool>("bloqueado");
                }
            }
            catch (Exception ex)
            {
                retornoErro = ex.Message;
            }
        }
    }
}
