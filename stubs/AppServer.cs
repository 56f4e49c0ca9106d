// Stand-in for AppServerLibrary, the client of the ERP's AppServer. The ERP and its programs are not
// rebuilt: appServerURL names a folder, each program is a subfolder, and the answer to a call is the
// file named after its input values, in the order they were created, joined by "_"
// (e.g. <appServerURL>/<program>/01_123_000000042.xml). A temp-table output reads that file with
// DataTable.ReadXml (written with its schema); any other output takes its text.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace AppServerLibrary
{
    public enum AppServerParameterDataType
    {
        aspdCharacter,
        aspdInteger,
        aspdLogical,
        aspdTTYpe
    }

    public enum AppServerParameterType
    {
        asptInput,
        asptOutput
    }

    public class AppServerParameter
    {
        public string name { get; internal set; }
        public AppServerParameterDataType dataType { get; internal set; }
        public AppServerParameterType type { get; internal set; }
        public string asString { get; set; }
        public int asInt
        {
            set { asString = value.ToString(); }
        }
        public DataTable asDataTable { get; set; }
    }

    public class AppServerParameterCollection
    {
        internal readonly List<AppServerParameter> Itens = new List<AppServerParameter>();

        public AppServerParameter createParameter(string name, AppServerParameterDataType dataType, AppServerParameterType type)
        {
            var parametro = new AppServerParameter() { name = name, dataType = dataType, type = type };
            Itens.Add(parametro);
            return parametro;
        }

        public AppServerParameter this[string name]
        {
            get { return Itens.FirstOrDefault(p => p.name == name); }
        }
    }

    public class AppServer
    {
        public string appServerName { get; set; }
        public string appServerURL { get; set; }
        public int operationMode { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
        public string message { get; private set; }
        public bool opened { get; private set; }

        public bool connect()
        {
            opened = !string.IsNullOrEmpty(appServerURL) && Directory.Exists(appServerURL);
            message = opened ? "" : "AppServer não encontrado: " + appServerURL;
            return opened;
        }

        public bool execute(string program, AppServerParameterCollection parameters)
        {
            string pasta = Path.Combine(appServerURL, program ?? "");
            if (string.IsNullOrEmpty(program) || !Directory.Exists(pasta))
            {
                message = "Programa não encontrado: " + program;
                return false;
            }
            string nome = string.Join("_", parameters.Itens.Where(p => p.type == AppServerParameterType.asptInput).Select(p => p.asString));
            string arquivo = Path.Combine(pasta, nome + ".xml");
            foreach (var saida in parameters.Itens.Where(p => p.type == AppServerParameterType.asptOutput))
            {
                if (saida.dataType == AppServerParameterDataType.aspdTTYpe)
                {
                    saida.asDataTable = new DataTable();
                    if (File.Exists(arquivo)) saida.asDataTable.ReadXml(arquivo);
                }
                else
                {
                    saida.asString = File.Exists(arquivo) ? File.ReadAllText(arquivo) : null;
                }
            }
            message = "";
            return true;
        }

        public void disconnect()
        {
            opened = false;
        }
    }
}
