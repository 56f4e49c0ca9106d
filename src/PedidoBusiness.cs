/*
 * Holds the order-level business rules of the sales system. These cover on/off switches read from
 * a parameter table, integration checks against the ConfigClienteFidelize and ConfigClienteMerck
 * tables, and fiscal, regulatory, establishment and item blocks. They also cover delivery-date
 * simulation, customer stock balance and the transactional save of a PJ order with its items and
 * special payment conditions. Most checks read their switch through GetParametroValue, query
 * data-entity classes, and answer with a bool, a message string (empty meaning allowed) or a
 * result object; most rewrap failures as a plain Exception carrying only the message.
 * SalvarPedidoPJ is the central path: it reprices items from OL rules, builds a fresh Pedido, runs
 * ValidaBloqueioRegulatorio per item, and then writes the order, items and special conditions
 * through one SqlCommand bound to one transaction. The class keeps no fields, so each call stands
 * alone apart from the database state it reads and writes.
 */
using KRAFTSALES.DATAENTITIES;
using KRAFTSALES.DATAENTITIES.Entidades;
using KRAFTSALES.DATAENTITIES.Utility;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;


namespace KraftSalesBusiness
{

    /// <summary>
    /// Stateless: every method builds its own data-entity objects, so one instance can serve many
    /// calls, and SalvarPedidoPJ creates a second instance just to run the regulatory check.
    /// </summary>
    public class PedidoBusiness
    {

        /// <summary>
        /// Decides whether an item must be integrated (IntegraFidelize) for this establishment and
        /// customer, and whether adding it must be refused with a message. With
        /// Habilita_ConfigFidelize on, the item needs a rule row from ListarRegraItem. That row's
        /// TestarItemSemCliente then decides whether a missing establishment/customer rule only
        /// turns integration off, or also produces a refusal message for a PJ customer. With the
        /// switch off, the answer comes only from whether the item is listed in ItemFidelize.
        /// </summary>
        public RetornoConfigFidelize ValidaIntegracaoFidelize(string itemId, string estabelecimentoId, int clienteId)
        {
            // Returned as constructed whenever no branch sets it, for example switch on but no
            // rule row for the item, or TestarItemSemCliente off and no customer rule.
            RetornoConfigFidelize _retorno = new RetornoConfigFidelize();
            // Verifica flag se habilita processo de integração com a Fidelize.
            try
            {

                var opHabilitaFidelize = GetParametroValue("Habilita_ConfigFidelize");
                // A missing parameter means off. bool.Parse accepts only true or false text in any
                // letter case, so a value such as 1 throws FormatException, which the catch below
                // rethrows as a plain Exception.
                var habilitaFidelize = !string.IsNullOrEmpty(opHabilitaFidelize) ? bool.Parse(opHabilitaFidelize) : false;
                if (habilitaFidelize)
                {
                    // Primeiro verifica se itemId no filtro existe na tabela configClienteFidelize.
                    ConfigClienteFidelize _configCliFide = new ConfigClienteFidelize();
                    // ListarRegraItem filters by item only; a null or empty table skips every
                    // branch, so the item is treated as outside this configuration.
                    DataTable regra = _configCliFide.ListarRegraItem(itemId);
                    if (regra != null)
                    {
                        if (regra.Rows.Count > 0)
                        {
                            // Verifica se Regra habilita teste do item sem cliente: TestarItemSemCliente.
                            var opTestarItemSemCliente = !string.IsNullOrEmpty(regra.Rows[0]["TestarItemSemCliente"].ToString()) ? bool.Parse(regra.Rows[0]["TestarItemSemCliente"].ToString()) : false;
                            DataTable item = new DataTable();
                            // Only row 0 of the rule table is read; further rows for the same item
                            // are ignored. An empty TestarItemSemCliente counts as false and picks
                            // the else branch below.
                            if (opTestarItemSemCliente)
                            {
                                // Busca regra do item na tabela configClienteFidelize. 
                                item = _configCliFide.ListarRegra(itemId, estabelecimentoId, clienteId);
                                // A rule for this item, establishment and customer turns
                                // integration on with no message.
                                if (item != null)
                                {
                                    if (item.Rows.Count > 0)
                                    {
                                        // retorno para verificar se é necessario integrar com a Fidelize.
                                        _retorno.IntegraFidelize = true;
                                        _retorno.MensagemErro = "";
                                    }
                                    else
                                    {
                                        // No establishment/customer rule: the customer's
                                        // regulatory data decides whether this is a refusal. Row 0
                                        // of getInfoRegulatorio supplies ERP code, company name
                                        // and person type.
                                        Cliente _cliente = new Cliente() { clienteId = clienteId.ToString() };
                                        DataTable clienteRegulatorio = _cliente.getInfoRegulatorio();
                                        string clienteIdERPRegulatorio = string.Empty;
                                        if (clienteRegulatorio != null && clienteRegulatorio.Rows.Count > 0)
                                        {
                                            // Builds the customer label for the message, e.g.
                                            // clienteIdERP 123 and company name Loja Teste give
                                            // "123 - Loja Teste".
                                            clienteIdERPRegulatorio = clienteRegulatorio.Rows[0]["clienteIdERP"].ToString() + " - " + clienteRegulatorio.Rows[0]["clienteRazaoSocial"].ToString();
                                        }

                                        // Holds the label or an empty string; the refusal below is
                                        // only reached when regulatory rows exist, so the label is
                                        // filled whenever it is shown.
                                        string clienteDescricao = !string.IsNullOrEmpty(clienteIdERPRegulatorio) ? clienteIdERPRegulatorio : string.Empty;

                                        // A customer without regulatory rows is not taken as PJ.
                                        if (clienteRegulatorio != null && clienteRegulatorio.Rows.Count > 0 && clienteRegulatorio.Rows[0]["clienteTipoPessoa"].ToString().Equals("J"))
                                        {
                                            // PJ customer: integration stays off and the message
                                            // names the item (id and description from the rule
                                            // row) and the customer, so the caller can refuse to
                                            // add the item until it is linked.
                                            _retorno.IntegraFidelize = false;
                                            _retorno.MensagemErro = "Não é possível incluir o item " + regra.Rows[0]["itemId"].ToString() + " - "
                                                                    + regra.Rows[0]["itemDescricao"].ToString() + " para venda.\r\n                                                                  Para prosseguir é necessária vincular o item ao cliente " + clienteDescricao + " na configuração OL Fidelize.";
                                        }
                                        else
                                        {
                                            // Non-PJ customer or no regulatory data: the item is
                                            // accepted without integration and without a message.
                                            _retorno.IntegraFidelize = false;
                                            _retorno.MensagemErro = "";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Busca regra do item na tabela configClienteFidelize. 
                                item = _configCliFide.ListarRegra(itemId, estabelecimentoId, clienteId);
                                // Without TestarItemSemCliente, a missing rule leaves the result
                                // as constructed, so the item is added with no integration and no
                                // message.
                                if (item != null)
                                {
                                    if (item.Rows.Count > 0)
                                    {
                                        // retorno para verificar se é necessario integrar com a Fidelize.
                                        _retorno.IntegraFidelize = true;
                                        _retorno.MensagemErro = "";
                                    }
                                }
                            }
                        }
                    }
                    // Reached for every path while the switch is on; the result reflects only the
                    // branches above that set it.
                    return _retorno;

                }
                else
                {
                    //Caso seja false então a validação é sem cliente.
                    KRAFTSALES.DATAENTITIES.ItemFidelize _itemFidelize = new KRAFTSALES.DATAENTITIES.ItemFidelize();
                    // Switch off: integration is required exactly when the item appears in the
                    // ItemFidelize list; a null table leaves the result as constructed.
                    _itemFidelize.itemId = itemId;
                    DataTable itemfidelize = _itemFidelize.ListarItem();
                    if (itemfidelize != null)
                    {
                        if (itemfidelize.Rows.Count > 0)
                        {
                            // retorno para verificar se é necessario integrar com a Fidelize.
                            _retorno.IntegraFidelize = true;
                            _retorno.MensagemErro = "";
                        }
                        else
                        {
                            _retorno.IntegraFidelize = false;
                            _retorno.MensagemErro = "";
                        }
                    }

                    return _retorno;
                }

            }
            catch (Exception ex)
            {
                // Rewraps as a plain Exception with the same message; the original type and inner
                // exception are not attached, so callers can only match on the text.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// LIC variant: true only when Habilita_ConfigFidelizeLIC is on and
        /// ConfigClienteFidelizeLIC has at least one rule row for item, establishment and customer.
        /// With the switch off it returns false without any query, unlike ValidaIntegracaoFidelize,
        /// which falls back to the item list.
        /// </summary>
        public bool ValidaIntegracaoFidelizeLIC(string itemId, string estabelecimentoId, int clienteId)
        {
            bool _retorno = false;
            // Verifica flag se habilita processo de integração com a Fidelize.
            try
            {

                var opHabilitaFidelize = GetParametroValue("Habilita_ConfigFidelizeLIC");
                var habilitaFidelize = !string.IsNullOrEmpty(opHabilitaFidelize) ? bool.Parse(opHabilitaFidelize) : false;
                if (habilitaFidelize)
                {
                    // Busca regra do item na tabela configClienteFidelizeLIC. 
                    ConfigClienteFidelizeLIC _configCliFide = new ConfigClienteFidelizeLIC();
                    DataTable item = _configCliFide.ListarRegra(itemId, estabelecimentoId, clienteId);
                    if (item != null)
                    {
                        if (item.Rows.Count > 0)
                        {
                            // retorno para verificar se é necessario integrar com a Fidelize.
                            _retorno = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return _retorno;
        }

        /// <summary>
        /// PF variant: true only when Habilita_ConfigFidelizePF is on and ListarRegraItemPF returns
        /// a row for the item; no customer or establishment takes part.
        /// </summary>
        public bool ValidaIntegracaoItemFidelizePF(string itemId)
        {
            bool _retorno = false;
            // Verifica flag se habilita processo de integração com a Fidelize.
            try
            {

                var opHabilitaFidelize = GetParametroValue("Habilita_ConfigFidelizePF");
                var habilitaFidelize = !string.IsNullOrEmpty(opHabilitaFidelize) ? bool.Parse(opHabilitaFidelize) : false;
                if (habilitaFidelize)
                {
                    // Executa a listagem da tabela de ConfigClienteFidelize partindo do itemId 
                    //  Lista e verifica se a regra de PA-PF foi setada "IntegraFidelize".
                    ConfigClienteFidelize _configCliFide = new ConfigClienteFidelize();
                    // A null table or zero rows leaves the result false.
                    DataTable item = _configCliFide.ListarRegraItemPF(itemId);
                    // Verifica os rows e habilita a integraçãao com OL fidelize.
                    if (item != null)
                    {
                        if (item.Rows.Count > 0)
                        {
                            // retorno para verificar se é necessario integrar com a Fidelize.
                            _retorno = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return _retorno;
        }

        /// <summary>
        /// Returns the restriction message for an item in this establishment, customer and address
        /// type, or an empty string when the sale is allowed. CheckRestricProduto does the work in
        /// VerificarRestricao and exposes retornoErro, bloqueado and mensagem afterwards, so its
        /// properties must be set before that call and read only after it.
        /// </summary>
        public string ValidacaoBloqueioItem(string itemId, string estabelecimentoId, int clienteId, string tipoEnderecoId)
        {
            string _msg = string.Empty;
            string _msgRetorno = "";

            CheckRestricProduto restricProduto = new CheckRestricProduto(true);
            restricProduto.itemId = itemId;
            restricProduto.estabelecimentoId = estabelecimentoId;
            restricProduto.clienteId = clienteId.ToString();
            restricProduto.tipoEnderecoId = tipoEnderecoId;

            /* Replicação do método Check para o campo bloqueado. (Utilizando nova sp de restrições) */

            restricProduto.VerificarRestricao();
            // A non-empty retornoErro means the check itself failed; its text is returned with a
            // fixed prefix joined by an HTML line break, and bloqueado is then not consulted.
            if (restricProduto.retornoErro != "")
            {
                _msgRetorno = "TESTE NÃO OCORREU DEVIDAMENTE. <br>" + restricProduto.retornoErro;
            }
            else
            {
                // Only a blocked result returns mensagem; an unblocked item leaves the return
                // value empty.
                if (restricProduto.bloqueado)
                {
                    _msgRetorno = restricProduto.mensagem;
                }
            }

            return _msgRetorno;
        }

        /// <summary>
        /// Resends an order through KSINTEGRACAOFIDELIZE.PrePedidoData. If a pre-order row exists,
        /// its id and status are logged to LogReenvioFidelize with method NegadoFidelize. The
        /// pre-order object is then reset to a blank AWAITING_CREATE_ORDER record and resent, and
        /// the order status is changed with EM_APROVACAO as the previous situation. Returns true
        /// whenever no exception escapes; failures surface as exceptions, never as false.
        /// </summary>
        public bool ReenviaPedidoFidelize(int pedidoId, string usuarioId)
        {
            KSINTEGRACAOFIDELIZE.PrePedidoData _prePedido = new KSINTEGRACAOFIDELIZE.PrePedidoData();
            _prePedido.pedidoId = pedidoId;
            DataTable _dt = _prePedido.GetPrePedido();
            if (_dt != null)
            {
                if (_dt.Rows.Count > 0)
                {
                    // Only row 0 is logged; its id must parse as int, and a parse failure here is
                    // not caught by this method.
                    LogReenvioFidelize _logFidelize = new LogReenvioFidelize
                    {
                        id = int.Parse(_dt.Rows[0]["id"].ToString()),
                        pedidoId = pedidoId,
                        statusFidelize = _dt.Rows[0]["status"].ToString(),
                        usuarioId = usuarioId,
                        dataLog = DateTime.Now,
                        Metodo = "NegadoFidelize"

                    };
                    _logFidelize.Incluir();
                }
            }

            // Clears the fields so the pre-order goes out as a new creation: id 0, empty client
            // and commercial data, zero products and status AWAITING_CREATE_ORDER. pedidoId keeps
            // the value set at the start of the method.
            _prePedido.id = 0;
            _prePedido.client_identification = "";
            _prePedido.wholesaler = "";
            _prePedido.client_code = "";
            _prePedido.commercial_condition = "";
            _prePedido.status = "AWAITING_CREATE_ORDER";
            _prePedido.total_products = 0;
            _prePedido.Metodo = "CreatePrePedido";
            _prePedido.DataCriacao = DateTime.Now;
            try
            {
                _prePedido.ReenviaPedidoFidelize();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            // Set after the resend and before AlterarStatusPedido, which takes the previous
            // situation from this property.
            _prePedido.pedidoSituacaoAnterior = Pedido.PedidoSituacao.EM_APROVACAO.ToString();
            try
            {
                // A first failure waits five seconds and tries once more; a second failure
                // propagates with its original type, since that call sits outside any catch.
                _prePedido.AlterarStatusPedido();
            }
            catch (Exception)
            {
                Thread.Sleep(5000);
                _prePedido.AlterarStatusPedido();
            }
            return true;
        }

        /// <summary>
        /// Static check on the order type id: true only for the exact strings 604 and 504, false
        /// for anything else, null included.
        /// </summary>
        public static bool ValidaPedidoConsig(string tipoPedidoId)
        {
            bool _ret = false;
            switch (tipoPedidoId)
            {
                case "604":
                case "504":
                    _ret = true;
                    break;

            }

            return _ret;
        }

        /// <summary>
        /// Reads one key from the parameter configuration table: row 0's parametroValue when any
        /// row exists, otherwise an empty string. Every on/off switch in this class goes through
        /// here, and callers treat the empty string as off. Exceptions pass through unchanged.
        /// </summary>
        protected string GetParametroValue(string Key)
        {
            string _ret = string.Empty;
            try
            {
                ParametrosConfig _parametroConfig = new ParametrosConfig();
                _parametroConfig.parametroKey = Key;
                DataTable dtable = _parametroConfig.ListarFiltro();
                if (dtable != null)
                {
                    if (dtable.Rows.Count > 0)
                    {
                        _ret = dtable.Rows[0]["parametroValue"].ToString();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return _ret;
        }

        #region Vendas Concorrência

        /// <summary>
        /// True when an OL rule matches the item at this price. It first looks for a type 1 rule
        /// tied to the customer, passed as medicoCli, and then for a type 2 rule for the item
        /// alone; the price goes into ValorVendaLiq for both queries. A null table from the first
        /// query ends the search with false, without trying the item-only rule.
        /// </summary>
        public bool ValidaTravaOLFidelize(int clienteId, string itemId, decimal pedidoItemPrecoTabela)
        {

            bool _ret = false;
            try
            {
                ImportacaoRegraOL _regra = new ImportacaoRegraOL();

                //Verifica se existe um registro por item e medicoId.
                _regra = new ImportacaoRegraOL();
                _regra.itemId = itemId;
                _regra.medicoCli = clienteId.ToString();
                _regra.ValorVendaLiq = pedidoItemPrecoTabela;
                _regra.tipoRegraId = 1;
                // Type 1 query: item, customer as medicoCli and price; any row means the order is
                // held by the rule.
                DataTable dt = _regra.ListarRegraOl();
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        _ret = true;
                    }
                    else
                    {
                        //Verifica se existe registro so pelo item.
                        _regra = new ImportacaoRegraOL();
                        _regra.itemId = itemId;
                        _regra.ValorVendaLiq = pedidoItemPrecoTabela;
                        // Type 2 query: item and price only; an empty result keeps false.
                        _regra.tipoRegraId = 2;
                        DataTable dt2 = _regra.ListarRegraOl();
                        if (dt2 != null)
                        {
                            if (dt2.Rows.Count > 0)
                            {
                                _ret = true;
                            }
                            else
                            {
                                _ret = false;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return _ret;
        }

        /// <summary>
        /// Delegates to Pedido.PedidoFidelizeWE; ValidaBloqueioItem uses it to let FidelizeWE
        /// orders bypass the item block.
        /// </summary>
        public bool PedidoFidelizeWe(int pedidoId)
        {
            bool _ret = false;
            Pedido pedido = new Pedido();
            try
            {
                _ret = pedido.PedidoFidelizeWE(pedidoId);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return _ret;
        }

        #endregion

        #region Salvar Pedido PJ
        /// <summary>
        /// Validates, reprices and saves a PJ order with its items in one transaction, returning
        /// the new order id as text. When the order is refused or the transaction fails, it returns
        /// a message starting with ERRO - instead. Regulatory blocks and the empty-item check throw
        /// instead, after being logged. The item list is changed in place: factory price and
        /// discount fields are rewritten when HABILITA_REGRA_OL is on, and pedidoId and
        /// pedidoIdHistorico are set during the save.
        /// </summary>
        public string SalvarPedidoPJ(Pedido pedido, List<PedidoItem> lstPedItem)
        {
            string _retorno = string.Empty;
            // Created up front but opened only inside the using block; the finally closes it if it
            // is still open on any path.
            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["defaultConnection"].ConnectionString);
            SqlCommand _command = null;
            try
            {
                #region Atualiza preco Fabrica / valida bonificação / regra industria


                // The whole pricing and discount block runs only with HABILITA_REGRA_OL on; with
                // it off the caller's item prices and discounts are saved as sent.
                var opHabilitaModelo = GetParametroValue("HABILITA_REGRA_OL");
                bool habilitaRegraOl = !string.IsNullOrEmpty(opHabilitaModelo) ? bool.Parse(opHabilitaModelo) : false;

                if (habilitaRegraOl)
                {
                    //Efetua validação de tipo pedido.
                    for (int i = 0; i < lstPedItem.Count; i++)
                    {
                        // Every item must carry the order's tipoPedidoId in both tipoPedidoId and
                        // itemTipoPedido. One mismatch returns the ERRO text before anything is
                        // written, so sale and bonus items cannot share an order. An item with a
                        // null tipoPedidoId throws here.
                        var tipo = pedido.tipoPedidoId;
                        // bonificação
                        if (!lstPedItem[i].tipoPedidoId.Equals(tipo) || !lstPedItem[i].itemTipoPedido.Equals(tipo))
                        {
                            _retorno = "ERRO -  Não é permitido venda e bonificação no mesmo pedido!";
                            return _retorno;
                        }
                    }

                    //Trata preço de fabrica MODE.
                    PrecoFabMode _precoMode = new PrecoFabMode();
                    // _precoCmed is shared across items; itemId and UfDestino are set before each
                    // lookup, so no filter leaks from a previous item.
                    PrecoCmed _precoCmed = new PrecoCmed();

                    // Only row 0 of the mode table is used, and its PfabricaMode is read again for
                    // each item; modes other than 1, 2 and 3 leave the factory price untouched.
                    DataTable dtPrecoMode = _precoMode.Listar();

                    if (dtPrecoMode != null)
                    {
                        if (dtPrecoMode.Rows.Count > 0)
                        {
                            foreach (PedidoItem item in lstPedItem)
                            {
                                switch (dtPrecoMode.Rows[0]["PfabricaMode"].ToString())
                                {
                                    // Mode 1: keeps the factory price the caller sent.
                                    case "1":
                                        item.itemPrecoFabrica = item.itemPrecoFabrica;
                                        break;

                                    // Mode 2: replaces the factory price with PrFabrica from the
                                    // PrecoCmed row for the item and destination UF when one
                                    // exists, otherwise keeps the caller's price. PrFabrica must
                                    // parse as decimal in the current culture.
                                    case "2":
                                        _precoCmed.itemId = item.itemId;
                                        _precoCmed.UfDestino = pedido.UfDestino;

                                        DataTable dtPrecoMode2 = _precoCmed.Listar();
                                        if (dtPrecoMode2 != null)
                                        {
                                            if (dtPrecoMode2.Rows.Count > 0)
                                            {
                                                item.itemPrecoFabrica = decimal.Parse(dtPrecoMode2.Rows[0]["PrFabrica"].ToString());
                                            }
                                        }

                                        break;

                                    // Mode 3 runs the same lookup; when no row or no table comes
                                    // back, the existing price stays whether or not it is
                                    // positive, so the outcome matches mode 2.
                                    case "3":
                                        _precoCmed.itemId = item.itemId;
                                        _precoCmed.UfDestino = pedido.UfDestino;
                                        DataTable dtPrecoMode4 = _precoCmed.Listar();
                                        if (dtPrecoMode4 != null)
                                        {
                                            if (dtPrecoMode4.Rows.Count > 0)
                                            {
                                                item.itemPrecoFabrica = decimal.Parse(dtPrecoMode4.Rows[0]["PrFabrica"].ToString());
                                            }
                                            else
                                            {
                                                if (item.itemPrecoFabrica > 0)
                                                {
                                                    item.itemPrecoFabrica = item.itemPrecoFabrica;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (item.itemPrecoFabrica > 0)
                                            {
                                                item.itemPrecoFabrica = item.itemPrecoFabrica;
                                            }
                                        }

                                        break;
                                }
                            }
                        }
                    }
                    //busca o item.

                    var _importacaoOl = new ImportacaoRegraOL();
                    // One ImportacaoRegraOL instance serves every item. Each pass sets itemId and
                    // venda100 again, but a ValorVendaLiq set by one item's fallback query is
                    // still on the object when the next item's first query runs.
                    var dtRegraOl = new DataTable();

                    for (int i = 0; i < lstPedItem.Count; i++)
                    {

                        // Commercial discount from factory against table price, stored as a
                        // fraction: factory 100 and table 80 give (100 - 80) / 100 * 100 = 20,
                        // then 20 / 100 = 0.20. A table price at or above factory gives 0. Without
                        // a positive factory price the field keeps the caller's value.
                        if (lstPedItem[i].itemPrecoFabrica > 0)
                        {
                            lstPedItem[i].itemDescontoComercial = ((lstPedItem[i].itemPrecoFabrica - lstPedItem[i].pedidoItemPrecoTabela) / lstPedItem[i].itemPrecoFabrica) * 100;
                            if (lstPedItem[i].itemDescontoComercial <= 0)
                                lstPedItem[i].itemDescontoComercial = 0;
                            else
                                lstPedItem[i].itemDescontoComercial = lstPedItem[i].itemDescontoComercial / 100;
                        }

                        //Cálcula item de % do desconto.
                        if (lstPedItem[i].pedidoItemValorDescontoBoleto > 0)
                        {
                            // Financial discount as a fraction of the item gross: a boleto of 10
                            // on 2 units at 50 gives 10 / 100 * 100 = 10, stored as 0.10. A zero
                            // quantity or table price with a positive boleto makes the divisor
                            // zero, so decimal division throws DivideByZeroException, which the
                            // outer handler logs and rethrows.
                            lstPedItem[i].itemDescontoFinanceiro = (lstPedItem[i].pedidoItemValorDescontoBoleto / (lstPedItem[i].pedidoItemQuantidade * lstPedItem[i].pedidoItemPrecoTabela)) * 100;
                            if (lstPedItem[i].itemDescontoFinanceiro <= 0)
                                lstPedItem[i].itemDescontoFinanceiro = 0;
                            else
                                lstPedItem[i].itemDescontoFinanceiro = lstPedItem[i].itemDescontoFinanceiro / 100;
                        }

                        // First lookup: the item's venda100 rule. When it exists, row 0 sets the
                        // industry discounts directly, with no market, customer or establishment
                        // filter.
                        _importacaoOl.itemId = lstPedItem[i].itemId;
                        _importacaoOl.venda100 = true;
                        dtRegraOl = _importacaoOl.ListarRegraOl();
                        //Unificar as informações da regra, buscar através do item a regra do item. 
                        //se não existir então busco através do item + cliente
                        if (dtRegraOl != null)
                        {
                            if (dtRegraOl.Rows.Count > 0)
                            {
                                // Row 0's PercDescontoIndustria, a fraction, replaces the item's
                                // industry discount and must parse as decimal.
                                lstPedItem[i].itemDescontoIndustria = decimal.Parse(dtRegraOl.Rows[0]["PercDescontoIndustria"].ToString());

                                // The commercial discount is recomputed net of the industry share:
                                // factory 100, table 80 and industry 0.05 give x = 20, y = 5,
                                // commercial 15, stored as 0.15. A negative industry value counts
                                // as 0 in y but is stored as read; a result at or below 0 stores
                                // 0.
                                decimal x = lstPedItem[i].itemPrecoFabrica > 0 ? ((lstPedItem[i].itemPrecoFabrica - lstPedItem[i].pedidoItemPrecoTabela) / lstPedItem[i].itemPrecoFabrica) * 100 : 0;
                                decimal y = ((lstPedItem[i].itemDescontoIndustria < 0 ? 0 : lstPedItem[i].itemDescontoIndustria) * 100);
                                lstPedItem[i].itemDescontoComercial = x - y;
                                if (lstPedItem[i].itemDescontoComercial > 0)
                                {
                                    lstPedItem[i].itemDescontoComercial = lstPedItem[i].itemDescontoComercial / 100;
                                }
                                else
                                {
                                    lstPedItem[i].itemDescontoComercial = 0;
                                }
                                // The industry financial discount is copied from the same row
                                // without any recalculation.
                                lstPedItem[i].itemDescontoFinIndustria = decimal.Parse(dtRegraOl.Rows[0]["PercDescontoFinanceiroInd"].ToString());
                            }
                            else
                            {
                                // Fallback: rules that are not venda100, filtered by item and by
                                // the item's table price as ValorVendaLiq. A single row is used as
                                // is; several rows are narrowed below by market, rule type and
                                // customer, establishment or doctor.
                                dtRegraOl = new DataTable();
                                _importacaoOl.venda100 = false;
                                _importacaoOl.itemId = lstPedItem[i].itemId;
                                _importacaoOl.ValorVendaLiq = lstPedItem[i].pedidoItemPrecoTabela;
                                dtRegraOl = _importacaoOl.ListarRegraOl();
                                if (dtRegraOl != null)
                                {
                                    if (dtRegraOl.Rows.Count > 0)
                                    {
                                        if (dtRegraOl.Rows.Count > 0)
                                        {
                                            if (dtRegraOl.Rows.Count == 1)
                                            {
                                                // Single match: the project, both industry discounts
                                                // and the recomputed commercial discount come from
                                                // that row, as in the venda100 case.
                                                lstPedItem[i].projetoOL = dtRegraOl.Rows[0]["Projeto"].ToString();
                                                lstPedItem[i].itemDescontoIndustria = decimal.Parse(dtRegraOl.Rows[0]["PercDescontoIndustria"].ToString());

                                                decimal x = lstPedItem[i].itemPrecoFabrica > 0 ? ((lstPedItem[i].itemPrecoFabrica - lstPedItem[i].pedidoItemPrecoTabela) / lstPedItem[i].itemPrecoFabrica) * 100 : 0;
                                                decimal y = ((lstPedItem[i].itemDescontoIndustria < 0 ? 0 : lstPedItem[i].itemDescontoIndustria) * 100);
                                                lstPedItem[i].itemDescontoComercial = x - y;
                                                if (lstPedItem[i].itemDescontoComercial > 0)
                                                {
                                                    lstPedItem[i].itemDescontoComercial = lstPedItem[i].itemDescontoComercial / 100;
                                                }
                                                else
                                                {
                                                    lstPedItem[i].itemDescontoComercial = 0;
                                                }
                                                lstPedItem[i].itemDescontoFinIndustria = decimal.Parse(dtRegraOl.Rows[0]["PercDescontoFinanceiroInd"].ToString());
                                            }
                                            else if (dtRegraOl.Rows.Count > 1)
                                            {
                                                // Market code used to filter rules: 1 when the
                                                // order's unidadeNegocioId is exactly PJD, 2 for any
                                                // other unit.
                                                var TipoMercado = pedido.unidadeNegocioId.Equals("PJD") ? "1" : "2";

                                                //Trata a regra por Mercado
                                                var drRegra1 = dtRegraOl.AsEnumerable().Where(r => r.Field<string>("mercadoId") == TipoMercado && r.Field<int>("tipoRegraId") == 1).ToList();
                                                // Type 1 rules for the market. CopyToDataTable
                                                // throws on an empty sequence, so an empty match
                                                // falls back to Clone, an empty table with the same
                                                // columns. Field<string> and Field<int> need
                                                // mercadoId to be a string column and tipoRegraId an
                                                // int column.
                                                DataTable dtRegra1 = drRegra1.Any() ? drRegra1.CopyToDataTable() : dtRegraOl.Clone();
                                                if (dtRegra1 != null)
                                                {
                                                    if (dtRegra1.Rows.Count > 0)
                                                    {
                                                        //Trata a regra da cliente.
                                                        var drRegra2 = dtRegra1.AsEnumerable().Where(r => r.Field<string>("medicoCli") == int.Parse(pedido.clienteIdErp).ToString() && r.Field<int>("tipoRegraId") == 1).ToList();
                                                        // Customer match: clienteIdErp is parsed as int and
                                                        // turned back into text, so leading zeros drop
                                                        // ("000123" becomes "123") before comparing with
                                                        // medicoCli; a non-numeric clienteIdErp throws
                                                        // FormatException.
                                                        DataTable dtRegra2 = drRegra2.Any() ? drRegra2.CopyToDataTable() : dtRegraOl.Clone();
                                                        // The rule applies only when exactly one row
                                                        // matches; zero or several matches leave the
                                                        // discounts as computed before the rule lookup.
                                                        if (dtRegra2.Rows.Count == 1)
                                                        {
                                                            lstPedItem[i].projetoOL = dtRegra2.Rows[0]["Projeto"].ToString();
                                                            lstPedItem[i].itemDescontoIndustria = decimal.Parse(dtRegra2.Rows[0]["PercDescontoIndustria"].ToString());

                                                            decimal x = lstPedItem[i].itemPrecoFabrica > 0 ? ((lstPedItem[i].itemPrecoFabrica - lstPedItem[i].pedidoItemPrecoTabela) / lstPedItem[i].itemPrecoFabrica) * 100 : 0;
                                                            decimal y = ((lstPedItem[i].itemDescontoIndustria < 0 ? 0 : lstPedItem[i].itemDescontoIndustria) * 100);
                                                            lstPedItem[i].itemDescontoComercial = x - y;
                                                            if (lstPedItem[i].itemDescontoComercial > 0)
                                                            {
                                                                lstPedItem[i].itemDescontoComercial = lstPedItem[i].itemDescontoComercial / 100;
                                                            }
                                                            else
                                                            {
                                                                lstPedItem[i].itemDescontoComercial = 0;
                                                            }
                                                            lstPedItem[i].itemDescontoFinIndustria = decimal.Parse(dtRegra2.Rows[0]["PercDescontoFinanceiroInd"].ToString());
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //Trata a regra do tipo Cliente
                                                        var drRegraTipo2 = dtRegraOl.AsEnumerable().Where(r => r.Field<string>("mercadoId") == TipoMercado && r.Field<int>("tipoRegraId") == 2).ToList();
                                                        // No type 1 rule for the market: type 2 rules for
                                                        // the market are tried instead.
                                                        DataTable dtRegraTipo2 = drRegraTipo2.Any() ? drRegraTipo2.CopyToDataTable() : dtRegraOl.Clone();
                                                        if (dtRegraTipo2 != null)
                                                        {
                                                            if (dtRegraTipo2.Rows.Count > 0)
                                                            {
                                                                // É valido pois é apra item com produto de industria.
                                                                // verifica se existe regra diferente de zero.
                                                                var drRegra2 = dtRegraTipo2.AsEnumerable().Where(r => r.Field<int>("tipoRegraId") == 2).ToList();
                                                                // Holds the same rows as dtRegraTipo2, which are
                                                                // already all type 2. Row 0's Estabelecimento picks
                                                                // the path: a positive value ties the rule to that
                                                                // establishment, zero applies it anywhere. The
                                                                // column must parse as int.
                                                                DataTable dtRegra2 = drRegra2.Any() ? drRegra2.CopyToDataTable() : dtRegraOl.Clone();
                                                                if (int.Parse(dtRegra2.Rows[0]["Estabelecimento"].ToString()) > 0)
                                                                {
                                                                    // Establishment match compares text as stored with
                                                                    // the item's estabelecimentoId, so "05" and "5"
                                                                    // differ; no match leaves the discounts as they
                                                                    // were.
                                                                    if (dtRegra2.Rows[0]["Estabelecimento"].ToString().Equals(lstPedItem[i].estabelecimentoId))
                                                                    {
                                                                        if (dtRegra2.Rows.Count == 1)
                                                                        {
                                                                            lstPedItem[i].projetoOL = dtRegra2.Rows[0]["Projeto"].ToString();
                                                                            lstPedItem[i].itemDescontoIndustria = decimal.Parse(dtRegra2.Rows[0]["PercDescontoIndustria"].ToString());

                                                                            decimal x = lstPedItem[i].itemPrecoFabrica > 0 ? ((lstPedItem[i].itemPrecoFabrica - lstPedItem[i].pedidoItemPrecoTabela) / lstPedItem[i].itemPrecoFabrica) * 100 : 0;
                                                                            decimal y = ((lstPedItem[i].itemDescontoIndustria < 0 ? 0 : lstPedItem[i].itemDescontoIndustria) * 100);
                                                                            lstPedItem[i].itemDescontoComercial = x - y;
                                                                            if (lstPedItem[i].itemDescontoComercial > 0)
                                                                            {
                                                                                lstPedItem[i].itemDescontoComercial = lstPedItem[i].itemDescontoComercial / 100;
                                                                            }
                                                                            else
                                                                            {
                                                                                lstPedItem[i].itemDescontoComercial = 0;
                                                                            }
                                                                            lstPedItem[i].itemDescontoFinIndustria = decimal.Parse(dtRegra2.Rows[0]["PercDescontoFinanceiroInd"].ToString());
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Rule not tied to an establishment: used only when
                                                                    // it is the sole type 2 row.
                                                                    if (dtRegra2.Rows.Count == 1)
                                                                    {
                                                                        lstPedItem[i].projetoOL = dtRegra2.Rows[0]["Projeto"].ToString();
                                                                        lstPedItem[i].itemDescontoIndustria = decimal.Parse(dtRegra2.Rows[0]["PercDescontoIndustria"].ToString());

                                                                        decimal x = lstPedItem[i].itemPrecoFabrica > 0 ? ((lstPedItem[i].itemPrecoFabrica - lstPedItem[i].pedidoItemPrecoTabela) / lstPedItem[i].itemPrecoFabrica) * 100 : 0;
                                                                        decimal y = ((lstPedItem[i].itemDescontoIndustria < 0 ? 0 : lstPedItem[i].itemDescontoIndustria) * 100);
                                                                        lstPedItem[i].itemDescontoComercial = x - y;
                                                                        if (lstPedItem[i].itemDescontoComercial > 0)
                                                                        {
                                                                            lstPedItem[i].itemDescontoComercial = lstPedItem[i].itemDescontoComercial / 100;
                                                                        }
                                                                        else
                                                                        {
                                                                            lstPedItem[i].itemDescontoComercial = 0;
                                                                        }
                                                                        lstPedItem[i].itemDescontoFinIndustria = decimal.Parse(dtRegra2.Rows[0]["PercDescontoFinanceiroInd"].ToString());
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                //Trata a regra por estabelecimento.
                                                                var drRegraTipo3 = dtRegraOl.AsEnumerable().Where(r => r.Field<string>("mercadoId") == TipoMercado && r.Field<int>("tipoRegraId") == 3).ToList();
                                                                // Neither type 1 nor type 2 rules exist for the
                                                                // market: type 3 rules are tried, matched against
                                                                // the order's medicoId.
                                                                DataTable dtRegraTipo3 = drRegraTipo3.Any() ? drRegraTipo3.CopyToDataTable() : dtRegraOl.Clone();
                                                                if (dtRegraTipo3 != null)
                                                                {
                                                                    if (dtRegraTipo3.Rows.Count > 0)
                                                                    {
                                                                        // Unlike the type 1 customer match, medicoId is
                                                                        // compared as text without number conversion, so its
                                                                        // format must match medicoCli exactly.
                                                                        var drRegra2 = dtRegraTipo3.AsEnumerable().Where(r => r.Field<string>("medicoCli") == pedido.medicoId && r.Field<int>("tipoRegraId") == 3).ToList();
                                                                        DataTable dtRegra2 = drRegra2.Any() ? drRegra2.CopyToDataTable() : dtRegraOl.Clone();
                                                                        if (dtRegra2.Rows.Count == 1)
                                                                        {
                                                                            lstPedItem[i].projetoOL = dtRegra2.Rows[0]["Projeto"].ToString();
                                                                            lstPedItem[i].itemDescontoIndustria = decimal.Parse(dtRegra2.Rows[0]["PercDescontoIndustria"].ToString());

                                                                            decimal x = lstPedItem[i].itemPrecoFabrica > 0 ? ((lstPedItem[i].itemPrecoFabrica - lstPedItem[i].pedidoItemPrecoTabela) / lstPedItem[i].itemPrecoFabrica) * 100 : 0;
                                                                            decimal y = ((lstPedItem[i].itemDescontoIndustria < 0 ? 0 : lstPedItem[i].itemDescontoIndustria) * 100);
                                                                            lstPedItem[i].itemDescontoComercial = x - y;
                                                                            if (lstPedItem[i].itemDescontoComercial > 0)
                                                                            {
                                                                                lstPedItem[i].itemDescontoComercial = lstPedItem[i].itemDescontoComercial / 100;
                                                                            }
                                                                            else
                                                                            {
                                                                                lstPedItem[i].itemDescontoComercial = 0;
                                                                            }
                                                                            lstPedItem[i].itemDescontoFinIndustria = decimal.Parse(dtRegra2.Rows[0]["PercDescontoFinanceiroInd"].ToString());
                                                                        }
                                                                    }

                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }

                            }
                        }
                        //caso for DOA desconto Indústria e desconto Indústria financeiro serão zerados.
                        PedidoItem pedItem = new PedidoItem();
                        // Looks up the item's order type; when its sigla is DOA, both industry
                        // discounts are zeroed whatever rule set them, while the commercial
                        // discount stays.
                        DataTable dtTipoPed = pedItem.RetornarTipoPedidoItem(lstPedItem[i].tipoPedidoId);
                        if (dtTipoPed != null)
                        {
                            if (dtTipoPed.Rows.Count > 0)
                            {
                                if (dtTipoPed.Rows[0]["tipoPedidoSiglaId"].ToString().Equals("DOA"))
                                {
                                    lstPedItem[i].itemDescontoIndustria = 0;
                                    lstPedItem[i].itemDescontoFinIndustria = 0;
                                }
                            }
                        }

                        // A table price above the factory price also zeroes both industry
                        // discounts. This runs for every item after the DOA step, including items
                        // that no OL rule matched.
                        if (lstPedItem[i].itemPrecoFabrica < lstPedItem[i].pedidoItemPrecoTabela)
                        {
                            lstPedItem[i].itemDescontoIndustria = 0;
                            lstPedItem[i].itemDescontoFinIndustria = 0;
                        }
                    }
                }

                #endregion

                // Checked only after the pricing block, which does nothing for an empty list; the
                // throw goes to the outer catch, which logs it and rethrows.
                if (lstPedItem.Count.Equals(0))
                    throw new Exception("ERRO - Nenhum item informado!");

                // A fresh Pedido is built from the caller's order with pedidoId 0, so the save
                // below always takes the SalvarPedido path rather than Alterar. pedidoValorTotal
                // sums quantity × table price, e.g. 3 × 10 + 1 × 5 = 35, and
                // pedidoValorTotalItensBruto does the same with the gross value.
                // pedidoNumeroClienteIntegracao repeats pedidoNumeroCliente.
                var pedidoGeral = new Pedido()
                {
                    pedidoId = 0,
                    pedidoUrgente = pedido.pedidoUrgente,
                    clienteId = pedido.clienteId,
                    representanteId = pedido.representanteId,
                    estabelecimentoId = pedido.estabelecimentoId,
                    tipoPedidoId = pedido.tipoPedidoId,
                    condicaoPagamentoId = pedido.condicaoPagamentoId,
                    tipoEnderecoId = pedido.tipoEnderecoId,
                    clienteIdTriangular = pedido.clienteIdTriangular,
                    tipoEnderecoIdTriangular = pedido.tipoEnderecoIdTriangular,
                    pedidoTriangular = pedido.pedidoTriangular,
                    pedidoEfetuaReserva = pedido.pedidoEfetuaReserva,
                    tabelaPrecoId = pedido.tabelaPrecoId,
                    tipoMotivoId = pedido.tipoMotivoId,
                    pedidoMotivoDescricao = pedido.pedidoMotivoDescricao,
                    pedidoNumeroCliente = pedido.pedidoNumeroCliente,
                    pedidoObservacoesLogistica = pedido.pedidoObservacoesLogistica,
                    pedidoSitEnvio = pedido.pedidoSitEnvio,
                    pedidoSitEnvioData = pedido.pedidoSitEnvioData,
                    pedidoSitIntegracao = pedido.pedidoSitIntegracao,
                    pedidoSitIntegracaoMsg = pedido.pedidoSitIntegracaoMsg,
                    pedidoSitIntegracaoData = pedido.pedidoSitIntegracaoData,
                    pedidoNumeroIntegracao = pedido.pedidoNumeroIntegracao,
                    naturezaOperacaoId = pedido.naturezaOperacaoId,
                    estabelecimentoIdNF = pedido.estabelecimentoIdNF,
                    notaFiscalSerie = pedido.notaFiscalSerie,
                    notaFiscalNumero = pedido.notaFiscalNumero,
                    usuarioIdMotivo = pedido.usuarioIdMotivo,
                    unidadeNegocioId = pedido.unidadeNegocioId,
                    empenhoCodigoId = pedido.empenhoCodigoId,
                    pedidoObservacoes = pedido.pedidoObservacoes,
                    pedidoObservacoesInternas = pedido.pedidoObservacoesInternas,
                    medicoId = pedido.medicoId,
                    medicoConsProfissional = pedido.medicoConsProfissional,
                    medicoCRM = pedido.medicoCRM,
                    medicoUFidCRM = pedido.medicoUFidCRM,
                    vendaDireta = pedido.vendaDireta,
                    backOfficeConferencia = pedido.backOfficeConferencia,
                    backOfficeReceita = pedido.backOfficeReceita,
                    backOfficeFinanceiro = pedido.backOfficeFinanceiro,
                    pedidoData = pedido.pedidoData,
                    freteValorPadrao = pedido.freteValorPadrao,
                    freteValorInformado = pedido.freteValorInformado,
                    pedidoDataEntregaPrevista = pedido.pedidoDataEntregaPrevista,
                    pedidoEntregaPeriodo = pedido.pedidoEntregaPeriodo,
                    pedidoObservacoesNotaFiscal = pedido.pedidoObservacoesNotaFiscal,
                    pedidoValorTotal = lstPedItem.Select(x => x).Sum(y => y.pedidoItemQuantidade * y.pedidoItemPrecoTabela),
                    pedidoValorTotalItensBruto = lstPedItem.Select(x => x).Sum(y => y.pedidoItemQuantidade * y.pedidoItemValorBruto),
                    transportadoraId = pedido.transportadoraId,
                    prazoEntrega = pedido.prazoEntrega,
                    pedidoSituacao = pedido.pedidoSituacao,
                    boConferenciaAprovador = pedido.boConferenciaAprovador,
                    boConferenciaAprovacaoData = pedido.boConferenciaAprovacaoData,
                    boReceitaAprovador = pedido.boReceitaAprovador,
                    boReceitaAprovacaoData = pedido.boReceitaAprovacaoData,
                    boFinanceiroAprovador = pedido.boFinanceiroAprovador,
                    boFinanceiroAprovacaoData = pedido.boFinanceiroAprovacaoData,
                    pedidoFreteInformado = pedido.pedidoFreteInformado,
                    motivoSupervisao = pedido.motivoSupervisao,
                    pedidoOrcamento = pedido.pedidoOrcamento,
                    pedidoOrcamentoValidade = pedido.pedidoOrcamentoValidade,
                    pedidoIcmsBase = pedido.pedidoIcmsBase,
                    pedidoIcmsValor = pedido.pedidoIcmsValor,
                    pedidoIcmsStBase = pedido.pedidoIcmsStBase,
                    pedidoIcmsStValor = pedido.pedidoIcmsStValor,
                    usuarioIdHistorico = pedido.usuarioIdHistorico,
                    pedidoAguardaCliente = pedido.pedidoAguardaCliente,
                    pedidoPossuiReembolso = pedido.pedidoPossuiReembolso,
                    pedidoVlDescontoBoleto = lstPedItem.Select(x => x).Sum(y => y.pedidoItemValorDescontoBoleto),
                    Bionexo = pedido.Bionexo,
                    PedidoAgendado = pedido.PedidoAgendado,
                    usuarioId = pedido.usuarioId,
                    sistemaEntrada = pedido.sistemaEntrada,

                    PharmaSystemNrCentral = pedido.PharmaSystemNrCentral,
                    PharmaSystemPedidoIntegra = pedido.PharmaSystemPedidoIntegra,
                    PharmaSystemEfetivado = pedido.PharmaSystemEfetivado,
                    PharmaSystemFinalizado = pedido.PharmaSystemFinalizado,
                    PharmaSystemCancelado = pedido.PharmaSystemCancelado,
                    PharmaSystemCartaoNro = pedido.PharmaSystemCartaoNro,
                    PharmaSystemProjeto = pedido.PharmaSystemProjeto,

                    pedidoIntegraFuncional = pedido.pedidoIntegraFuncional,
                    pedidoIntegraFidelize = pedido.pedidoIntegraFidelize,
                    notaFiscalNumeroTransf = pedido.notaFiscalNumeroTransf,
                    notaFiscalSerieTransf = pedido.notaFiscalSerieTransf,
                    transportadoraEmergencial = pedido.transportadoraEmergencial,
                    transportadoraOrcamento = pedido.transportadoraOrcamento,
                    BloqueiaPedido = pedido.BloqueiaPedido,
                    PedidoEDI = pedido.PedidoEDI,
                    prefixoSigla = pedido.prefixoSigla,

                    listaCondicaoEspecial = pedido.listaCondicaoEspecial,

                    //Inclui identificador de reverso.
                    pedidoReversoAcessar = pedido.pedidoReversoAcessar,

                    // Inclui id numero cliente na integração.
                    pedidoNumeroClienteIntegracao = pedido.pedidoNumeroCliente
                };

                //Soma os descontos boleto dos itens para o total do pedido.
                decimal _totalPedidoDesconto = 0;
                // Recomputes the same boleto sum the initializer set, e.g. item discounts 4 and 6
                // give 10.
                for (int i = 0; i < lstPedItem.Count; i++)
                {
                    _totalPedidoDesconto = _totalPedidoDesconto + lstPedItem[i].pedidoItemValorDescontoBoleto;
                }

                pedidoGeral.pedidoVlDescontoBoleto = _totalPedidoDesconto;

                pedidoGeral.usuarioId = pedido.usuarioId;

                var diverge = false;
                foreach (PedidoItem item in lstPedItem)
                {
                    // An item priced outside its table minimum and maximum puts the whole order in
                    // BONIFICACAO, overriding the caller's situation. The divergence reason is
                    // appended to motivoSupervisao once, with the pipe-terminated text used as the
                    // duplicate check.
                    if (item.pedidoItemPrecoTabela < item.tabelaPrecoVlrMinimo || item.pedidoItemPrecoTabela > item.tabelaPrecoVlrMaximo)
                    {
                        diverge = true;
                        pedidoGeral.pedidoSituacao = Pedido.PedidoSituacao.BONIFICACAO.ToString();

                        if (string.IsNullOrEmpty(pedidoGeral.motivoSupervisao))
                            pedidoGeral.motivoSupervisao += "Divergência nos valores da tabela de preços.|";
                        else
                        {
                            if (!pedidoGeral.motivoSupervisao.Contains("Divergência nos valores da tabela de preços.|"))
                                pedidoGeral.motivoSupervisao += "Divergência nos valores da tabela de preços.|";
                        }
                    }
                }

                if (pedidoGeral.pedidoAguardaCliente)
                {
                    // An order waiting for the customer that is still a plain PEDIDO, case
                    // ignored, becomes a RESERVA with pedidoEfetuaReserva set; a null
                    // pedidoSituacao would throw at this comparison.
                    if (pedidoGeral.pedidoSituacao.Equals(Pedido.PedidoSituacao.PEDIDO.ToString(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        pedidoGeral.pedidoSituacao = Pedido.PedidoSituacao.RESERVA.ToString();
                        pedidoGeral.pedidoEfetuaReserva = true;
                    }
                }

                //Verifica o regulatorio.
                PedidoBusiness _pedido = new PedidoBusiness();
                string retRegulatorio = string.Empty;
                int clienteTriangular = 0;

                if (pedidoGeral.pedidoTriangular)
                {
                    // For triangular orders the second customer id must be numeric text; an empty
                    // id gives 0, which ValidaBloqueioRegulatorio treats as no triangular
                    // customer.
                    clienteTriangular = !string.IsNullOrEmpty(pedidoGeral.clienteIdTriangular) ? int.Parse(pedidoGeral.clienteIdTriangular) : 0;
                }
                foreach (PedidoItem item in lstPedItem)
                {
                    // Runs per item before any write; the first non-empty message is thrown, so it
                    // is logged and the caller gets an exception, not an ERRO string. clienteId
                    // must parse as int. Errors inside the check come back as messages and block
                    // the save the same way.
                    retRegulatorio = _pedido.ValidaBloqueioRegulatorio(int.Parse(pedidoGeral.clienteId), clienteTriangular, item.codidentific, item.itemId, pedido.unidadeNegocioId);
                    if (!string.IsNullOrEmpty(retRegulatorio))
                    {
                        throw new Exception(retRegulatorio);
                    }
                }

                // Situação inicial do pedido: a plain PEDIDO (or none) becomes a reservation; a status
                // set by the checks above or by the caller, such as IMPLANTAÇÃO, is kept.
                if (string.IsNullOrEmpty(pedidoGeral.pedidoSituacao) || pedidoGeral.pedidoSituacao.Equals(Pedido.PedidoSituacao.PEDIDO.ToString(), StringComparison.InvariantCultureIgnoreCase))
                    pedidoGeral.pedidoSituacao = Pedido.PedidoSituacao.RESERVA.ToString();

                // Observações 
                if (pedidoGeral.pedidoObservacoesInternas.Length > 255)
                {
                    // Internal notes are cut to their first 255 characters; the property must not
                    // be null at this point.
                    pedidoGeral.pedidoObservacoesInternas = pedidoGeral.pedidoObservacoesInternas.Substring(0, 255);
                }

                // Everything from here to the commit shares one connection, one transaction and
                // one SqlCommand passed to each data-entity call; a failure at any step rolls back
                // the order, items and special conditions together.
                using (conn)
                {
                    conn.Open();
                    SqlTransaction tran = conn.BeginTransaction();
                    _command = new SqlCommand()
                    {
                        CommandType = CommandType.Text,
                        Connection = conn,
                        Transaction = tran
                    };

                    // Inside the transaction, a RESERVA order, case ignored, first fetches its
                    // next reservation position, and QtdTotalItens is set from the item count
                    // before the order row is saved.
                    try
                    {
                        // Pega o próximo campo ordem para pedido na RESERVA
                        if (pedidoGeral.pedidoSituacao.ToUpper().Equals("RESERVA"))
                            pedidoGeral.GetOrdemReserva(_command);

                        //Atualiza a quantidade de itens
                        pedidoGeral.QtdTotalItens = lstPedItem.Count;

                        // Salva o pedido
                        if (pedidoGeral.pedidoId.Equals(0))
                        {
                            // pedidoId is always 0 on this object, so this branch runs; afterwards
                            // pedidoGeral's pedidoId and pedidoIdHistorico are what each item
                            // copies below.
                            pedidoGeral.SalvarPedido(_command);
                        }
                        else
                            pedidoGeral.Alterar(_command);

                        // Salva os itens
                        foreach (PedidoItem item in lstPedItem)
                        {
                            // Every item takes the order's history id; new items (pedidoId 0) also
                            // take the order id, while items that already have one are updated
                            // through Alterar.
                            item.pedidoIdHistorico = pedidoGeral.pedidoIdHistorico;
                            if (item.pedidoId.Equals(0))
                            {
                                try
                                {
                                    item.pedidoId = pedidoGeral.pedidoId;
                                    item.SalvarItem(_command);
                                }
                                catch (Exception)
                                {
                                    // A failed item insert waits five seconds and retries once on
                                    // the same command and transaction; a second failure is
                                    // rethrown as a plain Exception, which rolls back the whole
                                    // order.
                                    Thread.Sleep(5000);
                                    try
                                    {
                                        item.SalvarItem(_command);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new Exception(ex.Message);
                                    }
                                }
                            }
                            else
                                item.Alterar(_command);
                        }

                        // Salvar os dados enviados para condicao especial
                        if(pedidoGeral.listaCondicaoEspecial != null)
                        {
                            if(pedidoGeral.listaCondicaoEspecial.Count > 0)
                            {
                                // Special payment conditions are saved on the same command only
                                // when the list has entries; a null or empty list leaves any
                                // stored ones untouched.
                                SalvarCondicaoEspecial(pedidoGeral.pedidoId, pedidoGeral.listaCondicaoEspecial, _command);
                            }
                        }

                        // Only an order whose situation is exactly IMPLANTAÇÃO has its
                        // representative checked. This still runs inside the transaction, so a
                        // representative change and its history rows commit or roll back with the
                        // order.
                        if (pedidoGeral.pedidoSituacao.Equals("IMPLANTAÇÃO"))
                            VerificaRepresentante(pedidoGeral, _command);

                        tran.Commit();
                        // Success returns the new order id as text, e.g. "12345".
                        _retorno = pedidoGeral.pedidoId.ToString();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Any failure inside the transaction is rolled back and returned as an
                            // ERRO string, not thrown; if the rollback itself fails, both messages
                            // are joined, the rollback's first.
                            tran.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            _retorno = "ERRO -" + ex2.Message + " " + ex.Message;
                            return _retorno;
                        }

                        _retorno = "ERRO -" + ex.Message;
                        return _retorno;
                    }
                }
            }
            catch (Exception ex)
            {
                // Validation and setup errors raised before or around the transaction are logged,
                // then rethrown as plain Exceptions.
                Utility.WriteLog(ex);
                throw new Exception(ex.Message);
            }
            finally
            {
                // Checks State first, so a connection already closed by the using block is left
                // alone.
                if (conn.State.Equals(ConnectionState.Open))
                    conn.Close();
            }
            return _retorno;
        }
        
        // Validar se os itens deste pedido possuem a quantidade de itens igual a quantidade de itens do Pedido
        public string ValidaQuantidadeItensPedido(int pedidoId, List<PedidoItem> lstPedItem)
        {
            // Compares the stored item count for the order with the count received; returns empty
            // when equal, otherwise a message with both counts, e.g. received 5 and stored 4.
            string retorno = "";
            try
            {
                PedidoItem item = new PedidoItem();
                item.pedidoId = pedidoId;
                int qt_ItensGravado = item.ListarQunatidadeItensPedido();
                int qt_ItensEnviado = lstPedItem.Count();
                if (qt_ItensGravado != qt_ItensEnviado)
                {
                    retorno = $"A quantidade de itens gravados no pedido {pedidoId}  está  diferente da quantidade recebida! Quantidade recebida {qt_ItensEnviado}, quantidade gravada {qt_ItensGravado}.  ";
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return retorno;
        }

        /// <summary>
        /// Replaces all special payment conditions of an order: deletes any existing rows for it,
        /// then inserts each condition with that order id. Passing the transaction's command makes
        /// this part of the order save; _comm defaults to null and is handed on as is to every
        /// call.
        /// </summary>
        public void SalvarCondicaoEspecial(int _pedidoId, List<CondicaoPagamentoEspecial> lstCondicaoEspecial, SqlCommand _comm = null)
        {
            try
            {
                CondicaoPagamentoEspecial _condPagEspecial = new CondicaoPagamentoEspecial();
                // Deletion runs before any insert on the same command, so inside the order
                // transaction a later insert failure rolls the deletion back as well.
                _condPagEspecial.pedidoId = _pedidoId;
                // Delete caso exista alguma registro anterior com o mesmo pedido.
                _condPagEspecial.Deletar(_comm);
                foreach (CondicaoPagamentoEspecial item in lstCondicaoEspecial)
                {
                    item.pedidoId = _pedidoId;
                    // Each sequence is the order's current maximum plus 10, read again before
                    // every insert, so successful inserts step by 10: a maximum of 20 gives 30,
                    // then 40.
                    item.condicaoEspecialSeq = item.getMaxCondicaoEspecialSeqPorPedido(_comm) + 10;
                    try
                    {
                        item.Incluir(_comm);
                    }
                    catch (Exception)
                    {
                        // One retry after five seconds on the same command; a second failure
                        // propagates.
                        Thread.Sleep(5000);
                        try
                        {
                            item.Incluir(_comm);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        #endregion


        /// <summary>
        /// True when the customer's address for this address type has at most 62 characters, e.g.
        /// 62 passes and 63 fails. A null address throws and comes back as a plain Exception.
        /// </summary>
        public bool ValidaTamanhoEnderecoCliente(int clienteId, string TipoEnderecoId)
        {
            bool retorno = false;

            try
            {
                ClienteEndereco _clienteEndereco = new ClienteEndereco();
                _clienteEndereco.clienteId = clienteId;
                _clienteEndereco.tipoEnderecoId = TipoEnderecoId;

                string endereco = _clienteEndereco.GetEnderecoCliente();

                if (endereco.Length > 62)
                {
                    retorno = false;
                }
                else
                {
                    retorno = true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Fiscal block for cross-docking sales by establishment. Bloqueia and MensagemRetorno tell
        /// the caller whether to stop, and PedidoExcecao marks a sale allowed only through the
        /// customer exception limit. Checks run in order, each returning at once: origin and
        /// destination UF present, then no blocking rule for the sale and destination type. After
        /// those come the establishment's CNAE flag, the customer CNAE list and finally the
        /// customer exception with its validity and value limit.
        /// </summary>
        public RetornoBloqueioRegra BloqueiaEstabelecimentoRegraSP25(string EstabelecimentoId, string UnidadeNegocio, bool Contribuinte, string UFOrigem, string UFDestino, string CNAE, int clienteId, int PedidoId, List<PedidoItem> lstItens)
        {
            RetornoBloqueioRegra _retorno = new RetornoBloqueioRegra();

            try
            {
                if (string.IsNullOrEmpty(UFOrigem))
                {
                    _retorno.Bloqueia = true;
                    _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda! O UF de origem não foi informado!";
                    return _retorno;
                }
                if (string.IsNullOrEmpty(UFDestino))
                {
                    _retorno.Bloqueia = true;
                    _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda! O UF de destino não foi informado!";
                    return _retorno;
                }

                var TipoDestino = string.Empty;
                // Both UF codes are trimmed before comparing: same UF gives destination type 2,
                // different gives 3; type 1 is used below only as the fallback lookup.
                if (UFOrigem.Trim().Equals(UFDestino.Trim()))
                {
                    TipoDestino = "2"; //Interno só origem Destinão iguais.	
                }
                else
                {
                    TipoDestino = "3"; //Externo quanto origem e destino são diferentes.
                }

                //1 – Pessoa física
                //2 – Pessoa jurídica privado
                //3 – Pessoa jurídica órgão publico
                var tipoVenda = string.Empty;
                // Sale type from the business unit: PJP stays PJP, PJD becomes PJ, and any other
                // unit goes by the customer's person type, J giving PJ and anything else PF. A
                // customer id of 0 or less is PF; a customer not found leaves the type empty.
                switch (UnidadeNegocio)
                {
                    case "PJP":
                        tipoVenda = "PJP";
                        break;
                    case "PJD":
                        tipoVenda = "PJ";
                        break;
                    default:

                        if (clienteId > 0)
                        {
                            var cliente = new Cliente() { clienteId = clienteId.ToString() };
                            cliente = cliente.GetClienteById();
                            if (cliente != null)
                            {
                                if (cliente.clienteTipoPessoa.Equals("J"))
                                {
                                    // PJ
                                    tipoVenda = "PJ";
                                }
                                else
                                {
                                    // PF
                                    tipoVenda = "PF";
                                }
                            }
                        }
                        else
                        {
                            // PF
                            tipoVenda = "PF";
                        }

                        break;
                }

                BloqueioEstabRegraFiscal _bloqueioRegraFiscal = new BloqueioEstabRegraFiscal()
                {
                    estabelecimentoId = EstabelecimentoId,
                    Contribuinte = Contribuinte,
                    TipoVenda = tipoVenda,
                    TipoDestino = TipoDestino
                };


                // Any row returned is a blocking rule for this establishment, taxpayer status,
                // sale type and destination type. With none, the lookup repeats with destination
                // type 1, so the specific rule is tried before the general one.
                System.Collections.Generic.List<BloqueioEstabRegraFiscal> lstEstabelecimento = _bloqueioRegraFiscal.ValidaBloqueioEstabelecimento();
                if (lstEstabelecimento.Count == 0)
                {
                    //Valida se não existe regra cadastrada para Processo Interno e Cliente não contribuinte
                    _bloqueioRegraFiscal = new BloqueioEstabRegraFiscal()
                    {
                        estabelecimentoId = EstabelecimentoId,
                        Contribuinte = Contribuinte,
                        TipoVenda = tipoVenda,
                        TipoDestino = "1" //Global
                    };
                    lstEstabelecimento = _bloqueioRegraFiscal.ValidaBloqueioEstabelecimento();
                }

                // Either lookup finding a rule blocks the sale with the not-enabled message.
                if (lstEstabelecimento.Count > 0)
                {
                    _retorno.Bloqueia = true;
                    _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda!  A loja não está habilitada para esse tipo de venda!";
                    return _retorno;
                }

                //Busca informações da unidade de negócio do estabelecimento.
                List<EstabelecimentoUnidadeNegocio> _lstEstab = new EstabelecimentoUnidadeNegocio() { estabelecimentoId = EstabelecimentoId }.RetornaEstabelecimento();


                // Only the first establishment row is read; an empty list throws
                // ArgumentOutOfRangeException, returned to the caller as a plain Exception. With
                // ValidaCNAE off the sale passes with no further check.
                bool validaCNAE = _lstEstab[0].ValidaCNAE;
                if (validaCNAE)
                {
                    DataTable dt = new DataTable();
                    // An empty CNAE skips the lookup and leaves an empty table, which takes the
                    // no-match path below, not the null path.
                    if (!string.IsNullOrEmpty(CNAE))
                    {
                        CNAES _cnaes = new CNAES() { CNAE = CNAE, estabelecimentoId = EstabelecimentoId };
                        dt = _cnaes.RetornaListaCNAES();
                    }

                    if (dt != null)
                    {
                        // A listed CNAE allows the sale outright, with no exception limit
                        // involved.
                        if (dt.Rows.Count > 0)
                        {
                            _retorno.Bloqueia = false;
                            _retorno.MensagemRetorno = "";
                            _retorno.PedidoExcecao = false;
                            return _retorno;
                        }
                        else
                        {
                            // CNAE not listed: only with HABILITA_CLIENTE_SP25 on can the
                            // customer's exception for this establishment still allow the sale;
                            // with it off the CNAE message blocks it.
                            bool opHabilitaCliente = !string.IsNullOrEmpty(GetParametroValue("HABILITA_CLIENTE_SP25")) ? bool.Parse(GetParametroValue("HABILITA_CLIENTE_SP25")) : false;
                            if (opHabilitaCliente)
                            {
                                ExcecaoCliente _execoCliente = new ExcecaoCliente
                                {
                                    clienteId = clienteId,
                                    estabelecimentoId = EstabelecimentoId,
                                };

                                // ExisteRegistro checks for an exception record pairing this
                                // customer with this establishment.
                                bool existeRegistro = _execoCliente.ExisteRegistro();
                                if (existeRegistro)
                                {
                                    ValorExcecaoEstab _valorExcexao = new ValorExcecaoEstab();
                                    _valorExcexao.Estabelecimentoid = EstabelecimentoId;
                                    // The establishment's exception-value rule and the total of
                                    // its existing exception orders are both read before the rule
                                    // table is checked for rows.
                                    DataTable dtValor = _valorExcexao.ListarValorExcecao(EstabelecimentoId);
                                    decimal valorLimite = 0;

                                    decimal somaValorPedidos = _valorExcexao.ListarValorTotalPedidos(EstabelecimentoId);
                                    if (dtValor != null)
                                    {
                                        if (dtValor.Rows.Count > 0)
                                        {
                                            // Empty validity dates become DateTime.MinValue. An
                                            // empty start leaves no lower bound, but an empty end
                                            // makes every current date fall after it, so the rule
                                            // counts as expired.
                                            DateTime DataInicio = !string.IsNullOrEmpty(dtValor.Rows[0]["DtIniValidade"].ToString()) ? DateTime.Parse(dtValor.Rows[0]["DtIniValidade"].ToString()) : DateTime.MinValue;
                                            DateTime DataFim = !string.IsNullOrEmpty(dtValor.Rows[0]["DtIFimValidade"].ToString()) ? DateTime.Parse(dtValor.Rows[0]["DtIFimValidade"].ToString()) : DateTime.MinValue;
                                            DateTime DataAtual = DateTime.Now;

                                            if (DataAtual < DataInicio || DataAtual > DataFim)
                                            {
                                                _retorno.Bloqueia = true;
                                                _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda! A regra  do valor exceção da loja está expirada.";
                                                return _retorno;
                                            }

                                            // For a new order (PedidoId 0) the items' quantity ×
                                            // table price is added to the stored total; an
                                            // existing order counts only the stored total. Limit
                                            // 10000, stored 9000 and new items 1500 give 10500,
                                            // blocked; a total equal to the limit passes and sets
                                            // PedidoExcecao.
                                            valorLimite = decimal.Parse(dtValor.Rows[0]["valorLimiteTotal"].ToString());
                                            if (PedidoId == 0)
                                            {
                                                //Faz a soma dos itens do pedido.
                                                decimal somValorItens = lstItens.Select(x =>x).Sum(y => y.pedidoItemQuantidade * y.pedidoItemPrecoTabela);

                                                //Realiza a soma total da regra divergente com o total do pedido caso seja novo pedido.
                                                somaValorPedidos = somaValorPedidos + somValorItens;

                                            }

                                            //Caso exceda o total do limite da regra então bloqueia.
                                            if (somaValorPedidos > valorLimite)
                                            {
                                                _retorno.Bloqueia = true;
                                                _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda! A loja não possui limite disponível para a venda! ";
                                                return _retorno;
                                            }
                                            else
                                            {
                                                _retorno.Bloqueia = false;
                                                _retorno.PedidoExcecao = true;
                                                _retorno.MensagemRetorno = "";
                                                return _retorno;
                                            }
                                        }
                                        else
                                        {
                                            // No exception-value row for the establishment blocks
                                            // the sale; a null table blocks with a different
                                            // message.
                                            _retorno.Bloqueia = true;
                                            _retorno.PedidoExcecao = false;
                                            _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda! A loja não possui regra de exceção por valor cadastrada!";
                                            return _retorno;
                                        }
                                    }
                                    else
                                    {
                                        _retorno.Bloqueia = true;
                                        _retorno.PedidoExcecao = false;
                                        _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda! Regra de exceção não encontrada! ";
                                        return _retorno;
                                    }

                                }
                                else
                                {
                                    // A customer without an exception record for this
                                    // establishment is blocked.
                                    _retorno.Bloqueia = true;
                                    _retorno.PedidoExcecao = false;
                                    _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda! O Cliente não possui exceção para esse Estabelecimento.";
                                    return _retorno;
                                }

                            }
                            else
                            {
                                _retorno.Bloqueia = true;
                                _retorno.PedidoExcecao = false;
                                _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda! O CNAE do cliente não está habilitado para venda nessa Loja";
                                return _retorno;
                            }


                        }
                    }
                    else
                    {
                        // A null CNAE table is handled like an unlisted CNAE.
                        _retorno.Bloqueia = true;
                        _retorno.PedidoExcecao = false;
                        _retorno.MensagemRetorno = "Venda não permitida devido a restrições fiscais CD cross de venda! O CNAE do cliente não está habilitado para venda nessa Loja";
                        return _retorno;
                    }
                }
                else
                {
                    // CNAE not validated for this establishment: the sale is neither blocked nor
                    // an exception sale.
                    _retorno.Bloqueia = false;
                    _retorno.PedidoExcecao = false;
                    _retorno.MensagemRetorno = "";
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return _retorno;
        }

        /// <summary>
        /// Blocks on the first controlled item when any establishment row has
        /// BloqueiaItemControlado set; the message always names the first establishment row and the
        /// offending item id. Unlike most checks here, errors do not throw but come back as a block
        /// carrying the exception message. With no flagged row or no controlled item, the result is
        /// returned as constructed.
        /// </summary>
        public RetornoBloqueioRegra BloqueiaItemControladoPorEstabelecimento(string EstabelecimentoId, List<PedidoItem> lstItens)
        {
            RetornoBloqueioRegra _retorno = new RetornoBloqueioRegra();
            try
            {
                //Busca informações da unidade de negócio do estabelecimento.
                List<EstabelecimentoUnidadeNegocio> _lstEstab = new EstabelecimentoUnidadeNegocio() { estabelecimentoId = EstabelecimentoId }.RetornaEstabelecimento();

                foreach (var estabelecimento in _lstEstab)
                {
                    if (estabelecimento.BloqueiaItemControlado)
                    {
                        foreach (var item in lstItens)
                        {
                            if (ItemControladoOuExcecaoC4(item.itemId))
                            {
                                _retorno.Bloqueia = true;
                                _retorno.MensagemRetorno = "Venda não permitida! Não é permitido a venda de produtos controlados para a loja (" + _lstEstab[0].estabelecimentoId + " - " + _lstEstab[0].estabelecimentoRazaoSocial + ")! Código do Item: " + item.itemId;
                                return _retorno;
                            }
                        }
                    }
                }
                return _retorno;

            }
            catch (Exception ex)
            {
                _retorno.Bloqueia = true;
                _retorno.MensagemRetorno = ex.Message;
                return _retorno;
            }

        }
        
        /// <summary>
        /// True when the establishment has a blocking row for the destination UF; an empty
        /// establishment or UF returns false without a query.
        /// </summary>
        public bool BloqueiaEstabelecimentoRegraFiscalUF(string EstabelecimentoId, string UFDestino)
        {
            bool _retorno = false;
            try
            {

                if (!string.IsNullOrEmpty(EstabelecimentoId) && !string.IsNullOrEmpty(UFDestino))
                {

                    BloqueioEstabelecimentoEstadoItem _bloqueEst = new BloqueioEstabelecimentoEstadoItem();
                    _bloqueEst.estabelecimentoId = EstabelecimentoId;
                    _bloqueEst.ufId = UFDestino;
                    System.Collections.Generic.List<BloqueioEstabelecimentoEstadoItem> lstItens = _bloqueEst.ListaUFSelecionados();
                    if (lstItens.Count > 0)
                    {
                        _retorno = true;
                    }
                }


                return _retorno;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// True when the doctor's CRM and CRM state, both trimmed, appear in the blocked-doctor
        /// list. Null arguments throw on Trim, and exceptions pass through unchanged.
        /// </summary>
        public bool ValidaMedicoPadrao(string medicoCRM, string medicoUFidCRM)
        {
            bool _retorno = false;
            try
            {
                BloqueioMedicoPedido _bloqMed = new BloqueioMedicoPedido();
                _bloqMed.medicoCRM = medicoCRM.Trim();
                _bloqMed.medicoUFidCRM = medicoUFidCRM.Trim();

                System.Collections.Generic.List<BloqueioMedicoPedido> lstItens = new System.Collections.Generic.List<BloqueioMedicoPedido>();
                lstItens = _bloqMed.ListarMedicosSelecionados();
                if (lstItens.Count > 0)
                {
                    _retorno = true;
                }
            }
            catch (Exception)
            {
                throw;
            }


            return _retorno;
        }

        /// <summary>
        /// Boleto discount value: a positive DescontoOD is applied to quantity × table price;
        /// otherwise the caller's ValorDescontoBoleto is returned. DescontoOD of 1 or more is read
        /// as a percentage, below 1 as a fraction: 10 units at 20 with 5 or with 0.05 both give 200
        /// × 0.05 = 10. Exactly 1 therefore means 1%, not 100%.
        /// </summary>
        public decimal CalcularDescontoBoleto(decimal Quantidade, decimal precoTabela, decimal DescontoOD, decimal ValorDescontoBoleto)
        {
            decimal _retorno = 0;
            try
            {
                if (DescontoOD > 0)
                {
                    decimal _valor = (Quantidade * precoTabela);
                    decimal descontoPerc = DescontoOD >= 1 ? DescontoOD / 100 : DescontoOD;
                    _retorno = _valor * (descontoPerc);
                }
                else
                {
                    _retorno = ValorDescontoBoleto;
                }
                return _retorno;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Item-only check: with Habilita_ConfigMerck on, true when ConfigClienteMerck has a rule
        /// for the item; with it off, true when the item is in the ProdutoMerck list. Turning the
        /// switch off changes where the answer comes from rather than forcing false.
        /// </summary>
        public bool ValidaIntegracaoMerckItem(string itemId)
        {
            bool _retorno = false;
            // Verifica flag se habilita processo de integração com a Merck.
            try
            {

                var opHabilitaMerk = GetParametroValue("Habilita_ConfigMerck");
                var habilitaMerck = !string.IsNullOrEmpty(opHabilitaMerk) ? bool.Parse(opHabilitaMerk) : false;
                if (habilitaMerck)
                {
                    // Verifica regra na tabela configClienteMerck. 

                    ConfigClienteMerck _configClienteMerck = new ConfigClienteMerck();
                    DataTable dt = _configClienteMerck.ListarRegra(itemId);
                    if (dt != null)
                    {
                        if (dt.Rows.Count > 0)
                        {
                            _retorno = true;
                        }
                    }
                }
                else
                {
                    //Caso seja false então a validação é sem cliente.
                    ProdutoMerck _prodMerck = new ProdutoMerck();
                    _prodMerck.ItemId = itemId;
                    DataTable dtProdMerc = _prodMerck.ListarFiltro();
                    if (dtProdMerc != null)
                    {
                        if (dtProdMerc.Rows.Count > 0)
                        {
                            _retorno = true;
                        }
                        else
                        {
                            _retorno = false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return _retorno;
        }

        #region metodos/propriedades Merck

        /// <summary>
        /// Same as ValidaIntegracaoMerckItem, except that with the switch on the rule must also
        /// match the establishment and customer.
        /// </summary>
        public bool ValidaIntegracaoMerck(string itemId, string estabelecimentoId, int clienteId)
        {
            bool _retorno = false;
            // Verifica flag se habilita processo de integração com a Merck.
            try
            {

                var opHabilitaMerk = GetParametroValue("Habilita_ConfigMerck");
                var habilitaMerck = !string.IsNullOrEmpty(opHabilitaMerk) ? bool.Parse(opHabilitaMerk) : false;
                if (habilitaMerck)
                {
                    // Verifica regra na tabela configClienteMerck. 

                    ConfigClienteMerck _configClienteMerck = new ConfigClienteMerck();
                    DataTable regra = _configClienteMerck.ListarRegra(itemId, estabelecimentoId, clienteId);
                    if (regra != null)
                    {
                        if (regra.Rows.Count > 0)
                        {
                            _retorno = true;
                        }
                    }
                }
                else
                {
                    //Caso seja false então a validação é sem cliente.
                    ProdutoMerck _prodMerck = new ProdutoMerck();
                    _prodMerck.ItemId = itemId;
                    DataTable dtProdMerc = _prodMerck.ListarFiltro();
                    if (dtProdMerc != null)
                    {
                        if (dtProdMerc.Rows.Count > 0)
                        {
                            _retorno = true;
                        }
                        else
                        {
                            _retorno = false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return _retorno;
        }

        #endregion
        #region - Validações de bloqueios por representante Pedido



        /// <summary>
        /// Checks, inside the caller's transaction, that the order's representative is still the
        /// one on record. If not, it replaces the representative and writes a history snapshot of
        /// the order, its items and its special, card and deposit payment conditions. The order
        /// must already be saved, since the snapshot uses its pedidoId.
        /// </summary>
        private void VerificaRepresentante(Pedido _ped, SqlCommand _comm)
        {
            try
            {
                bool _salva = false;
                string repAtivo = string.Empty;

                // The PF unit checks the customer's representative; every other unit accepts the
                // customer's or the address's.
                if (_ped.unidadeNegocioId.Equals(TipoUnidadeNegocio.PF.ToString()))
                {
                    // Orders whose unit is exactly PF are compared with the single representative
                    // returned for PF; a mismatch stores that one.
                    repAtivo = _ped.GetRepresentantePF(_comm);

                    if (!IsEquals(_ped.representanteId, repAtivo))
                    {
                        _salva = true;
                        _ped.representanteId = repAtivo;
                        _ped.SetRepresentanteNew(_comm);
                    }
                }
                else
                {
                    // Other units get a row with the customer's and the address's representative;
                    // the order keeps its representative if it matches either, otherwise takes the
                    // customer's. A null table skips the check; an empty one throws on Rows[0].
                    DataTable _repPedido = _ped.GetRepresentantePJ(_comm);

                    if (_repPedido != null)
                    {
                        if (!IsEquals(_ped.representanteId, _repPedido.Rows[0]["Cliente"].ToString()) &&
                            !IsEquals(_ped.representanteId, _repPedido.Rows[0]["Endereco"].ToString()))
                        {
                            _salva = true;
                            _ped.representanteId = _repPedido.Rows[0]["Cliente"].ToString();
                            _ped.SetRepresentanteNew(_comm);
                        }
                    }
                }

                if (_salva)
                {
                    // The history header is written first, and its pedidoIdHistorico, read from
                    // _copy after IncluirHistoricoCriacao, links the item, special, card and
                    // deposit history rows, so this call order matters. The user id is stored in
                    // upper case.
                    Pedido _copy = new Pedido() { pedidoId = _ped.pedidoId, usuarioIdHistorico = _ped.usuarioId.ToUpper() };
                    _copy.IncluirHistoricoCriacao(_comm);

                    PedidoItem _copyItem = new PedidoItem()
                    {
                        pedidoId = _copy.pedidoId,
                        pedidoIdHistorico = _copy.pedidoIdHistorico
                    };
                    _copyItem.IncluirHistoricoCriacaoItem(_comm);

                    CondicaoPagamentoEspecial _condEsp = new CondicaoPagamentoEspecial()
                    {
                        pedidoId = _copy.pedidoId,
                        pedidoIdHistorico = _copy.pedidoIdHistorico
                    };
                    _condEsp.IncluirHistorico(_comm);

                    CondicaoPagamentoCartao _condCartao = new CondicaoPagamentoCartao()
                    {
                        pedidoId = _copy.pedidoId,
                        pedidoIdHistorico = _copy.pedidoIdHistorico,
                        formaPgtoCartaoSeq = 0
                    };
                    _condCartao.IncluirHistorico(_comm);

                    CondicaoPagamentoDeposito _condDeposito = new CondicaoPagamentoDeposito()
                    {
                        pedidoId = _copy.pedidoId,
                        pedidoIdHistorico = _copy.pedidoIdHistorico
                    };
                    _condDeposito.IncluirHistorico(_comm);
                }
            }
            catch (Exception ex)
            {
              // Logs and rethrows; in SalvarPedidoPJ this reaches the transaction catch and rolls
              // the order back.
              Utility.WriteLog(ex);
                throw ex;
            }
        }

        /// <summary>
        /// True when _value is non-empty and any compared string has the same length and matches
        /// the case-insensitive pattern that Utility.FormataStringPesquisa builds from _value.
        /// Strings of different lengths never match, whatever the pattern. Any error, a null entry
        /// in _compare included, is logged and reported as false.
        /// </summary>
        protected bool IsEquals(string _value, params string[] _compare)
        {
            try
            {
                if (string.IsNullOrEmpty(_value))
                    return false;

                return _compare.Any(x => x.Length.Equals(_value.Length)
                    && new Regex(Utility.FormataStringPesquisa(_value), RegexOptions.IgnoreCase).IsMatch(x));
            }
            catch (Exception ex)
            {
                Utility.WriteLog(ex);
                return false;
            }
        }
        #endregion

        #region - Validações de bloqueio do PV por regra de produtos / cliente que não sejam do representante

        /// <summary>
        /// Método que válida o cliente e o item para que não seja possivel gravar o pedido.
        /// </summary>
        /// <param name="clienteIdPrincipal"></param>
        /// <param name="clienteIdTrinagular"></param>
        /// <param name="codidentific"></param>
        /// <param name="ItemId"></param>
        /// <param name="UnidadeNegocio"></param>
        /// <returns></returns>
        public string ValidaBloqueioRegulatorio(int clienteIdPrincipal, int clienteIdTrinagular, int codidentific, string ItemId, string UnidadeNegocio)
        {
            // Returns the regulatory message for an item, or empty when allowed or when
            // HabilitaRegulatorio is off. Errors, such as a customer without a regulatory row,
            // come back as their message rather than being thrown, so callers treat them as a
            // block. codidentific picks the permission checked: 1, 2, 3, 5, 6, 7 and 999 have
            // checks, while 4 and any other code pass.
            string _msgRetorno = string.Empty;
            try
            {
                // Verifica se o regulatorio esta habilitado.
                string opHabilitaRegulatorio = GetParametroValue("HabilitaRegulatorio");
                bool habilitaRegulatorio = !string.IsNullOrEmpty(opHabilitaRegulatorio) ? bool.Parse(opHabilitaRegulatorio) : false;
                if (habilitaRegulatorio)
                {
                    //Verifica se o cliente é PF ou PJ.
                    Cliente _cliR = new Cliente();
                    _cliR.clienteId = clienteIdPrincipal.ToString();
                    DataTable dtCliR = _cliR.getInfoRegulatorio();
                    // Row 0 of the main customer's regulatory data gives person type and
                    // permission flags; a missing row throws and comes back as the message.
                    string tipoPessoa = dtCliR.Rows[0]["clienteTipoPessoa"].ToString();
                    string tipoPessoaTriangular = string.Empty;
                    Cliente _cliRTriangular = new Cliente();
                    DataTable dtCliRTriangular = new DataTable();
                    // The triangular customer's data is loaded only for an id above 0.
                    if (clienteIdTrinagular > 0)
                    {
                        _cliRTriangular.clienteId = clienteIdTrinagular.ToString();
                        dtCliRTriangular = _cliRTriangular.getInfoRegulatorio();
                        tipoPessoaTriangular = dtCliRTriangular.Rows[0]["clienteTipoPessoa"].ToString();
                    }

                    // Each flag is false when empty; Convert.ToBoolean accepts only true or false
                    // text, so other values throw.
                    bool AutorizaRetinoide = !string.IsNullOrEmpty(dtCliR.Rows[0]["AutorizaRetinoide"].ToString()) ? Convert.ToBoolean(dtCliR.Rows[0]["AutorizaRetinoide"].ToString()) : false;
                    bool AutorizaVacinas = !string.IsNullOrEmpty(dtCliR.Rows[0]["AutorizaVacinas"].ToString()) ? Convert.ToBoolean(dtCliR.Rows[0]["AutorizaVacinas"].ToString()) : false;
                    bool BloqMisoprostol = !string.IsNullOrEmpty(dtCliR.Rows[0]["BloqMisoprostol"].ToString()) ? Convert.ToBoolean(dtCliR.Rows[0]["BloqMisoprostol"].ToString()) : false;
                    bool Autoriza_Medic = !string.IsNullOrEmpty(dtCliR.Rows[0]["Autoriza_Medic"].ToString()) ? Convert.ToBoolean(dtCliR.Rows[0]["Autoriza_Medic"].ToString()) : false;
                    bool Autoriza_Psico = !string.IsNullOrEmpty(dtCliR.Rows[0]["Autoriza_Psico"].ToString()) ? Convert.ToBoolean(dtCliR.Rows[0]["Autoriza_Psico"].ToString()) : false;
                    bool Autoriza_Imunosupressor = !string.IsNullOrEmpty(dtCliR.Rows[0]["Autoriza_Imunosupressor"].ToString()) ? Convert.ToBoolean(dtCliR.Rows[0]["Autoriza_Imunosupressor"].ToString()) : false;
                    bool Autoriza_Antibiotico = !string.IsNullOrEmpty(dtCliR.Rows[0]["Autoriza_Antibiotico"].ToString()) ? Convert.ToBoolean(dtCliR.Rows[0]["Autoriza_Antibiotico"].ToString()) : false;
                    bool RGSAP = !string.IsNullOrEmpty(dtCliR.Rows[0]["RGSAP"].ToString()) ? Convert.ToBoolean(dtCliR.Rows[0]["RGSAP"].ToString()) : false;

                    ////Tipo 1 vacina //Tipo 2 = retinoide //Tipo 3 = psico 
                    if (UnidadeNegocio.Equals(TipoUnidadeNegocio.PJPrivado.ToString()) || UnidadeNegocio.Equals(TipoUnidadeNegocio.PJPublico.ToString()))
                    {

                        // PJ units are matched by the enum names PJPrivado and PJPublico. For a PJ
                        // triangular customer, its flags replace the main customer's and the
                        // message names it. A triangular customer of another person type gets no
                        // check at all, since the main-customer block needs no triangular id.
                        if (clienteIdTrinagular > 0 && tipoPessoaTriangular.Equals("J"))
                        {

                            AutorizaRetinoide = !string.IsNullOrEmpty(dtCliRTriangular.Rows[0]["AutorizaRetinoide"].ToString()) ? Convert.ToBoolean(dtCliRTriangular.Rows[0]["AutorizaRetinoide"].ToString()) : false;
                            AutorizaVacinas = !string.IsNullOrEmpty(dtCliRTriangular.Rows[0]["AutorizaVacinas"].ToString()) ? Convert.ToBoolean(dtCliRTriangular.Rows[0]["AutorizaVacinas"].ToString()) : false;
                            BloqMisoprostol = !string.IsNullOrEmpty(dtCliRTriangular.Rows[0]["BloqMisoprostol"].ToString()) ? Convert.ToBoolean(dtCliRTriangular.Rows[0]["BloqMisoprostol"].ToString()) : false;
                            Autoriza_Medic = !string.IsNullOrEmpty(dtCliRTriangular.Rows[0]["Autoriza_Medic"].ToString()) ? Convert.ToBoolean(dtCliRTriangular.Rows[0]["Autoriza_Medic"].ToString()) : false;
                            Autoriza_Psico = !string.IsNullOrEmpty(dtCliRTriangular.Rows[0]["Autoriza_Psico"].ToString()) ? Convert.ToBoolean(dtCliRTriangular.Rows[0]["Autoriza_Psico"].ToString()) : false;
                            Autoriza_Imunosupressor = !string.IsNullOrEmpty(dtCliRTriangular.Rows[0]["Autoriza_Imunosupressor"].ToString()) ? Convert.ToBoolean(dtCliRTriangular.Rows[0]["Autoriza_Imunosupressor"].ToString()) : false;
                            Autoriza_Antibiotico = !string.IsNullOrEmpty(dtCliRTriangular.Rows[0]["Autoriza_Antibiotico"].ToString()) ? Convert.ToBoolean(dtCliRTriangular.Rows[0]["Autoriza_Antibiotico"].ToString()) : false;
                            RGSAP = !string.IsNullOrEmpty(dtCliRTriangular.Rows[0]["RGSAP"].ToString()) ? Convert.ToBoolean(dtCliRTriangular.Rows[0]["RGSAP"].ToString()) : false;

                            // Code 1 needs AutorizaVacinas, 2 AutorizaRetinoide, 3 Autoriza_Psico,
                            // 5 BloqMisoprostol true, and 999 Autoriza_Medic. For 6 and 7, RGSAP
                            // decides: with it, 6 needs Autoriza_Imunosupressor and 7
                            // Autoriza_Antibiotico; without it, 6 needs Autoriza_Psico and 7
                            // Autoriza_Medic. Templates come from parameter keys, take the company
                            // name as {0}, and get " Item:" plus the item id appended.
                            switch (codidentific)
                            {
                                case 1: //Vacina
                                    if (!AutorizaVacinas)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaVacinas"), dtCliRTriangular.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }

                                    break;
                                case 2: //retinoide
                                    if (!AutorizaRetinoide)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaRetinoide"), dtCliRTriangular.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 3: //psico
                                    if (!Autoriza_Psico)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgAutorizaPsico"), dtCliRTriangular.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 5: //misoprostol
                                    if (!BloqMisoprostol)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemBloqMisoprostol"), dtCliRTriangular.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 6: //Immunosupressor
                                    // RGSAP true and false exclude each other here, so at most one
                                    // of the two messages is set.
                                    if (!Autoriza_Imunosupressor && RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemBloqImunosupressor"), dtCliRTriangular.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }

                                    if (!Autoriza_Psico && !RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgAutorizaPsico"), dtCliRTriangular.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 7: //Antibiotico
                                    if (!Autoriza_Antibiotico && RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemBloqAntibiotico"), dtCliRTriangular.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }

                                    if (!Autoriza_Medic && !RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaMedic"), dtCliRTriangular.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;

                                case 999: // Medicamento sem CODIDENTIF
                                    if (!Autoriza_Medic)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaMedic"), dtCliRTriangular.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 4:
                                    // não faz nada, trata caso onde codidentific = 4, que é Cosmetico.
                                    break;

                            }
                        }


                        // The main customer is checked only when there is no triangular customer
                        // and it is PJ; a PF main customer passes.
                        if (clienteIdTrinagular == 0 && tipoPessoa.Equals("J"))
                        {
                            switch (codidentific)
                            {
                                case 1: //Vacina
                                    if (!AutorizaVacinas)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaVacinas"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }

                                    break;
                                case 2: //retinoide
                                    if (!AutorizaRetinoide)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaRetinoide"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 3: //psico
                                    if (!Autoriza_Psico)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgAutorizaPsico"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 5: //misoprostol
                                    if (!BloqMisoprostol)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemBloqMisoprostol"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 6: //Immunosupressor
                                    if (!Autoriza_Imunosupressor && RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemBloqImunosupressor"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }

                                    if (!Autoriza_Psico && !RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgAutorizaPsico"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 7: //Antibiotico
                                    if (!Autoriza_Antibiotico && RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemBloqAntibiotico"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }

                                    if (!Autoriza_Medic && !RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaMedic"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;

                                case 999: // Medicamento sem CODIDENTIF
                                    if (!Autoriza_Medic)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaMedic"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 4:
                                    // não faz nada, trata caso onde codidentific = 4, que é Cosmetico.
                                    break;
                            }
                        }
                    }
                    else if (UnidadeNegocio.Equals(TipoUnidadeNegocio.PF.ToString()))
                    {
                        // PF unit: the same checks apply only to a PJ main customer without a
                        // triangular customer; triangular sales in this unit are not checked.
                        if (clienteIdTrinagular == 0 && tipoPessoa.Equals("J"))
                        {
                            switch (codidentific)
                            {
                                case 1: //Vacina
                                    if (!AutorizaVacinas)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaVacinas"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }

                                    break;
                                case 2: //retinoide
                                    if (!AutorizaRetinoide)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaRetinoide"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 3: //psico
                                    if (!Autoriza_Psico)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgAutorizaPsico"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 5: //misoprostol
                                    if (!BloqMisoprostol)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemBloqMisoprostol"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 6: //Immunosupressor
                                    if (!Autoriza_Imunosupressor && RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemBloqImunosupressor"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }

                                    if (!Autoriza_Psico && !RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgAutorizaPsico"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 7: //Antibiotico
                                    if (!Autoriza_Antibiotico && RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemBloqAntibiotico"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }

                                    if (!Autoriza_Medic && !RGSAP)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaMedic"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;

                                case 999: // Medicamento sem CODIDENTIF
                                    if (!Autoriza_Medic)
                                    {
                                        _msgRetorno = string.Format(GetParametroValue("msgItemAutorizaMedic"), dtCliR.Rows[0]["clienteRazaoSocial"].ToString()) + " Item:" + ItemId;
                                    }
                                    break;
                                case 4:
                                    // não faz nada, trata caso onde codidentific = 4, que é Cosmetico.
                                    break;
                            }
                        }
                    }
                }


                return _msgRetorno;
            }
            catch (Exception ex)
            {
                // Any error becomes the returned message, which SalvarPedidoPJ then throws as a
                // block.
                return ex.Message;
            }
        }
        //Validar a distribuidora por estabelecimento selecionado.
        public string ValidaBloqueioDistribuidora(int clienteIdTrinagular, string EstabelecimentoId)
        {
            // Blocks a triangular sale to a non-PJ second customer when HabilitaDistribuidora is
            // on and the establishment passes ValidaDistribuidora with at least one
            // selected-establishment row. Returns the message, empty when allowed, and any error
            // as its message.
            string _retorno = string.Empty;
            try
            {
                string opHabilitaDistribuidora = GetParametroValue("HabilitaDistribuidora");
                bool habilitaDistribuidora = !string.IsNullOrEmpty(opHabilitaDistribuidora) ? bool.Parse(opHabilitaDistribuidora) : false;
                if (habilitaDistribuidora)
                {
                    Cliente _cliRDist = new Cliente();
                    _cliRDist.clienteId = clienteIdTrinagular.ToString();
                    string tipoPessoaTriangularDist = string.Empty;
                    DataTable dtCliRDist = new DataTable();
                    if (clienteIdTrinagular > 0)
                    {
                        _cliRDist.clienteId = clienteIdTrinagular.ToString();
                        dtCliRDist = _cliRDist.getInfoRegulatorio();
                        tipoPessoaTriangularDist = dtCliRDist.Rows[0]["clienteTipoPessoa"].ToString();

                        if (!tipoPessoaTriangularDist.Equals("J"))
                        {
                            BloqueioDistribuidora _bloqDist = new BloqueioDistribuidora();
                            _bloqDist.estabelecimentoId = EstabelecimentoId;
                            if (_bloqDist.ValidaDistribuidora())
                            {
                                DataTable dtDados = _bloqDist.ListaFiltroEstabSelecionados();
                                if (dtDados != null)
                                {
                                    if (dtDados.Rows.Count > 0)
                                    {
                                        // Establishment id padded to two characters, e.g. "5"
                                        // becomes "05"; longer ids stay as they are.
                                        _retorno = string.Format("Venda triangular para Pessoa Física não permitida pelo estabelecimento {0}.", EstabelecimentoId.PadLeft(2, '0'));
                                    }
                                }
                            }
                        }
                    }
                }

                return _retorno;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        #endregion

        #region - Validação do consignado.
        public string RetornaUsuarioPadraoReceita(string estabelecimentoId)
        {
            // Returns the default revenue-approval user for the establishment, or empty when none
            // is found.
            string _retorno = string.Empty;
            try
            {
                UsuarioAprovacaoReceita _usRec = new UsuarioAprovacaoReceita();
                _usRec.estabelecimentoId = estabelecimentoId;
                UsuarioAprovacaoReceita _usRecRet = _usRec.RetornarUsuarioSelecionandoPorEstabelecimento(estabelecimentoId);
                if (_usRecRet != null)
                {
                    return _usRecRet.usuarioId;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return _retorno;
        }
        #endregion

        #region - Validações de Data prevista.

        /// <summary>
        /// Método que retorna a data prevista para entrega.
        /// </summary>
        /// <param name="DataPedido"></param>
        /// <param name="UfOrigem"></param>
        /// <param name="UfDestino"></param>
        /// <param name="Unidade"></param>
        /// <param name="TipoCarga"></param>
        /// <param name="Consignado"></param>
        /// <returns></returns>
        public SimulacaoDataEntrega RetornarDataEntrega(DateTime DataPedido, string UfOrigem, string UfDestino, string CidadeDestino, string Unidade, string TipoCarga, bool Consignado, int clienteId)
        {
            // Delivery date from the order date. In order, the static dictionaries are filled,
            // then this calculator's simulator lists and holiday table for the customer, and only
            // then is the date computed. Errors never throw: a calculator error or exception comes
            // back in RetornoErro, with the other fields as constructed.
            SimulacaoDataEntrega _retorno = new SimulacaoDataEntrega();
            try
            {
                //Preenche os dicionários.
                CalculoDataEntrega.Preenche_DicionariosGerais();

                CalculoDataEntrega _calculo = new CalculoDataEntrega();

                _calculo.ClienteId = clienteId;
                _calculo.Preenche_ListasSimulador();
                _calculo.Preenche_dt_Feriado();

                _calculo.DefinirDataDeEntrega(DataPedido, UfOrigem, UfDestino, CidadeDestino, Unidade, TipoCarga, Consignado);
                if (_calculo.retorno_erro != "")
                {
                    _retorno.RetornoErro = _calculo.retorno_erro;
                    return _retorno;
                }
                // On success the dispatch date, delivery date, holidays in the period and the
                // calculation detail are copied from the calculator.
                _retorno.DataSaida = _calculo.DataExpedicaoCalculada;
                _retorno.DataEntrega = _calculo.DataEntregaCalculada;
                _retorno.InfoFeriados = _calculo.infoFeriadosNoPeriodo;
                _retorno.DadosDoCalculo = _calculo.ResultadoCalculado;
                _retorno.RetornoErro = _calculo.retorno_erro;
            }
            catch (Exception ex)
            {
                _retorno.RetornoErro = ex.Message;
            }
            return _retorno;
        }

        /// <summary>
        /// Método que retorna a data de saída.
        /// </summary>
        /// <param name="DataEntrega"></param>
        /// <param name="UfOrigem"></param>
        /// <param name="UfDestino"></param>
        /// <param name="Unidade"></param>
        /// <param name="TipoCarga"></param>
        /// <param name="Consignado"></param>
        /// <returns></returns>
        public SimulacaoDataEntrega RetornarDataSaida(DateTime DataEntrega, string UfOrigem, string UfDestino, string CidadeDestino, string Unidade, string TipoCarga, bool Consignado, int clienteId)
        {
            // Mirror of RetornarDataEntrega that starts from the wanted delivery date and computes
            // the dispatch date through DefinirDataDeSaida, with the same setup order and error
            // handling.
            SimulacaoDataEntrega _retorno = new SimulacaoDataEntrega();
            try
            {
                //Preenche os dicionários.
                CalculoDataEntrega.Preenche_DicionariosGerais();

                CalculoDataEntrega _calculo = new CalculoDataEntrega();

                _calculo.ClienteId = clienteId;
                _calculo.Preenche_ListasSimulador();
                _calculo.Preenche_dt_Feriado();

                _calculo.DefinirDataDeSaida(DataEntrega, UfOrigem, UfDestino, CidadeDestino, Unidade, TipoCarga, Consignado);
                if (_calculo.retorno_erro != "")
                {
                    _retorno.RetornoErro = _calculo.retorno_erro;
                    return _retorno;
                }
                _retorno.DataSaida = _calculo.DataExpedicaoCalculada;
                _retorno.DataEntrega = _calculo.DataEntregaCalculada;
                _retorno.InfoFeriados = _calculo.infoFeriadosNoPeriodo;
                _retorno.DadosDoCalculo = _calculo.ResultadoCalculado;
                _retorno.RetornoErro = _calculo.retorno_erro;
            }
            catch (Exception ex)
            {
                _retorno.RetornoErro = ex.Message;
            }
            return _retorno;
        }

        /// <summary>
        /// Método que válida a data de entrega.
        /// </summary>
        /// <param name="DataPedido"></param>
        /// <param name="UfOrigem"></param>
        /// <param name="UfDestino"></param>
        /// <param name="Unidade"></param>
        /// <param name="lst"></param>
        /// <param name="Consignado"></param>
        /// <returns></returns>
        public SimulacaoDataEntrega ValidaDataEntrega(DateTime DataPedido, string UfOrigem, string UfDestino, string CidadeDestino, string Unidade, List<PedidoItem> lst, bool Consignado, int clienteId)
        {
            // Validates inputs and picks one cargo type for the whole order before calling
            // RetornarDataEntrega. A missing origin UF, destination UF or city, an empty item list
            // or an item with empty ItemTipoCarga returns an error in RetornoErro; the first such
            // item stops the check.
            SimulacaoDataEntrega _retorno = new SimulacaoDataEntrega();
            try
            {

                if (string.IsNullOrEmpty(UfOrigem))
                {
                    _retorno.RetornoErro = @"A Uf de Origem não foi informada no método ValidaDataEntrega!";
                    return _retorno;
                }
                if (string.IsNullOrEmpty(UfDestino))
                {
                    _retorno.RetornoErro = @"A Uf de Destino não foi informada no método ValidaDataEntrega!";
                    return _retorno;
                }
                if (string.IsNullOrEmpty(CidadeDestino))
                {
                    _retorno.RetornoErro = @"A Cidade de Destino não foi informada no método ValidaDataEntrega!";
                    return _retorno;
                }
                // Verifica se existe tipo de carga para os itens.
                if (lst.Count == 0)
                {
                    _retorno.RetornoErro = "Nenhum item informado!";
                    return _retorno;
                }
                else
                {
                    foreach (var item in lst.Where(x => x.ItemTipoCarga.Equals("")))
                    {
                        _retorno.RetornoErro = "O item " + item.itemId + " - " + item.itemDescricao
                            + " não possui informação do tipo de carga!";
                        return _retorno;
                    }
                }

                string tipoCarga = string.Empty;
                // Cargo priority, case ignored: any RE item makes the order RE, otherwise any PR
                // item makes it PR, otherwise SE. Items re, PR and SE give RE; PR and SE give PR.
                // A null ItemTipoCarga throws and is rethrown as a plain Exception.
                if (lst.Any(x => x.ItemTipoCarga.ToUpper().Equals("RE"))) // refrigerado.
                {
                    tipoCarga = "RE";
                }
                else
                {
                    if (!lst.Any(x => x.ItemTipoCarga.ToUpper().Equals("RE")) && lst.Any(x => x.ItemTipoCarga.ToUpper().Equals("PR")))// para mercadoria perigosa.
                    {
                        tipoCarga = "PR";
                    }
                    else// seco.
                    {
                        tipoCarga = "SE";
                    }
                }
                // UF, city and cargo are trimmed here, so the calculator receives them without
                // surrounding spaces; Unidade is passed as given.
                _retorno = RetornarDataEntrega(DataPedido, UfOrigem.Trim(), UfDestino.Trim(), CidadeDestino.Trim(), Unidade, tipoCarga.Trim(), Consignado, clienteId);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return _retorno;
        }

        /// <summary>
        /// Método que válida a data de saída.
        /// </summary>
        /// <param name="DataEntrega"></param>
        /// <param name="UfOrigem"></param>
        /// <param name="UfDestino"></param>
        /// <param name="Unidade"></param>
        /// <param name="lst"></param>
        /// <param name="Consignado"></param>
        /// <returns></returns>
        public SimulacaoDataEntrega ValidaDataSaida(DateTime DataEntrega, string UfOrigem, string UfDestino, string CidadeDestino, string Unidade, List<PedidoItem> lst, bool Consignado, int clienteId)
        {
            // Same input checks and cargo choice as ValidaDataEntrega, then RetornarDataSaida
            // computes the dispatch date from the delivery date.
            SimulacaoDataEntrega _retorno = new SimulacaoDataEntrega();
            try
            {
                if (string.IsNullOrEmpty(UfOrigem))
                {
                    _retorno.RetornoErro = @"A Uf de Origem não foi informada no método ValidaDataEntrega!";
                    return _retorno;
                }
                if (string.IsNullOrEmpty(UfDestino))
                {
                    _retorno.RetornoErro = @"A Uf de Destino não foi informada no método ValidaDataEntrega!";
                    return _retorno;
                }
                if (string.IsNullOrEmpty(CidadeDestino))
                {
                    _retorno.RetornoErro = @"A Cidade de Destino não foi informada no método ValidaDataEntrega!";
                    return _retorno;
                }
                // Verifica se existe tipo de carga para os itens.
                if (lst.Count == 0)
                {
                    _retorno.RetornoErro = "Nenhum item informado!";
                    return _retorno;
                }
                else
                {
                    foreach (var item in lst.Where(x => x.ItemTipoCarga.Equals("")))
                    {
                        _retorno.RetornoErro = "O item " + item.itemId + " - " + item.itemDescricao
                            + " não possui informação do tipo de carga!";
                        return _retorno;
                    }
                }

                string tipoCarga = string.Empty;
                if (lst.Any(x => x.ItemTipoCarga.ToUpper().Equals("RE"))) // refrigerado.
                {
                    tipoCarga = "RE";
                }
                else
                {
                    if (!lst.Any(x => x.ItemTipoCarga.ToUpper().Equals("RE")) && lst.Any(x => x.ItemTipoCarga.ToUpper().Equals("PR")))// para mercadoria perigosa.
                    {
                        tipoCarga = "PR";
                    }
                    else// seco.
                    {
                        tipoCarga = "SE";
                    }
                }
                _retorno = RetornarDataSaida(DataEntrega, UfOrigem.Trim(), UfDestino.Trim(), CidadeDestino.Trim(), Unidade, tipoCarga.Trim(), Consignado, clienteId);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return _retorno;
        }

        #endregion


        /// <summary>
        /// Removes every character outside the kept set: ASCII letters, digits and the listed
        /// accented letters, plus whitespace and commas when allowSpace is true. An empty result
        /// returns empty at once. A null texto throws ArgumentNullException from Regex.Replace.
        /// </summary>
        public static string RemoveSpecialCharactersAccents(string texto, bool allowSpace = true)
        {
            string str;
            if (allowSpace)
                str = Regex.Replace(texto, "[^0-9a-zA-ZéúíóáÉÚÍÓÁèùìòàÈÙÌÒÀõãñÕÃÑêûîôâÊÛÎÔÂëÿüïöäËYÜÏÖÄçÇ\\s,]+?", string.Empty);
            else
                str = Regex.Replace(texto, "[^0-9a-zA-ZéúíóáÉÚÍÓÁèùìòàÈÙÌÒÀõãñÕÃÑêûîôâÊÛÎÔÂëÿüïöäËYÜÏÖÄçÇ]+?", string.Empty);

            if (string.IsNullOrEmpty(str)) return string.Empty;

            // The iso-8859-8 code page is only available after the code-pages provider is
            // registered, so registration comes before GetEncoding; the filtered text is encoded
            // with it and the bytes are read back as UTF-8.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            byte[] bytes = System.Text.Encoding.GetEncoding("iso-8859-8").GetBytes(str);
            str = System.Text.Encoding.UTF8.GetString(bytes);

            return str;
        }

        #region - Validação PV Gerado pela EDI Entire.
        /// <summary>
        /// Método que válida se o PV foi gerado pela EDI Entire.
        /// </summary>
        /// <param name="pedidoId"></param>
        /// <returns></returns>
        public bool ValidaPedidoEDI(int pedidoId)
        {
            // True when an AprovacaoPedidoEntire pre-order row names this order as its generated
            // order.
            bool _ret = false;
            try
            {
                KRAFTSALES.DATAENTITIES.Entidades.AprovacaoPedidoEntire _prePedidoEntire = new KRAFTSALES.DATAENTITIES.Entidades.AprovacaoPedidoEntire();
                _prePedidoEntire.pedidoIdGerado = pedidoId;
                DataTable dt = _prePedidoEntire.ListaFiltroPrePedido();
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        _ret = true;
                    }
                }
                return _ret;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Método que válida se o PV é um pedido B2C.
        /// </summary>
        /// <param name="pedidoId"></param>
        /// <returns></returns>
        public bool ValidaPedidoB2C(int pedidoId)
        {
            // True when the B2C order list has a row for this order id.
            bool _ret = false;
            try
            {
                KRAFTSALES.DATAENTITIES.Entidades.PedidoB2C _pedB2C = new KRAFTSALES.DATAENTITIES.Entidades.PedidoB2C();
                _pedB2C.pedidoId = pedidoId;
                DataTable dt = _pedB2C.ListarPedidos();
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        _ret = true;
                    }
                }
                return _ret;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public bool ValidaCancelamentoPedidoEDI(int pedidoId)
        {
            // For an EDI pre-order, reads SistemaEntrada from row 0 and returns true when any
            // integration sigla for that entry system has PossuiCancelamento set; orders without a
            // pre-order row return false.
            bool _ret = false;
            try
            {
                // Caso seja um pedido de EDI entire, então busca a flag que envia cancelamento.
                AprovacaoPedidoEntire _prePedidoEntire = new AprovacaoPedidoEntire();
                _prePedidoEntire.pedidoIdGerado = pedidoId;
                DataTable dt = _prePedidoEntire.ListaFiltroPrePedido();
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        string sistEntrada = dt.Rows[0]["SistemaEntrada"].ToString();
                        ConfigSiglaIntegracao _configSigla = new ConfigSiglaIntegracao();
                        List<ConfigSiglaIntegracao> lstSigla = new List<ConfigSiglaIntegracao>();
                        _configSigla.sistemaEntrada = sistEntrada;
                        lstSigla = _configSigla.ListaSiglaIntegracao(_configSigla.sistemaEntrada);
                        if (lstSigla.Count > 0)
                        {
                            // Verifica se existe alguma sigla com flag de envio de cancelamento marcada positiva para a consulta do sistemaEntrada.
                            if (lstSigla.Any(x => x.PossuiCancelamento))
                            {
                                _ret = true; // Válida se o sistema origem deve enviar cancelamento.
                            }
                        }
                    }
                }
                return _ret;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #endregion

        #region - Validação Gestao Estoque
        public GestaoEstoqueCliente RetornaSaldoGestaoEstoque(int clienteId, string ItemId, int pedidoId)
        {
            // Customer stock balance for the item: the stored record supplies SaldoItem and
            // SaldoAdicional, and totalAQ from getSaldoItemClienteAtual for now and this pedidoId
            // is subtracted. 100 + 20 - 35 gives SaldoTotal 85; with no row, 0 is subtracted.
            try
            {
                GestaoEstoqueCliente _gestaoEstoqueCliente = new GestaoEstoqueCliente()
                {
                    clienteId = clienteId,
                    itemId = ItemId
                };

                // The entity is replaced by the stored record; a null result makes the next call
                // throw, rethrown as a plain Exception.
                _gestaoEstoqueCliente = _gestaoEstoqueCliente.GetRegistroEstoqueCliente();

                decimal qtUtilizadosAQ = 0;
                DataTable dt = _gestaoEstoqueCliente.getSaldoItemClienteAtual(clienteId, ItemId, DateTime.Now, pedidoId);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        qtUtilizadosAQ = decimal.Parse(dt.Rows[0]["totalAQ"].ToString());
                    }
                }

                _gestaoEstoqueCliente.SaldoTotal = _gestaoEstoqueCliente.SaldoItem +
                    _gestaoEstoqueCliente.SaldoAdicional - qtUtilizadosAQ;

                return _gestaoEstoqueCliente;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Delegates to GestaoEstoqueCliente.ValidaClienteGestaoEstoque for the customer.
        /// </summary>
        public bool ValidaClienteGestaoEstoque(int clienteId)
        {
            try
            {
                GestaoEstoqueCliente _gestaoEstoqueCliente = new GestaoEstoqueCliente()
                {
                    clienteId = clienteId
                };
                return _gestaoEstoqueCliente.ValidaClienteGestaoEstoque();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #endregion

        #region - Validações Estabelecimento SAR
        public string ValidaBloqueioVendaEstabelecimentoSAR(Cliente clientePricipal, Cliente clienteTriangular, string EstabelecimentoId)
        {
            // Returns a block message when the establishment is in the blocked list and the sale
            // is PJ to PJ: either both customers are PJ, or a PJ main customer has no triangular
            // customer. A PJ main customer with a PF triangular customer, or any PF main customer,
            // passes. Null customers count as having no person type.
            string _msg = string.Empty;
            try
            {
                string tipoPessoa = string.Empty;
                string tipoPessoaTriangular = string.Empty;
                if (clientePricipal != null)
                {
                    tipoPessoa = clientePricipal.clienteTipoPessoa;
                }

                if (clienteTriangular != null)
                {
                    tipoPessoaTriangular = clienteTriangular.clienteTipoPessoa;
                }
                ClienteBloqueioEstabelecimento _clibloqueio = new ClienteBloqueioEstabelecimento();
                DataTable dt = new DataTable();
                // The whole block list is read on every call and filtered in memory;
                // estabelecimentoId must be a string column for Field<string>.
                dt = _clibloqueio.Listar();

                if (!string.IsNullOrEmpty(tipoPessoa) && !string.IsNullOrEmpty(tipoPessoaTriangular))
                {

                    if (tipoPessoa.Equals("J") && tipoPessoaTriangular.Equals("J"))
                    {
                        if (dt != null)
                        {
                            if (dt.Rows.Count > 0)
                            {
                                var drBloqueio = dt.AsEnumerable().Where(r => r.Field<string>("estabelecimentoId") == EstabelecimentoId).ToList();
                                if (drBloqueio != null)
                                {
                                    if (drBloqueio.Count > 0)
                                    {
                                        _msg = @"Venda não permitida para cliente PJ no estabelecimento SAR.";
                                    }
                                }
                            }
                        }

                    }
                }

                if (!string.IsNullOrEmpty(tipoPessoa) && string.IsNullOrEmpty(tipoPessoaTriangular))
                {

                    if (tipoPessoa.Equals("J"))
                    {
                        if (dt != null)
                        {
                            if (dt.Rows.Count > 0)
                            {
                                var drBloqueio = dt.AsEnumerable().Where(r => r.Field<string>("estabelecimentoId") == EstabelecimentoId).ToList();
                                if (drBloqueio != null)
                                {
                                    if (drBloqueio.Count > 0)
                                    {
                                        _msg = @"Venda não permitida para cliente PJ no estabelecimento SAR.";
                                    }
                                }
                            }
                        }
                    }
                }

                return _msg;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #endregion

        #region - Controlados para os estabelecimentos

        /// <summary>
        /// Delegates to PedidoItem for the consigned-order controlled-item block.
        /// </summary>
        public bool BloqueiaPedidoConsignadoItemControlado(string tipoPedidoId, string itemId)
        {
            return new KRAFTSALES.DATAENTITIES.Entidades.PedidoItem().BloqueiaPedidoConsignadoItemControlado(tipoPedidoId, itemId);
        }

        /// <summary>
        /// Delegates to Item; BloqueiaItemControladoPorEstabelecimento calls it for each item.
        /// </summary>
        public bool ItemControladoOuExcecaoC4(string itemId)
        {
            return new KRAFTSALES.DATAENTITIES.Entidades.Item().ItemControladoOuExcecaoC4(itemId);
        }

        #endregion

        #region - Bloqueio de Item

        public bool ValidaBloqueioItem(int pedidoId, string itemId)
        {
            // With HABILITA_BLOQ_ITEM on, the item is blocked when it has a BloqueioItem record,
            // unless the order is a FidelizeWE order. pedidoId 0 skips the FidelizeWE lookup, so
            // new orders always face the item block.
            bool bloqueia = false;
            try
            {
                // Convert.ToBoolean, like bool.Parse, accepts only true or false text; any other
                // non-empty value throws and is rethrown as a plain Exception.
                bool opHabilita = !string.IsNullOrEmpty(GetParametroValue("HABILITA_BLOQ_ITEM")) ? Convert.ToBoolean(GetParametroValue("HABILITA_BLOQ_ITEM")) : false;
                if (opHabilita)
                {
                    //Caso seja um pedido fidelizeWE então sempre segue o fluxo. Caso somente o item de vendas conscorrencia
                    // então será verificado se o item está bloqueado.
                    bool fidelizeWe = false;
                    if (pedidoId > 0)
                    {
                        // A FidelizeWE order proceeds even when the item has a BloqueioItem
                        // record.
                        fidelizeWe = PedidoFidelizeWe(pedidoId);
                    }

                    KRAFTSALES.DATAENTITIES.Entidades.BloqueioItem _itemBloq = new BloqueioItem();
                    _itemBloq.itemId = itemId;
                    if (!fidelizeWe)
                    {
                        if (_itemBloq.ExisteRegistro())
                        {
                            bloqueia = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return bloqueia;
        }



        #endregion

        #region Nova Estrutura de Unidades de Negócio



        /// <summary>
        /// Compared by name only: callers use ToString(), so unit ids must be the text PF,
        /// PJPrivado or PJPublico; the numeric values are not used in this class.
        /// </summary>
        public enum TipoUnidadeNegocio
        {

            PF = 0,
            PJPrivado=1,
            PJPublico=2,
            Compras=3,
            eCommerce=4
        }
        #endregion
    }
}
