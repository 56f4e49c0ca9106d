/*
 * Reads the parametrosConfig rows for the parametroKey set on the instance before ListarFiltro is
 * called.
 */
using System.Data;
using static KRAFTSALES.DATAENTITIES.Utility.Utility;

namespace KRAFTSALES.DATAENTITIES.Entidades
{
    public class ParametrosConfig
    {
        public string parametroKey { get; set; }

        public DataTable ListarFiltro()
        {
            return Filtrar("parametrosConfig", "parametroKey", parametroKey);
        }
    }
}
