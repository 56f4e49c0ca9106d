// Stand-in for the carrier services TNIX (delivery status, JSON over GET) and Comprovei (proof of
// delivery, SOAP 1.1 with Basic authorization). One HttpListener on 127.0.0.1 at a free port, started
// in-process by a test or the example, answers from what it is told: TNIX tokens and deliveries,
// Comprovei user, password and occurrences per NF-e key. The settings UrlTnix and UrlComprovei
// point at UrlTnix and UrlComprovei below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Stubs
{
    public class CarrierServices : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";

        private readonly HttpListener listener = new HttpListener();
        private readonly string baseUrl;
        private readonly HashSet<string> tokensTnix = new HashSet<string>();
        private readonly Dictionary<string, string[]> entregasTnix = new Dictionary<string, string[]>();
        private readonly Dictionary<string, List<XElement>> ocorrenciasComprovei = new Dictionary<string, List<XElement>>();

        public string UsuarioComprovei { get; set; }
        public string SenhaComprovei { get; set; }
        public string UrlTnix => baseUrl + "tnix/";
        public string UrlComprovei => baseUrl + "comprovei";

        public CarrierServices()
        {
            var porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/";
            porta.Stop();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(Atender);
        }

        public void AdicionarTokenTnix(string token) => tokensTnix.Add(token);

        public void AdicionarEntregaTnix(string chave, DateTime dataEntrega, string recebedor, string pathFile)
        {
            entregasTnix[chave] = new[] { chave, dataEntrega.ToString("yyyy-MM-ddTHH:mm:ss"), recebedor, pathFile };
        }

        /// <param name="foto">The photo's link; null for an occurrence without a photo.</param>
        public void AdicionarOcorrenciaComprovei(string chave, string codigo, DateTime data, string foto)
        {
            if (!ocorrenciasComprovei.ContainsKey(chave)) ocorrenciasComprovei[chave] = new List<XElement>();
            ocorrenciasComprovei[chave].Add(new XElement("Ocorrencia", Texto("Codigo", codigo), Texto("Data", data.ToString("yyyy-MM-ddTHH:mm:ss")),
                foto == null ? null : new XElement("Fotos", Texto("Foto", foto))));
        }

        private static XElement Texto(string nome, string valor) => new XElement(nome, new XAttribute(Xsi + "type", "xsd:string"), valor);

        private async Task Atender()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                int status = 200;
                string corpo;
                string caminho = contexto.Request.Url.AbsolutePath;
                if (caminho.StartsWith("/tnix/"))
                {
                    string[] partes = caminho.Substring(6).Split('/');
                    corpo = Tnix(partes[0], partes.Length > 1 ? Uri.UnescapeDataString(partes[1]) : "", ref status);
                }
                else
                {
                    string envio = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    corpo = Comprovei(contexto.Request.Headers["Authorization"], envio, ref status);
                    contexto.Response.ContentType = "text/xml; charset=utf-8";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(corpo);
                contexto.Response.StatusCode = status;
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        // Every reply, 200 or 401, is {"Status":..,"Mensagem":..,"tnix":{..}}.
        private string Tnix(string token, string chave, ref int status)
        {
            string tnix;
            if (!tokensTnix.Contains(token))
            {
                status = 401;
                tnix = "{\"status\":null,\"descricao\":\"Token inválido\"}";
            }
            else if (!entregasTnix.TryGetValue(chave, out string[] e))
                tnix = "{\"status\":\"0\",\"descricao\":\"Não entregue\"}";
            else
                tnix = "{\"status\":\"1\",\"descricao\":\"Entregue\",\"statusOcorrenciaResposta\":{\"chave\":" + Json(e[0]) + ",\"DataEntrega\":" + Json(e[1])
                    + ",\"Recebedor\":" + Json(e[2]) + ",\"PathFile\":" + Json(e[3]) + "}}";
            return "{\"Status\":" + Json(status.ToString()) + ",\"Mensagem\":" + Json(status == 200 ? "OK" : "Não autorizado") + ",\"tnix\":" + tnix + "}";
        }

        private static string Json(string valor)
        {
            return valor == null ? "null" : "\"" + valor.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private string Comprovei(string autorizacao, string envio, ref int status)
        {
            string esperado = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UsuarioComprovei + ":" + SenhaComprovei));
            XElement resposta;
            if (autorizacao != esperado)
            {
                status = 401;
                resposta = new XElement(Soap + "Fault", new XElement("faultcode", "SOAP-ENV:Client"), new XElement("faultstring", "Unauthorized"));
            }
            else
            {
                string chave = XDocument.Parse(envio).Root.Element(Soap + "Body").Elements().First(e => e.Name.LocalName == "getDanfeHistory")
                    .Elements().First(e => e.Name.LocalName == "chave").Value;
                resposta = new XElement("getDanfeHistoryResponse");
                if (ocorrenciasComprovei.TryGetValue(chave, out List<XElement> ocorrencias))
                    resposta.Add(Texto("MensagemRetorno", "Consulta realizada com sucesso."), new XElement("Danfe", new XElement("Ocorrencias", ocorrencias)));
                else
                    resposta.Add(Texto("MensagemRetorno", "Chave não encontrada."));
            }
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP-ENV", Soap), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XAttribute(XNamespace.Xmlns + "xsd", Xsd), new XElement(Soap + "Body", resposta));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting);
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
