/*
 * Maintains an order's payment conditions and copies them into history tables. Every method runs
 * on the caller's SqlCommand, so the writes share whatever connection and transaction it carries.
 * The history copies use INSERT ... SELECT from the live rows keyed by pedidoId and stamp each
 * copy with pedidoIdHistorico. A copy must therefore run before Deletar to keep the special
 * conditions.
 */
using System;
using System.Data.SqlClient;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class CondicaoPagamentoEspecial
    {
        public int pedidoId { get; set; }
        public int pedidoIdHistorico { get; set; }
        public int condicaoEspecialSeq { get; set; }

        /// <summary>
        /// Removes every special condition of the order.
        /// </summary>
        public void Deletar(SqlCommand _comm)
        {
            // Removes all sequences of the order at once; an order with no rows is left as is.
            Executar(_comm, "DELETE FROM condicaoPagamentoEspecial WHERE pedidoId = @pedidoId", "@pedidoId", pedidoId);
        }

        /// <summary>
        /// The order's highest sequence, 0 when it has none.
        /// </summary>
        public int getMaxCondicaoEspecialSeqPorPedido(SqlCommand _comm)
        {
            // COALESCE gives 0 for an order without rows. With sequences 1 and 2 stored it returns
            // 2, so the caller adds 1 for the next sequence.
            return Convert.ToInt32(Escalar(_comm, "SELECT COALESCE(MAX(condicaoEspecialSeq), 0) FROM condicaoPagamentoEspecial WHERE pedidoId = @pedidoId", "@pedidoId", pedidoId));
        }

        public void Incluir(SqlCommand _comm)
        {
            // Only pedidoId and condicaoEspecialSeq are written; pedidoIdHistorico stays out of
            // this table.
            Utility.Utility.Incluir(_comm, "condicaoPagamentoEspecial", this, new[] { "pedidoId", "condicaoEspecialSeq" });
        }

        /// <summary>
        /// Copies the order's special conditions to the history under pedidoIdHistorico.
        /// </summary>
        public void IncluirHistorico(SqlCommand _comm)
        {
            // One history row is written per live row of the order; none stored means nothing is
            // inserted.
            Executar(_comm, "INSERT INTO condicaoPagamentoEspecialHistorico (pedidoIdHistorico, pedidoId, condicaoEspecialSeq) "
                + "SELECT @pedidoIdHistorico, pedidoId, condicaoEspecialSeq FROM condicaoPagamentoEspecial WHERE pedidoId = @pedidoId",
                "@pedidoIdHistorico", pedidoIdHistorico, "@pedidoId", pedidoId);
        }
    }

    public class CondicaoPagamentoCartao
    {
        public int pedidoId { get; set; }
        public int pedidoIdHistorico { get; set; }
        public int formaPgtoCartaoSeq { get; set; }

        /// <summary>
        /// Copies the order's card payments to the history; formaPgtoCartaoSeq 0 copies them all.
        /// </summary>
        public void IncluirHistorico(SqlCommand _comm)
        {
            // With formaPgtoCartaoSeq 3 only sequence 3 is copied; with 0 the first test is true
            // for every row of the order.
            Executar(_comm, "INSERT INTO condicaoPagamentoCartaoHistorico (pedidoIdHistorico, pedidoId, formaPgtoCartaoSeq) "
                + "SELECT @pedidoIdHistorico, pedidoId, formaPgtoCartaoSeq FROM condicaoPagamentoCartao WHERE pedidoId = @pedidoId "
                + "AND (@formaPgtoCartaoSeq = 0 OR formaPgtoCartaoSeq = @formaPgtoCartaoSeq)",
                "@pedidoIdHistorico", pedidoIdHistorico, "@pedidoId", pedidoId, "@formaPgtoCartaoSeq", formaPgtoCartaoSeq);
        }
    }

    public class CondicaoPagamentoDeposito
    {
        public int pedidoId { get; set; }
        public int pedidoIdHistorico { get; set; }

        /// <summary>
        /// Copies the order's deposit payments to the history.
        /// </summary>
        public void IncluirHistorico(SqlCommand _comm)
        {
            Executar(_comm, "INSERT INTO condicaoPagamentoDepositoHistorico (pedidoIdHistorico, pedidoId) "
                + "SELECT @pedidoIdHistorico, pedidoId FROM condicaoPagamentoDeposito WHERE pedidoId = @pedidoId",
                "@pedidoIdHistorico", pedidoIdHistorico, "@pedidoId", pedidoId);
        }
    }
}
