-- Schema of the order-entry database. Runs on SQL Server and on SQLite.

CREATE TABLE parametrosConfig (
    parametroKey VARCHAR(100),
    parametroValue VARCHAR(4000)
);

CREATE TABLE configTnix (
    estabelecimentoId VARCHAR(10),
    token VARCHAR(200)
);

CREATE TABLE pedido (
    pedidoId INT,
    QtdTotalItens INT,
    ordemReserva INT,
    clienteId VARCHAR(255),
    representanteId VARCHAR(255),
    estabelecimentoId VARCHAR(255),
    tipoPedidoId VARCHAR(255),
    condicaoPagamentoId VARCHAR(255),
    tipoEnderecoId VARCHAR(255),
    clienteIdTriangular VARCHAR(255),
    tipoEnderecoIdTriangular VARCHAR(255),
    tabelaPrecoId VARCHAR(255),
    tipoMotivoId VARCHAR(255),
    pedidoMotivoDescricao VARCHAR(255),
    pedidoNumeroCliente VARCHAR(255),
    pedidoObservacoesLogistica VARCHAR(255),
    pedidoSitEnvio VARCHAR(255),
    pedidoSitIntegracao VARCHAR(255),
    pedidoSitIntegracaoMsg VARCHAR(255),
    pedidoNumeroIntegracao VARCHAR(255),
    naturezaOperacaoId VARCHAR(255),
    estabelecimentoIdNF VARCHAR(255),
    notaFiscalSerie VARCHAR(255),
    notaFiscalNumero VARCHAR(255),
    usuarioIdMotivo VARCHAR(255),
    unidadeNegocioId VARCHAR(255),
    empenhoCodigoId VARCHAR(255),
    pedidoObservacoes VARCHAR(255),
    pedidoObservacoesInternas VARCHAR(255),
    medicoId VARCHAR(255),
    medicoConsProfissional VARCHAR(255),
    medicoCRM VARCHAR(255),
    medicoUFidCRM VARCHAR(255),
    pedidoEntregaPeriodo VARCHAR(255),
    pedidoObservacoesNotaFiscal VARCHAR(255),
    transportadoraId VARCHAR(255),
    prazoEntrega VARCHAR(255),
    pedidoSituacao VARCHAR(255),
    boConferenciaAprovador VARCHAR(255),
    boReceitaAprovador VARCHAR(255),
    boFinanceiroAprovador VARCHAR(255),
    motivoSupervisao VARCHAR(255),
    usuarioIdHistorico VARCHAR(255),
    usuarioId VARCHAR(255),
    sistemaEntrada VARCHAR(255),
    PharmaSystemNrCentral VARCHAR(255),
    PharmaSystemCartaoNro VARCHAR(255),
    PharmaSystemProjeto VARCHAR(255),
    notaFiscalNumeroTransf VARCHAR(255),
    notaFiscalSerieTransf VARCHAR(255),
    prefixoSigla VARCHAR(255),
    pedidoNumeroClienteIntegracao VARCHAR(255),
    clienteIdErp VARCHAR(255),
    UfDestino VARCHAR(255),
    pedidoUrgente BIT,
    pedidoTriangular BIT,
    pedidoEfetuaReserva BIT,
    vendaDireta BIT,
    backOfficeConferencia BIT,
    backOfficeReceita BIT,
    backOfficeFinanceiro BIT,
    pedidoFreteInformado BIT,
    pedidoOrcamento BIT,
    pedidoAguardaCliente BIT,
    pedidoPossuiReembolso BIT,
    Bionexo BIT,
    PedidoAgendado BIT,
    PharmaSystemPedidoIntegra BIT,
    PharmaSystemEfetivado BIT,
    PharmaSystemFinalizado BIT,
    PharmaSystemCancelado BIT,
    pedidoIntegraFuncional BIT,
    pedidoIntegraFidelize BIT,
    transportadoraEmergencial BIT,
    transportadoraOrcamento BIT,
    BloqueiaPedido BIT,
    PedidoEDI BIT,
    pedidoReversoAcessar BIT,
    freteValorPadrao DECIMAL(18,4),
    freteValorInformado DECIMAL(18,4),
    pedidoValorTotal DECIMAL(18,4),
    pedidoValorTotalItensBruto DECIMAL(18,4),
    pedidoIcmsBase DECIMAL(18,4),
    pedidoIcmsValor DECIMAL(18,4),
    pedidoIcmsStBase DECIMAL(18,4),
    pedidoIcmsStValor DECIMAL(18,4),
    pedidoVlDescontoBoleto DECIMAL(18,4),
    pedidoSitEnvioData DATETIME,
    pedidoSitIntegracaoData DATETIME,
    pedidoData DATETIME,
    pedidoDataEntregaPrevista DATETIME,
    boConferenciaAprovacaoData DATETIME,
    boReceitaAprovacaoData DATETIME,
    boFinanceiroAprovacaoData DATETIME,
    pedidoOrcamentoValidade DATETIME
);

CREATE TABLE pedidoHistorico (
    pedidoIdHistorico INT,
    pedidoId INT,
    pedidoSituacao VARCHAR(20),
    representanteId VARCHAR(20),
    usuarioIdHistorico VARCHAR(50),
    dataHistorico DATETIME
);

CREATE TABLE pedidoItem (
    pedidoId INT,
    itemId VARCHAR(20),
    itemDescricao VARCHAR(255),
    tipoPedidoId VARCHAR(10),
    itemTipoPedido VARCHAR(10),
    estabelecimentoId VARCHAR(10),
    projetoOL VARCHAR(50),
    ItemTipoCarga VARCHAR(2),
    codidentific INT,
    pedidoItemQuantidade DECIMAL(18,4),
    pedidoItemPrecoTabela DECIMAL(18,4),
    pedidoItemValorBruto DECIMAL(18,4),
    pedidoItemValorDescontoBoleto DECIMAL(18,4),
    itemPrecoFabrica DECIMAL(18,4),
    itemDescontoComercial DECIMAL(18,4),
    itemDescontoFinanceiro DECIMAL(18,4),
    itemDescontoIndustria DECIMAL(18,4),
    itemDescontoFinIndustria DECIMAL(18,4),
    tabelaPrecoVlrMinimo DECIMAL(18,4),
    tabelaPrecoVlrMaximo DECIMAL(18,4)
);

CREATE TABLE pedidoItemHistorico (
    pedidoIdHistorico INT,
    pedidoId INT,
    itemId VARCHAR(20),
    pedidoItemQuantidade DECIMAL(18,4),
    pedidoItemPrecoTabela DECIMAL(18,4)
);

CREATE TABLE condicaoPagamentoEspecial (
    pedidoId INT,
    condicaoEspecialSeq INT
);

CREATE TABLE condicaoPagamentoEspecialHistorico (
    pedidoIdHistorico INT,
    pedidoId INT,
    condicaoEspecialSeq INT
);

CREATE TABLE condicaoPagamentoCartao (
    pedidoId INT,
    formaPgtoCartaoSeq INT
);

CREATE TABLE condicaoPagamentoCartaoHistorico (
    pedidoIdHistorico INT,
    pedidoId INT,
    formaPgtoCartaoSeq INT
);

CREATE TABLE condicaoPagamentoDeposito (
    pedidoId INT
);

CREATE TABLE condicaoPagamentoDepositoHistorico (
    pedidoIdHistorico INT,
    pedidoId INT
);

CREATE TABLE tipoPedido (
    tipoPedidoId VARCHAR(10),
    tipoPedidoSiglaId VARCHAR(10),
    consignado BIT
);

CREATE TABLE precoFabMode (
    PfabricaMode VARCHAR(1)
);

CREATE TABLE precoCmed (
    itemId VARCHAR(20),
    UfDestino VARCHAR(2),
    PrFabrica DECIMAL(18,4)
);

CREATE TABLE importacaoRegraOL (
    itemId VARCHAR(20),
    medicoCli VARCHAR(20),
    tipoRegraId INT,
    mercadoId VARCHAR(10),
    Estabelecimento INT,
    Projeto VARCHAR(50),
    PercDescontoIndustria DECIMAL(18,4),
    PercDescontoFinanceiroInd DECIMAL(18,4),
    ValorVendaLiq DECIMAL(18,4),
    venda100 BIT
);

CREATE TABLE cliente (
    clienteId INT,
    clienteIdERP VARCHAR(20),
    clienteRazaoSocial VARCHAR(255),
    clienteTipoPessoa VARCHAR(1),
    representanteId VARCHAR(20),
    AutorizaRetinoide BIT,
    AutorizaVacinas BIT,
    BloqMisoprostol BIT,
    Autoriza_Medic BIT,
    Autoriza_Psico BIT,
    Autoriza_Imunosupressor BIT,
    Autoriza_Antibiotico BIT,
    RGSAP BIT
);

CREATE TABLE clienteEndereco (
    clienteId INT,
    tipoEnderecoId VARCHAR(10),
    endereco VARCHAR(255),
    representanteId VARCHAR(20)
);

CREATE TABLE restricaoProduto (
    itemId VARCHAR(20),
    estabelecimentoId VARCHAR(10),
    clienteId VARCHAR(20),
    tipoEnderecoId VARCHAR(10),
    bloqueado BIT,
    mensagem VARCHAR(255)
);

CREATE TABLE bloqueioEstabRegraFiscal (
    estabelecimentoId VARCHAR(10),
    Contribuinte BIT,
    TipoVenda VARCHAR(10),
    TipoDestino VARCHAR(1)
);

CREATE TABLE estabelecimentoUnidadeNegocio (
    estabelecimentoId VARCHAR(10),
    unidadeNegocioId VARCHAR(10),
    estabelecimentoRazaoSocial VARCHAR(255),
    ValidaCNAE BIT,
    BloqueiaItemControlado BIT
);

CREATE TABLE cnaes (
    CNAE VARCHAR(20),
    estabelecimentoId VARCHAR(10)
);

CREATE TABLE excecaoCliente (
    clienteId INT,
    estabelecimentoId VARCHAR(10)
);

CREATE TABLE valorExcecaoEstab (
    estabelecimentoId VARCHAR(10),
    DtIniValidade DATETIME,
    DtIFimValidade DATETIME,
    valorLimiteTotal DECIMAL(18,4)
);

CREATE TABLE bloqueioEstabelecimentoEstadoItem (
    estabelecimentoId VARCHAR(10),
    ufId VARCHAR(2)
);

CREATE TABLE bloqueioMedicoPedido (
    medicoCRM VARCHAR(20),
    medicoUFidCRM VARCHAR(2)
);

CREATE TABLE bloqueioDistribuidora (
    estabelecimentoId VARCHAR(10),
    ativo BIT
);

CREATE TABLE clienteBloqueioEstabelecimento (
    estabelecimentoId VARCHAR(10)
);

CREATE TABLE item (
    itemId VARCHAR(20),
    itemDescricao VARCHAR(255),
    itemControlado BIT,
    excecaoC4 BIT
);

CREATE TABLE bloqueioItem (
    itemId VARCHAR(20)
);

CREATE TABLE usuarioAprovacaoReceita (
    estabelecimentoId VARCHAR(10),
    usuarioId VARCHAR(50)
);

CREATE TABLE aprovacaoPedidoEntire (
    pedidoIdGerado INT,
    SistemaEntrada VARCHAR(20)
);

CREATE TABLE pedidoB2C (
    pedidoId INT
);

CREATE TABLE configSiglaIntegracao (
    sistemaEntrada VARCHAR(20),
    PossuiCancelamento BIT
);

CREATE TABLE gestaoEstoqueCliente (
    clienteId INT,
    itemId VARCHAR(20),
    SaldoItem DECIMAL(18,4),
    SaldoAdicional DECIMAL(18,4)
);

CREATE TABLE itemFidelize (
    itemId VARCHAR(20)
);

CREATE TABLE configClienteFidelize (
    itemId VARCHAR(20),
    estabelecimentoId VARCHAR(10),
    clienteId INT,
    TestarItemSemCliente BIT,
    IntegraFidelizePF BIT
);

CREATE TABLE configClienteFidelizeLIC (
    itemId VARCHAR(20),
    estabelecimentoId VARCHAR(10),
    clienteId INT
);

CREATE TABLE logReenvioFidelize (
    id INT,
    pedidoId INT,
    statusFidelize VARCHAR(50),
    usuarioId VARCHAR(50),
    dataLog DATETIME,
    Metodo VARCHAR(50)
);

CREATE TABLE prePedidoFidelize (
    id INT,
    pedidoId INT,
    client_identification VARCHAR(50),
    wholesaler VARCHAR(50),
    client_code VARCHAR(50),
    commercial_condition VARCHAR(50),
    status VARCHAR(50),
    total_products INT,
    Metodo VARCHAR(50),
    DataCriacao DATETIME
);

CREATE TABLE configClienteMerck (
    itemId VARCHAR(20),
    estabelecimentoId VARCHAR(10),
    clienteId INT
);

CREATE TABLE produtoMerck (
    ItemId VARCHAR(20)
);

CREATE TABLE tipoCarga (
    tipoCargaId VARCHAR(2),
    tipoCargaDescricao VARCHAR(50)
);

CREATE TABLE prazoEntrega (
    ufOrigem VARCHAR(2),
    ufDestino VARCHAR(2),
    cidadeDestino VARCHAR(100),
    unidadeNegocioId VARCHAR(10),
    tipoCargaId VARCHAR(2),
    consignado BIT,
    clienteId INT,
    prazoDias INT
);

CREATE TABLE feriado (
    dataFeriado DATETIME,
    descricao VARCHAR(100),
    ufId VARCHAR(2),
    cidade VARCHAR(100)
);

INSERT INTO tipoCarga (tipoCargaId, tipoCargaDescricao) VALUES ('SE', 'Seco');
INSERT INTO tipoCarga (tipoCargaId, tipoCargaDescricao) VALUES ('RE', 'Refrigerado');
INSERT INTO tipoCarga (tipoCargaId, tipoCargaDescricao) VALUES ('PR', 'Perigoso');
