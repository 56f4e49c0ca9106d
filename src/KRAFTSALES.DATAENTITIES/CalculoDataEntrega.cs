using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class SimulacaoDataEntrega
    {
        public DateTime DataSaida { get; set; }
        public DateTime DataEntrega { get; set; }
        public string InfoFeriados { get; set; }
        public string DadosDoCalculo { get; set; }
        public string RetornoErro { get; set; }
    }

    /// <summary>
    /// Expedition and delivery dates from the lead times (prazoEntrega), counted in business days:
    /// Monday to Friday and no holiday of the place (national, UF or city).
    /// </summary>
    public class CalculoDataEntrega
    {
        private static Dictionary<string, string> dicTipoCarga = new Dictionary<string, string>();
        private DataTable dt_Prazo = new DataTable();
        private DataTable dt_Feriado = new DataTable();
        private List<string> feriadosNoPeriodo = new List<string>();

        public int ClienteId { get; set; }
        public string retorno_erro { get; set; } = "";
        public DateTime DataExpedicaoCalculada { get; set; }
        public DateTime DataEntregaCalculada { get; set; }
        public string infoFeriadosNoPeriodo { get; set; } = "";
        public string ResultadoCalculado { get; set; } = "";

        /// <summary>
        /// Loads the cargo types (SE seco, RE refrigerado, PR perigoso).
        /// </summary>
        public static void Preenche_DicionariosGerais()
        {
            dicTipoCarga = Filtrar("tipoCarga").AsEnumerable().ToDictionary(r => r["tipoCargaId"].ToString(), r => r["tipoCargaDescricao"].ToString());
        }

        /// <summary>
        /// Loads the general lead times (clienteId 0) and the customer's own.
        /// </summary>
        public void Preenche_ListasSimulador()
        {
            dt_Prazo = Consultar(null, "SELECT * FROM prazoEntrega WHERE clienteId = 0 OR clienteId = @clienteId", "@clienteId", ClienteId);
        }

        public void Preenche_dt_Feriado()
        {
            dt_Feriado = Filtrar("feriado");
        }

        public void DefinirDataDeEntrega(DateTime DataPedido, string UfOrigem, string UfDestino, string CidadeDestino, string Unidade, string TipoCarga, bool Consignado)
        {
            int prazoDias = BuscarPrazo(UfOrigem, UfDestino, CidadeDestino, Unidade, TipoCarga, Consignado);
            if (retorno_erro != "") return;
            DataExpedicaoCalculada = ProximoDiaUtil(DataPedido.Date, 1, UfOrigem, "");
            DataEntregaCalculada = SomarDiasUteis(DataExpedicaoCalculada, prazoDias, 1, UfDestino, CidadeDestino);
            Concluir(UfOrigem, UfDestino, CidadeDestino, TipoCarga, prazoDias);
        }

        public void DefinirDataDeSaida(DateTime DataEntrega, string UfOrigem, string UfDestino, string CidadeDestino, string Unidade, string TipoCarga, bool Consignado)
        {
            int prazoDias = BuscarPrazo(UfOrigem, UfDestino, CidadeDestino, Unidade, TipoCarga, Consignado);
            if (retorno_erro != "") return;
            DataEntregaCalculada = ProximoDiaUtil(DataEntrega.Date, 1, UfDestino, CidadeDestino);
            // As forwards, the expedition falls on a business day of the origin: the previous one.
            DataExpedicaoCalculada = ProximoDiaUtil(SomarDiasUteis(DataEntregaCalculada, prazoDias, -1, UfDestino, CidadeDestino), -1, UfOrigem, "");
            Concluir(UfOrigem, UfDestino, CidadeDestino, TipoCarga, prazoDias);
        }

        /// <summary>
        /// The route's lead time in days: the customer's own row wins over the general one, and a
        /// row for the city over the UF-wide one. Sets retorno_erro when there is none.
        /// </summary>
        private int BuscarPrazo(string UfOrigem, string UfDestino, string CidadeDestino, string Unidade, string TipoCarga, bool Consignado)
        {
            retorno_erro = "";
            feriadosNoPeriodo.Clear();
            if (!dicTipoCarga.ContainsKey(TipoCarga))
            {
                retorno_erro = "Tipo de carga " + TipoCarga + " não cadastrado!";
                return 0;
            }
            DataRow prazo = dt_Prazo.AsEnumerable()
                .Where(r => r["ufOrigem"].ToString() == UfOrigem && r["ufDestino"].ToString() == UfDestino && r["unidadeNegocioId"].ToString() == Unidade
                    && r["tipoCargaId"].ToString() == TipoCarga && r.Field<bool>("consignado") == Consignado
                    && (r["cidadeDestino"].ToString() == "" || r["cidadeDestino"].ToString().Equals(CidadeDestino, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(r => r.Field<int>("clienteId") == 0 ? 1 : 0)
                .ThenBy(r => r["cidadeDestino"].ToString() == "" ? 1 : 0)
                .FirstOrDefault();
            if (prazo == null)
            {
                retorno_erro = "Prazo de entrega não cadastrado para a rota " + UfOrigem + " - " + UfDestino + "/" + CidadeDestino
                    + ", unidade " + Unidade + ", carga " + TipoCarga + (Consignado ? ", consignado" : "") + "!";
                return 0;
            }
            return prazo.Field<int>("prazoDias");
        }

        /// <summary>
        /// The holiday of the place on that date (national, of the UF or of the city), or null.
        /// </summary>
        private DataRow Feriado(DateTime data, string uf, string cidade)
        {
            return dt_Feriado.AsEnumerable().FirstOrDefault(r => r.Field<DateTime>("dataFeriado").Date == data
                && (r["ufId"].ToString() == "" || (r["ufId"].ToString() == uf
                    && (r["cidade"].ToString() == "" || r["cidade"].ToString().Equals(cidade, StringComparison.OrdinalIgnoreCase)))));
        }

        /// <summary>
        /// Whether the date is a business day of the place; a skipped holiday is noted.
        /// </summary>
        private bool DiaUtil(DateTime data, string uf, string cidade)
        {
            if (data.DayOfWeek == DayOfWeek.Saturday || data.DayOfWeek == DayOfWeek.Sunday) return false;
            DataRow feriado = Feriado(data, uf, cidade);
            if (feriado == null) return true;
            string linha = data.ToString("dd/MM/yyyy") + " - " + feriado["descricao"];
            if (!feriadosNoPeriodo.Contains(linha)) feriadosNoPeriodo.Add(linha);
            return false;
        }

        /// <summary>
        /// The date itself when it is a business day, else the next one in the direction given.
        /// </summary>
        private DateTime ProximoDiaUtil(DateTime data, int sentido, string uf, string cidade)
        {
            while (!DiaUtil(data, uf, cidade)) data = data.AddDays(sentido);
            return data;
        }

        private DateTime SomarDiasUteis(DateTime data, int dias, int sentido, string uf, string cidade)
        {
            for (int i = 0; i < dias; i++) data = ProximoDiaUtil(data.AddDays(sentido), sentido, uf, cidade);
            return data;
        }

        private void Concluir(string UfOrigem, string UfDestino, string CidadeDestino, string TipoCarga, int prazoDias)
        {
            infoFeriadosNoPeriodo = string.Join(Environment.NewLine, feriadosNoPeriodo);
            ResultadoCalculado = "Rota " + UfOrigem + " - " + UfDestino + "/" + CidadeDestino + ", carga " + TipoCarga + " (" + dicTipoCarga[TipoCarga]
                + "), prazo de " + prazoDias + " dia(s) útil(eis): expedição em " + DataExpedicaoCalculada.ToString("dd/MM/yyyy")
                + " e entrega em " + DataEntregaCalculada.ToString("dd/MM/yyyy") + ".";
        }
    }
}
