/*
 * Queries a backend application server and two outside delivery services about fiscal notes and
 * orders, and also offers generic SOAP and XML helpers. Each backend call follows the same steps:
 * read the connection settings through GetParametroValue, build an AppServerParameterCollection,
 * connect, execute a configured program, read its output parameter, and disconnect in a finally
 * block when the connection is open. The delivery lookups combine the order's tracking log from
 * the backend with ConsultaUrlTnix and IntegraComprovei.getDanfeHistory. CarregaEntregaComprovei
 * turns a positive answer from either service into a synthesized "Documento Entregue" row.
 * ExecutePostSoap, ReturnXMLSoap and Deserializar form a separate toolkit for sending, serializing
 * and parsing XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using AppServerLibrary;
using KRAFTSALES.DATAENTITIES;
using KRAFTSALES.DATAENTITIES.Entidades;
using Newtonsoft.Json;

namespace KraftSalesBusiness
{
    /// <summary>
    /// The class has no fields. Each call builds its own AppServer connection and parameter
    /// collection, so calls share only the stored configuration values read through
    /// GetParametroValue. The methods can therefore be called in any order, and one failed call
    /// leaves nothing behind for the next.
    /// </summary>
    public class IntegracoesExternasBusiness
    {
        /// <summary>
        /// Returns the chNFe value of a note by running the program named by the programaRetXml
        /// parameter, with establishment, series and number as inputs. The value comes from the
        /// first row of the infProt table that DataSet inference builds from the returned XML. When
        /// the output is null or empty, or when the table or its rows are missing, the result is an
        /// empty string. A failed connect or execute, and any exception inside the try, surface as
        /// an Exception whose message starts with the AppServer prefix.
        /// </summary>
        public string RetornoNumeroChaveNfe(string nr_nota_fis, string Serie, string cod_estabel)
        {
            string numeroNota = "";

            string XMLNFE = string.Empty;
            // Created before the try so the finally block can reach it. Disconnect is then called
            // only when the connection was actually opened.
            AppServer appServer = new AppServer();
            try
            {
                //  Conexão com o appserver
                appServer.appServerName = GetParametroValue("appServerName");
                appServer.appServerURL = GetParametroValue("appServerURL");
                // operationMode is stored as text. GetParametroValue returns an empty string for a
                // missing key, and an empty or non-numeric value makes Int32.Parse throw a
                // FormatException. The catch below reports that exception with the AppServer
                // prefix before any connection is attempted.
                appServer.operationMode = Int32.Parse(GetParametroValue("operationMode"));
                appServer.userName = GetParametroValue("userName");
                appServer.password = GetParametroValue("password");
                // Names the backend program to run. RetornoXMLNota and RetornoXMLNotas read the
                // same key, so changing this parameter affects all three note lookups at once.
                string ProgramaRetngloXMLstr = GetParametroValue("programaRetXml");

                AppServerParameterCollection appParams = new AppServerParameterCollection();

                // The three input names and their character type must stay in step with the
                // parameters the backend program declares. The same set is built again in
                // RetornoXMLNota and RetornoXMLNotas.
                appParams.createParameter("cEstab", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = cod_estabel; ;
                appParams.createParameter("cSerie", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = Serie;
                appParams.createParameter("cNota", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = nr_nota_fis;

                appParams.createParameter("lXML", AppServerParameterDataType.aspdLogical, AppServerParameterType.asptOutput);

                // connect uses the settings assigned above. When it returns false there is no
                // session, and the else branch throws with appServer.message as the reason.
                if (appServer.connect())
                {
                    //  Execução do programa ems2
                    if (appServer.execute(ProgramaRetngloXMLstr, appParams))
                    {
                        // The note XML is read as text from the lXML output. A null or empty value
                        // skips all parsing, and the method ends with the empty key it started
                        // with.
                        string xmlTemp = appParams["lXML"].asString;
                        if (!String.IsNullOrEmpty(xmlTemp))
                        {
                            // Every occurrence of the fixed character sequence is removed before
                            // the declaration check and before parsing, so it cannot sit in front
                            // of the XML text when ReadXml reads it.
                            xmlTemp = xmlTemp.Replace("ï»¿", "");

                            if (xmlTemp.Contains("<?xml version='1.0' encoding='UTF-8'?>"))
                            {
                                XMLNFE = xmlTemp;
                            }
                            else
                            {
                                // Prepending a declaration gives the text a proper document start.
                                // DataSet.ReadXml then infers tables from elements that have child
                                // elements or attributes, which is how infProt becomes reachable
                                // as a table by its element name.
                                xmlTemp = "<?xml version='1.0' encoding='UTF-8'?>" + xmlTemp;
                                DataSet ds = new DataSet();
                                // With XmlResolver set to null, the reader does not fetch external
                                // DTDs or entities while ReadXml runs. The document is parsed only
                                // from the string itself.
                                ds.ReadXml(new XmlTextReader(new StringReader(xmlTemp)) { XmlResolver = null });

                                DataTable infProt = ds.Tables["infProt"];
                                if (infProt != null)
                                {
                                    if (infProt.Rows.Count > 0)
                                    {
                                        // Only the first infProt row is read. A document with two
                                        // infProt elements yields the chNFe text of the one that
                                        // comes first. If the table lacks a chNFe column, the
                                        // indexer throws, and the error ends in the catch.
                                        numeroNota = infProt.Rows[0]["chNFe"].ToString();
                                    }
                                }
                                // Returning from inside the try still runs the finally block, so
                                // the connection is closed before the key reaches the caller.
                                return numeroNota;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("AppServer (retorno de XML da Nota) - " + appServer.message);
                    }
                }
                else
                {
                    throw new Exception("AppServer (retorno de XML da Nota) - " + appServer.message);
                }
            }
            catch (Exception ex)
            {
                // Each failure leaves through here as a new Exception that carries the caught
                // message text, with the fixed prefix in front of it. The original exception
                // object is not attached as an inner exception.
                throw new Exception("AppServer (retorno de XML da Nota) - " + ex.Message);
            }
            finally
            {
                // Runs after returns and throws alike. Disconnect is only called while opened
                // reports a live connection, so a failed connect does not lead to a disconnect
                // call.
                if (appServer.opened)
                {
                    appServer.disconnect();
                }
            }
            return numeroNota;
        }
        /// <summary>
        /// Returns the note XML from the same backend program as RetornoNumeroChaveNfe. Text that
        /// already contains the declaration is returned as it is, without being parsed. Text
        /// without the declaration gets one prepended and is returned only when its first infProt
        /// row holds a non-empty chNFe. In every other case, including a null or empty output, the
        /// result is the empty string set at the start. Connection, execution and parsing failures
        /// throw with the AppServer prefix.
        /// </summary>
        public string RetornoXMLNota(string nr_nota_fis, string Serie, string cod_estabel)
        {
            string XMLNFE = string.Empty;

            AppServer appServer = new AppServer();
            try
            {
                //  Conexão com o appserver
                appServer.appServerName = GetParametroValue("appServerName");
                appServer.appServerURL = GetParametroValue("appServerURL");
                appServer.operationMode = Int32.Parse(GetParametroValue("operationMode"));
                appServer.userName = GetParametroValue("userName");
                appServer.password = GetParametroValue("password");
                string ProgramaRetngloXMLstr = GetParametroValue("programaRetXml");

                AppServerParameterCollection appParams = new AppServerParameterCollection();

                appParams.createParameter("cEstab", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = cod_estabel; ;
                appParams.createParameter("cSerie", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = Serie;
                appParams.createParameter("cNota", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = nr_nota_fis;

                appParams.createParameter("lXML", AppServerParameterDataType.aspdLogical, AppServerParameterType.asptOutput);

                if (appServer.connect())
                {
                    //  Execução do programa ems2
                    if (appServer.execute(ProgramaRetngloXMLstr, appParams))
                    {
                        // The same lXML output as in RetornoNumeroChaveNfe. Here the text itself
                        // is the result, not a value taken from it.
                        string xmlTemp = appParams["lXML"].asString;
                        if (!String.IsNullOrEmpty(xmlTemp))
                        {
                            xmlTemp = xmlTemp.Replace("ï»¿", "");

                            // The check looks for the exact single-quoted declaration text. A
                            // declaration written with double quotes or other attributes does not
                            // match, so that text goes down the parsing branch and gets a second
                            // declaration prepended.
                            if (xmlTemp.Contains("<?xml version='1.0' encoding='UTF-8'?>"))
                            {
                                XMLNFE = xmlTemp;
                            }
                            else
                            {
                                // Used only to decide whether the rebuilt XML is returned. The key
                                // itself is not kept.
                                var numeroNota = "";
                                xmlTemp = "<?xml version='1.0' encoding='UTF-8'?>" + xmlTemp;

                                DataSet ds = new DataSet();
                                ds.ReadXml(new XmlTextReader(new StringReader(xmlTemp)) { XmlResolver = null });

                                DataTable infProt = ds.Tables["infProt"];
                                if (infProt != null)
                                {
                                    if (infProt.Rows.Count > 0)
                                    {
                                        numeroNota = infProt.Rows[0]["chNFe"].ToString();
                                    }
                                }
                                // A parsed document without an infProt row, or with an empty
                                // chNFe, skips this return. It falls through to the final return,
                                // whose value is still the empty string set at the start.
                                if (!string.IsNullOrEmpty(numeroNota))
                                {
                                    return xmlTemp;
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("AppServer (retorno de XML da Nota) - " + appServer.message);
                    }
                }
                else
                {
                    throw new Exception("AppServer (retorno de XML da Nota) - " + appServer.message);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("AppServer (retorno de XML da Nota) - " + ex.Message);
            }
            finally
            {
                if (appServer.opened)
                {
                    appServer.disconnect();
                }
            }
            return XMLNFE;
        }
        /// <summary>
        /// Status-object form of the note XML lookup. Instead of throwing, each outcome is a
        /// RetornoNota whose Status is "OK" or "ERRO". OK is given only when the first infProt row
        /// has a non-empty chNFe, and its XML then holds the text with a declaration. A null, empty
        /// or keyless output gives "xml da nota não encontrado!". A failed connect or execute, and
        /// any caught exception, give the AppServer prefix followed by the message.
        /// </summary>
        public RetornoNota RetornoXMLNotas(string nr_nota_fis, string Serie, string cod_estabel)
        {
            RetornoNota model = new RetornoNota();
            string XMLNFE = string.Empty;

            AppServer appServer = new AppServer();
            try
            {
                //  Conexão com o appserver
                appServer.appServerName = GetParametroValue("appServerName");
                appServer.appServerURL = GetParametroValue("appServerURL");
                appServer.operationMode = Int32.Parse(GetParametroValue("operationMode"));
                appServer.userName = GetParametroValue("userName");
                appServer.password = GetParametroValue("password");
                string ProgramaRetngloXMLstr = GetParametroValue("programaRetXml");
                var ds = new DataSet();
                DataTable infProt = new DataTable();
                AppServerParameterCollection appParams = new AppServerParameterCollection();

                // Same inputs as the two methods above. The program is read from the same
                // programaRetXml key, so all three methods see identical backend output for a
                // given note.
                appParams.createParameter("cEstab", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = cod_estabel; ;
                appParams.createParameter("cSerie", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = Serie;
                appParams.createParameter("cNota", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = nr_nota_fis;

                appParams.createParameter("lXML", AppServerParameterDataType.aspdLogical, AppServerParameterType.asptOutput);

                if (appServer.connect())
                {
                    //  Execução do programa ems2
                    if (appServer.execute(ProgramaRetngloXMLstr, appParams))
                    {
                        var xmlTemp = appParams["lXML"].asString;


                        // Null and empty are tested separately, before and after the fixed
                        // sequence is removed. A string made only of that sequence passes the null
                        // test, becomes empty, and ends as not found.
                        if (xmlTemp != null)
                        {
                            xmlTemp = xmlTemp.Replace("ï»¿", "");

                            if (!string.IsNullOrEmpty(xmlTemp))
                            {
                                string numeroNota="";

                                // Both branches parse the text and check the key. The only
                                // difference is that text lacking the declaration gets it
                                // prepended first, so the XML in an OK result always starts with
                                // or contains the declaration.
                                if (xmlTemp.Contains("<?xml version='1.0' encoding='UTF-8'?>"))
                                {
                                    XMLNFE = xmlTemp;
                                    ds = new DataSet();
                                    // A parse error in either branch is thrown by ReadXml. The
                                    // catch below turns it into an ERRO result instead of letting
                                    // it reach the caller.
                                    ds.ReadXml(new XmlTextReader(new StringReader(xmlTemp)) { XmlResolver = null });

                                    infProt = ds.Tables["infProt"];
                                    if (infProt != null)
                                    {
                                        if (infProt.Rows.Count > 0)
                                        {
                                            numeroNota = infProt.Rows[0]["chNFe"].ToString();
                                        }
                                    }
                                    // A response whose infProt row has an empty chNFe element
                                    // still parses without error, but it returns ERRO with an
                                    // empty XML rather than the text.
                                    if (!string.IsNullOrEmpty(numeroNota))
                                    {
                                        return new RetornoNota()
                                        {
                                            Status = "OK",
                                            Mensagem = "",
                                            XML = xmlTemp
                                        };
                                    }
                                    return new RetornoNota()
                                    {
                                        Status = "ERRO",
                                        Mensagem = "xml da nota não encontrado!",
                                        XML = ""
                                    };
                                }
                                else
                                {
                                    xmlTemp = "<?xml version='1.0' encoding='UTF-8'?>" + xmlTemp;

                                    ds = new DataSet();
                                    ds.ReadXml(new XmlTextReader(new StringReader(xmlTemp)) { XmlResolver = null });

                                    infProt = ds.Tables["infProt"];
                                    if (infProt != null)
                                    {
                                        if (infProt.Rows.Count > 0)
                                        {
                                            numeroNota = infProt.Rows[0]["chNFe"].ToString();
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(numeroNota))
                                    {
                                        return new RetornoNota()
                                        {
                                            Status = "OK",
                                            Mensagem = "",
                                            XML = xmlTemp
                                        };
                                    }
                                    return new RetornoNota()
                                    {
                                        Status = "ERRO",
                                        Mensagem = "xml da nota não encontrado!",
                                        XML = ""
                                    };
                                }
                            }
                            // Reached when the text became empty after the fixed sequence was
                            // removed.
                            return new RetornoNota()
                            {
                                Status = "ERRO",
                                Mensagem = "xml da nota não encontrado!",
                                XML = ""
                            };
                        }
                        // Reached when lXML came back null.
                        return new RetornoNota()
                        {
                            Status = "ERRO",
                            Mensagem = "xml da nota não encontrado!",
                            XML = ""
                        };
                    }
                    // Reached when execute returns false. The backend's own message is appended to
                    // the fixed prefix so the caller can show the reason.
                    return new RetornoNota()
                    {
                        Status = "ERRO",
                        Mensagem = "AppServer (retorno de XML da Nota) - " + appServer.message,
                        XML = ""
                    };
                }
                // Reached when connect returns false. No program was run, and the finally block
                // skips disconnect because opened is not set.
                return new RetornoNota()
                {
                    Status = "ERRO",
                    Mensagem = "AppServer (retorno de XML da Nota) - " + appServer.message,
                    XML = ""
                };
            }
            catch (Exception ex)
            {
                // Any exception in the try becomes an ERRO result, including a FormatException
                // from an empty operationMode parameter. Callers therefore see failures only
                // through Status and Mensagem.
                return new RetornoNota()
                {
                    Status = "ERRO",
                    Mensagem = "AppServer (retorno de XML da Nota) - " + ex.Message,
                    XML = ""
                };
            }
            finally
            {
                // Runs for every return above, including the early OK and ERRO results built
                // inside the try.
                if (appServer.opened) appServer.disconnect();
            }
        }

        /// <summary>
        /// Returns the tracking log's events, each with the files of its "Canhoto Anexado" events.
        /// If no delivery event is present, one synthesized "Documento Entregue" event from the
        /// carrier services is appended. An empty log gives a model without events.
        /// </summary>
        public RetornoRastreamentoPedido RetornaInfoEntregaPedido(int PedidoId, string estabelecimentoId, string clienteId)
        {
            // Stays empty, and is returned as such, when the log program yields a null table, no
            // rows, or JSON that does not map to a RastreamentoPedido list.
            RetornoRastreamentoPedido model = new RetornoRastreamentoPedido();
            ResponseRastreamentoPedido resultado = new ResponseRastreamentoPedido();
            AppServer appServer = new AppServer();
            DataTable dtRetorno = new DataTable();
            try
            {
                //  Conexão com o appserver
                appServer.appServerName = GetParametroValue("appServerName");
                appServer.appServerURL = GetParametroValue("appServerURL");
                appServer.operationMode = Int32.Parse(GetParametroValue("operationMode"));
                appServer.userName = GetParametroValue("userName");
                appServer.password = GetParametroValue("password");
                // ProgramaLogTnix names the tracking-log program. RetornaInfoEntrega,
                // RetornaInfoEntregaTnix and RetornaTrackPedido read the same key, so they all see
                // the same log.
                string ProgramaLogTnix = GetParametroValue("ProgramaLogTnix");

                AppServerParameterCollection appParams = new AppServerParameterCollection();

                appParams.createParameter("pestabelecimentoID", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = estabelecimentoId;
                // The order number goes in as an integer. The client id below is sent as text
                // padded with zeros to nine characters: a clienteId of "1234" is sent as
                // "000001234". A null clienteId makes PadLeft throw before any connection is made.
                appParams.createParameter("ppedido", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asInt = PedidoId;
                appParams.createParameter("pclienteId", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asString = clienteId.PadLeft(9, '0');
                // ttksLogTnix is declared as a table-typed output and is read back through
                // asDataTable once the program has run.
                appParams.createParameter("ttksLogTnix", AppServerParameterDataType.aspdTTYpe, AppServerParameterType.asptOutput);

                if (appServer.connect())
                {
                    //  Execução do programa ems2
                    if (appServer.execute(ProgramaLogTnix, appParams))
                    {
                        var dt = appParams["ttksLogTnix"].asDataTable;
                        if (dt != null)
                        {
                            if (dt.Rows.Count > 0)
                            {
                                // The table is renamed and wrapped in a named DataSet. Json.NET
                                // serializes a DataSet as an object with one property per table,
                                // so the JSON gets a RastreamentoPedido property that holds an
                                // array of row objects. Both DeserializeObject calls below expect
                                // that shape.
                                DataSet ds = new DataSet();
                                DataSet dataSetJson = new DataSet("dataSet");
                                dataSetJson.Namespace = "NetFrameWork";
                                dt.TableName = "RastreamentoPedido";
                                dataSetJson.Tables.Add(dt);
                                //  Converte objeto para string
                                var JSONString = JsonConvert.SerializeObject(dataSetJson, Newtonsoft.Json.Formatting.None);
                                //  Realiza o deserialize para a classe modelo
                                resultado = JsonConvert.DeserializeObject<ResponseRastreamentoPedido>(JSONString);

                                // The first deserialization into ResponseRastreamentoPedido is
                                // used only to sort events by their evento text. The model
                                // returned to the caller comes from a second, separate
                                // deserialization of the same JSON string.
                                if (resultado != null && resultado.RastreamentoPedido != null)
                                {
                                    // Events are matched by exact, case-sensitive evento text. A
                                    // log row spelled differently falls into none of the four
                                    // lists and takes no part in the lookups or the file list.
                                    List<RastreamentoInfoPedido> listcanhotos = resultado.RastreamentoPedido.Where(x => x.evento == "Canhoto Anexado").ToList();

                                    List<RastreamentoInfoPedido> listchaves = resultado.RastreamentoPedido.Where(x => x.evento == "ChaveAcessoNFe")
                                        .ToList();

                                    // Imported-document events are the first source of keys for
                                    // the outside lookup.
                                    List<RastreamentoInfoPedido> listImportado = resultado.RastreamentoPedido.Where(x => x.evento == "Documento importado").ToList();

                                    // Any "Documento Entregue" event in the log means the backend
                                    // already records the delivery, and no outside service is
                                    // asked.
                                    List<RastreamentoInfoPedido> listentregues = resultado.RastreamentoPedido.Where(x => x.evento == "Documento Entregue").ToList();
                                    // An empty datahorachegada (truck not arrived) is left out, so it stays DateTime.MinValue.
                                    model = JsonConvert.DeserializeObject<RetornoRastreamentoPedido>(JSONString, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                                    // Only when the log lacks a delivery event. A log that already
                                    // has one skips all outside lookups, so no extra entry can
                                    // appear next to it.
                                    if (listentregues.Count == 0)
                                    {
                                        // As in RetornaInfoEntrega: the first key that the carrier
                                        // services resolve adds one synthesized delivery event.
                                        foreach (var evento in listImportado.Concat(listchaves).Concat(listcanhotos).Where(x => !string.IsNullOrEmpty(x.chave)))
                                        {
                                            // Keys are tried in list order: imported documents
                                            // first, then ChaveAcessoNFe events, then Canhoto
                                            // Anexado events, skipping null or empty keys. For
                                            // example, with one imported row whose key gets no
                                            // positive answer and one ChaveAcessoNFe row whose key
                                            // does, two lookups run and the second adds the event.
                                            // An exception from the lookup stops the scan and ends
                                            // the method through the catch.
                                            LogTnix tnixInfo = CarregaEntregaComprovei(evento.pedido, evento.estabelecimentoID, evento.chave);
                                            if (tnixInfo != null)
                                            {
                                                // Copies each LogTnix field into a new list entry.
                                                // The integer pedido is turned into text for the
                                                // entry.
                                                model.RastreamentoPedido.Add(new RastreamentoPedido()
                                                {
                                                    estabelecimentoID = tnixInfo.estabelecimentoId,
                                                    pedido = tnixInfo.pedido.ToString(),
                                                    clienteId = tnixInfo.clienteId,
                                                    cod_evento = tnixInfo.cod_evento,
                                                    evento = tnixInfo.evento,
                                                    pedidoDataHora = tnixInfo.pedidoDataHora,
                                                    usuarioId = tnixInfo.usuarioId,
                                                    tipoPedidoId = tnixInfo.tipoPedidoId,
                                                    pedidoSitIntegracao = tnixInfo.pedidoSitIntegracao,
                                                    pedidoNumeroIntegracao = tnixInfo.pedidoNumeroIntegracao,
                                                    pedidoObservacoes = tnixInfo.pedidoObservacoes,
                                                    ID = tnixInfo.ID,
                                                    chave = tnixInfo.chave,
                                                    cod_stat = tnixInfo.cod_stat,
                                                    dePara = tnixInfo.dePara,
                                                    numeroCT = tnixInfo.numeroCT,
                                                    datahorainclusao = tnixInfo.datahorainclusao,
                                                    datahorachegada = tnixInfo.datahorachegada,
                                                    Latitude = tnixInfo.Latitude,
                                                    Longitude = tnixInfo.Longitude,
                                                    canhoto = tnixInfo.canhoto
                                                });
                                                // Stops after the first synthesized event, so at
                                                // most one is appended even when several keys would
                                                // have given a positive answer.
                                                break;
                                            }
                                        }
                                    }
                                    // Every event carries the files of the "Canhoto Anexado" events.
                                    List<string> canhotos = listcanhotos.Select(x => x.canhoto).ToList();
                                    // All entries, including a synthesized one, share the same
                                    // list instance. A log with no Canhoto Anexado event gives
                                    // each entry an empty list rather than null.
                                    model.RastreamentoPedido.ForEach(x => x.canhotos = canhotos);
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(appServer.message);
                    }
                }
                else
                {
                    throw new Exception(appServer.message);
                }
            }
            catch (Exception ex)
            {
                // A new Exception is raised with only the caught message. The original exception
                // is not attached, so its type and stack trace are not passed to the caller.
                throw new Exception(ex.Message);
            }
            finally
            {
                if (appServer.opened) appServer.disconnect();
            }

            return model;
        }
        /// <summary>
        /// Returns the raw tracking-log table from ProgramaLogTnix. When the table has rows but
        /// none with evento "Documento Entregue", keys from the log are offered to
        /// CarregaEntregaComprovei: first from "Documento importado" rows, then "ChaveAcessoNFe",
        /// then "Canhoto Anexado". The first positive answer is appended as one extra row. A null
        /// output table comes back as null, and an empty one comes back unchanged. Connect and
        /// execute failures throw.
        /// </summary>
        public DataTable RetornaInfoEntrega(int PedidoId, string estabelecimentoId, string clienteId)
        {
            AppServer appServer = new AppServer();
            // This initial empty table is replaced by the program's output, which may be null.
            // That output, with at most one row added, is what every return hands back.
            DataTable dtRetorno = new DataTable();
            try
            {
                //  Conexão com o appserver
                appServer.appServerName = GetParametroValue("appServerName");
                appServer.appServerURL = GetParametroValue("appServerURL");
                appServer.operationMode = Int32.Parse(GetParametroValue("operationMode"));
                appServer.userName = GetParametroValue("userName");
                appServer.password = GetParametroValue("password");
                string ProgramaLogTnix = GetParametroValue("ProgramaLogTnix");

                AppServerParameterCollection appParams = new AppServerParameterCollection();

                appParams.createParameter("pestabelecimentoID", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = estabelecimentoId;
                appParams.createParameter("ppedido", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asInt = PedidoId;
                // Padded to nine characters as in RetornaInfoEntregaPedido, so both methods send
                // the same client value for a given id.
                appParams.createParameter("pclienteId", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asString = clienteId.PadLeft(9, '0');
                appParams.createParameter("ttksLogTnix", AppServerParameterDataType.aspdTTYpe, AppServerParameterType.asptOutput);

                // Guard-clause form of the connect and execute checks used elsewhere. Both
                // failures throw with the backend message, and the catch raises that message
                // again.
                if (!appServer.connect())
                {
                    throw new Exception(appServer.message);
                }

                if (!appServer.execute(ProgramaLogTnix, appParams))
                {
                    throw new Exception(appServer.message);
                }

                dtRetorno = appParams["ttksLogTnix"].asDataTable;

                if (dtRetorno != null && dtRetorno.Rows.Count > 0)
                {
                    dtRetorno.TableName = "RastreamentoPedido";

                    // DataTable.Select with a filter expression returns the rows whose evento
                    // equals the literal. A count of zero starts the manual delivery check in the
                    // region below.
                    int contEntrega = dtRetorno.Select("evento = 'Documento Entregue'").Length;
                    if (contEntrega == 0)
                    {
                        #region Controle para verificar se a nota foi entregue manualmente (atribuindo a entrega caso a nota tenha sido entregue mas não foi atualizado pela TNIX)
                        // Clone copies the schema but no rows, so tblNew accepts rows in the log's
                        // column order. The 21 values passed to Rows.Add below are positional and
                        // must follow that column order exactly, with types each column accepts.
                        DataTable tblNew = dtRetorno.Clone();

                        // Field<T> casts each column value. A null in cod-evento, pedidoDataHora
                        // or pedido makes Field<int> or Field<DateTime> throw
                        // InvalidCastException, which ends the method through the catch. The key
                        // filter runs before the projection, so rows with an empty chave are never
                        // projected.
                        var ifos = dtRetorno.AsEnumerable()
                            .Where(p => p.Field<string>("evento") == "Documento importado" && !string.IsNullOrEmpty(p.Field<string>("chave")))
                            .Select(p => new
                            {
                                codEvento = p.Field<int>("cod-evento"),
                                Evento = p.Field<string>("evento"),
                                pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                                pedido = p.Field<int>("pedido"),
                                canhoto = p.Field<string>("canhoto"),
                                chave = p.Field<string>("chave"),
                                usuarioId = p.Field<string>("usuarioId"),
                                estabelecimentoID = p.Field<string>("estabelecimentoID")

                            }).ToList();

                        // Keys are looked up one at a time in log order. A lookup that throws
                        // stops the whole scan instead of moving on to the next key.
                        if (ifos.Count > 0)
                        {
                            foreach (var info in ifos)
                            {
                                // Passes the establishment stored on the log row, not the
                                // estabelecimentoId argument, so each key is checked under the
                                // establishment it was logged with.
                                LogTnix tnixInfo = CarregaEntregaComprovei(info.pedido, info.estabelecimentoID, info.chave);

                                if (tnixInfo != null)
                                {
                                    tblNew.Rows.Add(
                                        tnixInfo.estabelecimentoId,
                                        tnixInfo.pedido,
                                        tnixInfo.clienteId,
                                        tnixInfo.cod_evento,
                                        tnixInfo.evento,
                                        tnixInfo.pedidoDataHora,
                                        tnixInfo.usuarioId,
                                        tnixInfo.tipoPedidoId,
                                        tnixInfo.pedidoSitIntegracao,
                                        tnixInfo.pedidoNumeroIntegracao,
                                        tnixInfo.pedidoObservacoes,
                                        tnixInfo.ID,
                                        tnixInfo.chave,
                                        tnixInfo.cod_stat,
                                        tnixInfo.dePara,
                                        tnixInfo.numeroCT,
                                        tnixInfo.datahorainclusao,
                                        tnixInfo.datahorachegada,
                                        tnixInfo.Latitude,
                                        tnixInfo.Longitude,
                                        tnixInfo.canhoto
                                    );

                                    // ImportRow copies the synthesized row into the log table. The
                                    // caller gets the original rows plus one "Documento Entregue"
                                    // row at the end, and the method returns immediately after the
                                    // first positive answer.
                                    dtRetorno.ImportRow(tblNew.Rows[0]);
                                    return dtRetorno;
                                }
                            }

                            if (tblNew.Rows.Count > 0)
                            {
                                dtRetorno.ImportRow(tblNew.Rows[0]);
                                return dtRetorno;
                            }
                        }

                        // Reached only when no imported-document key gave a delivery. tblNew is
                        // still empty at this point, so Rows[0] below is again the row just added.
                        var chaves = dtRetorno.AsEnumerable()
                            .Where(p => p.Field<string>("evento") == "ChaveAcessoNFe" && !string.IsNullOrEmpty(p.Field<string>("chave")))
                            .Select(p => new
                            {
                                codEvento = p.Field<int>("cod-evento"),
                                Evento = p.Field<string>("evento"),
                                pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                                pedido = p.Field<int>("pedido"),
                                canhoto = p.Field<string>("canhoto"),
                                chave = p.Field<string>("chave"),
                                usuarioId = p.Field<string>("usuarioId"),
                                estabelecimentoID = p.Field<string>("estabelecimentoID")
                            }).ToList();

                        if (chaves.Count > 0)
                        {
                            foreach (var chave in chaves)
                            {
                                // Same lookup as for imported documents, with the row's own
                                // establishment and key.
                                LogTnix tnixInfo = CarregaEntregaComprovei(chave.pedido, chave.estabelecimentoID, chave.chave);

                                if (tnixInfo != null)
                                {

                                    tblNew.Rows.Add(
                                    tnixInfo.estabelecimentoId,
                                    tnixInfo.pedido,
                                    tnixInfo.clienteId,
                                    tnixInfo.cod_evento,
                                    tnixInfo.evento,
                                    tnixInfo.pedidoDataHora,
                                    tnixInfo.usuarioId,
                                    tnixInfo.tipoPedidoId,
                                    tnixInfo.pedidoSitIntegracao,
                                    tnixInfo.pedidoNumeroIntegracao,
                                    tnixInfo.pedidoObservacoes,
                                    tnixInfo.ID,
                                    tnixInfo.chave,
                                    tnixInfo.cod_stat,
                                    tnixInfo.dePara,
                                    tnixInfo.numeroCT,
                                    tnixInfo.datahorainclusao,
                                    tnixInfo.datahorachegada,
                                    tnixInfo.Latitude,
                                    tnixInfo.Longitude,
                                    tnixInfo.canhoto
                                    );

                                    dtRetorno.ImportRow(tblNew.Rows[0]);
                                    return dtRetorno;
                                }
                            }

                            if (tblNew.Rows.Count > 0)
                            {
                                dtRetorno.ImportRow(tblNew.Rows[0]);
                                return dtRetorno;
                            }
                        }

                        // Last source of keys. When none of the three lists yields a delivery, the
                        // log is returned unchanged, without a delivery row.
                        var canhotos = dtRetorno.AsEnumerable()
                        .Where(p => p.Field<string>("evento") == "Canhoto Anexado" && !string.IsNullOrEmpty(p.Field<string>("chave")))
                        .Select(p => new
                        {
                            codEvento = p.Field<int>("cod-evento"),
                            Evento = p.Field<string>("evento"),
                            pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                            pedido = p.Field<int>("pedido"),
                            canhoto = p.Field<string>("canhoto"),
                            chave = p.Field<string>("chave"),
                            usuarioId = p.Field<string>("usuarioId"),
                            estabelecimentoID = p.Field<string>("estabelecimentoID")
                        }).ToList();

                        if (canhotos.Count > 0)
                        {
                            foreach (var canhoto in canhotos)
                            {
                                LogTnix tnixInfo = CarregaEntregaComprovei(canhoto.pedido, canhoto.estabelecimentoID, canhoto.chave);

                                if (tnixInfo != null)
                                {
                                    tblNew.Rows.Add(
                                    tnixInfo.estabelecimentoId,
                                    tnixInfo.pedido,
                                    tnixInfo.clienteId,
                                    tnixInfo.cod_evento,
                                    tnixInfo.evento,
                                    tnixInfo.pedidoDataHora,
                                    tnixInfo.usuarioId,
                                    tnixInfo.tipoPedidoId,
                                    tnixInfo.pedidoSitIntegracao,
                                    tnixInfo.pedidoNumeroIntegracao,
                                    tnixInfo.pedidoObservacoes,
                                    tnixInfo.ID,
                                    tnixInfo.chave,
                                    tnixInfo.cod_stat,
                                    tnixInfo.dePara,
                                    tnixInfo.numeroCT,
                                    tnixInfo.datahorainclusao,
                                    tnixInfo.datahorachegada,
                                    tnixInfo.Latitude,
                                    tnixInfo.Longitude,
                                    tnixInfo.canhoto
                                    );
                                    dtRetorno.ImportRow(tblNew.Rows[0]);
                                    return dtRetorno;
                                }
                            }

                            if (tblNew.Rows.Count > 0)
                            {
                                dtRetorno.ImportRow(tblNew.Rows[0]);
                                return dtRetorno;
                            }
                        }
                        #endregion

                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (appServer.opened) appServer.disconnect();
            }
            // Covers the unchanged log, a log that already had a delivery event, an empty table
            // and a null output alike.
            return dtRetorno;
        }

        /// <summary>
        /// Builds a synthesized "Documento Entregue" LogTnix for a note key, or returns null when
        /// neither outside source confirms delivery. ConsultaUrlTnix is asked first: a non-null
        /// status other than "0" is accepted, and the date, receiver, key and file come from its
        /// statusOcorrenciaResposta. Otherwise getDanfeHistory is asked, and the first occurrence
        /// coded "0" or "00x" that carries photos supplies the date and file. Fields neither source
        /// provides are set to zero, empty text or DateTime.MinValue.
        /// </summary>
        public LogTnix CarregaEntregaComprovei(int Pedido, string EstabelecimentoId, string Chave)
        {
            LogTnix Entregue = null;
            try
            {
                RetornoTnixBusiness retorno = ConsultaUrlTnix(EstabelecimentoId, Chave);

                // A status of "0" or a missing status means this source gave no delivery, and
                // control falls through to the second source. For example, status "1" returns
                // here, while status "0" does not.
                if (retorno != null && retorno.tnix != null && retorno.tnix.status != null && !retorno.tnix.status.Equals("0"))
                {
                    // DataEntrega is parsed with DateTime.Parse under the current culture. An
                    // empty value becomes DateTime.MinValue on this path, whereas the second
                    // source below falls back to DateTime.Now. The event uses the Pedido and
                    // EstabelecimentoId arguments, not values from the response.
                    Entregue = new LogTnix()
                    {
                        estabelecimentoId = EstabelecimentoId,
                        pedido = Pedido,
                        clienteId = 0,
                        cod_evento = 0,
                        evento = "Documento Entregue",
                        pedidoDataHora = !string.IsNullOrEmpty(retorno.tnix.statusOcorrenciaResposta.DataEntrega) ? DateTime.Parse(retorno.tnix.statusOcorrenciaResposta.DataEntrega) : DateTime.MinValue,
                        usuarioId = retorno.tnix.statusOcorrenciaResposta.Recebedor,
                        tipoPedidoId = "",
                        pedidoSitIntegracao = "",
                        pedidoNumeroIntegracao = "",
                        pedidoObservacoes = "",
                        ID = "",
                        chave = retorno.tnix.statusOcorrenciaResposta.chave,
                        cod_stat = 0,
                        dePara = "",
                        numeroCT = "",
                        datahorainclusao = DateTime.MinValue,
                        datahorachegada = DateTime.MinValue,
                        Latitude = "",
                        Longitude = "",
                        canhoto = retorno.tnix.statusOcorrenciaResposta.PathFile
                    };
                    return Entregue;
                }

                // A new client is created for each call. Its response is used only when Danfe,
                // Ocorrencias and Ocorrencia are all present and MensagemRetorno is not the fixed
                // "Chave não encontrada." text.
                var responseGetDanfeHistory = new IntegracaoComprovei.IntegraComprovei().getDanfeHistory(Chave);
                if (responseGetDanfeHistory != null)
                {
                    if (responseGetDanfeHistory.Danfe != null && responseGetDanfeHistory.Danfe.Ocorrencias != null && !responseGetDanfeHistory.MensagemRetorno.Equals("Chave não encontrada.") && responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia != null)
                    {
                        // FirstOrDefault searches in response order. An occurrence coded "0"
                        // without photos is passed over in favour of a later "00x" one that has
                        // them. On this path usuarioId is left unset and chave is the Chave
                        // argument.
                        var danfeResponse = responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia.FirstOrDefault(x => (x.Codigo.Text.Equals("0") || x.Codigo.Text.Equals("00x")) && x.Fotos != null && x.Fotos.Foto != null);
                        if (danfeResponse != null)
                        {
                            Entregue = new LogTnix()
                            {
                                estabelecimentoId = EstabelecimentoId,
                                pedido = Pedido,
                                clienteId = 0,
                                cod_evento = 0,
                                evento = "Documento Entregue",
                                pedidoDataHora = !string.IsNullOrEmpty(danfeResponse.Data.Text.ToString()) ? DateTime.Parse(danfeResponse.Data.Text.ToString()) : DateTime.Now,
                                tipoPedidoId = "",
                                pedidoSitIntegracao = "",
                                pedidoNumeroIntegracao = "",
                                pedidoObservacoes = "",
                                ID = "",
                                chave = Chave,
                                cod_stat = 0,
                                dePara = "",
                                numeroCT = "",
                                datahorainclusao = DateTime.MinValue,
                                datahorachegada = DateTime.MinValue,
                                Latitude = "",
                                Longitude = "",
                                canhoto = danfeResponse.Fotos.Foto != null ? danfeResponse.Fotos.Foto.Text : string.Empty
                            };

                            return Entregue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows the caught exception object, so errors from either service reach the
                // caller. RetornaInfoEntrega and RetornaInfoEntregaPedido do not catch it around
                // their loops.
                throw ex;
            }
            // Reached with null when neither source produced a delivery. Callers treat null as
            // "try the next key".
            return Entregue;
        }

        /// <summary>
        /// Answers whether and when an order was delivered, as one RetornoInfoEntrega. The program
        /// named by programaEntrega is tried first, and a row there answers directly. With no row,
        /// the tracking log is searched in order: a "Canhoto Anexado" event, then keys of
        /// "Documento importado" events, then keys of "Documento Entregue" events, then the Danfe
        /// argument. Each key is checked with ConsultaUrlTnix, and when that reports status "0", or
        /// neither a status nor a statusOcorrenciaResposta, with getDanfeHistory.
        /// </summary>
        public RetornoInfoEntrega RetornaInfoEntregaTnix(int PedidoId, string estabelecimentoId, string clienteId, string Danfe = "")
        {
            // Returned unchanged on paths that find nothing and do not build an explicit result,
            // such as a null output table. Its fields then hold whatever a new RetornoInfoEntrega
            // holds. The catch below fills Status and Mensagem on this same object.
            RetornoInfoEntrega Model = new RetornoInfoEntrega();
            AppServer appServer = new AppServer();
            try
            {
                //  Conexão com o appserver
                appServer.appServerName = GetParametroValue("appServerName");
                appServer.appServerURL = GetParametroValue("appServerURL");
                appServer.operationMode = Int32.Parse(GetParametroValue("operationMode"));
                appServer.userName = GetParametroValue("userName");
                appServer.password = GetParametroValue("password");
                string ProgramaRetngloXMLstr = GetParametroValue("programaEntrega");
                string ProgramaLogTnix = GetParametroValue("ProgramaLogTnix");
                AppServerParameterCollection appParams = new AppServerParameterCollection();

                // The first program's parameter names are hyphenated, and its client id is sent
                // unpadded. This differs from the pclienteId of the log program below, which is
                // padded to nine characters.
                appParams.createParameter("p-estabelecimentoID", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = estabelecimentoId;
                appParams.createParameter("p-clienteId", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asString = clienteId;
                appParams.createParameter("p-pedido", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asString = PedidoId.ToString();
                appParams.createParameter("tt-TNIX", AppServerParameterDataType.aspdTTYpe, AppServerParameterType.asptOutput);

                if (appServer.connect())
                {
                    //  Execução do programa ems2
                    if (appServer.execute(ProgramaRetngloXMLstr, appParams))
                    {
                        // A null table skips both programs' results and leads to the initial Model
                        // being returned.
                        var dt = appParams["tt-TNIX"].asDataTable;
                        if (dt != null)
                        {
                            if (dt.Rows.Count > 0)
                            {
                                Model = new RetornoInfoEntrega();
                                // Only the first row is read. An empty pedidoDataHora falls back
                                // to DateTime.Now, and a non-empty one is parsed under the current
                                // culture; a parse failure ends in the outer catch.
                                Model.pedidoDataHora = !string.IsNullOrEmpty(dt.Rows[0]["pedidoDataHora"].ToString()) ? DateTime.Parse(dt.Rows[0]["pedidoDataHora"].ToString()) : DateTime.Now;
                                Model.usuarioId = dt.Rows[0]["usuarioId"].ToString();
                                Model.CodEvento = dt.Rows[0]["cod-evento"].ToString();
                                Model.Evento = dt.Rows[0]["evento"].ToString();
                                Model.Status = "OK";
                                Model.Mensagem = "";

                            }
                            else
                            {
                                // A fresh collection is needed because the log program takes
                                // differently named parameters. The same open connection is reused
                                // for this second execute, so no second connect happens.
                                appParams = new AppServerParameterCollection();

                                appParams.createParameter("pestabelecimentoID", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = estabelecimentoId;
                                appParams.createParameter("ppedido", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asInt = PedidoId;
                                appParams.createParameter("pclienteId", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asString = clienteId.PadLeft(9, '0');
                                appParams.createParameter("ttksLogTnix", AppServerParameterDataType.aspdTTYpe, AppServerParameterType.asptOutput);

                                if (appServer.execute(ProgramaLogTnix, appParams))
                                {

                                    var dtTnix = appParams["ttksLogTnix"].asDataTable;
                                    if (dtTnix != null)
                                    {
                                        if (dtTnix.Rows.Count > 0)
                                        {
                                            // These two lists drive the first two tiers: Canhoto
                                            // Anexado events, and Documento importado events whose
                                            // keys are then looked up. Neither filter requires a
                                            // non-empty key here, unlike the filters in
                                            // RetornaInfoEntrega.
                                            var Tanhotos = dtTnix.AsEnumerable()
                                            .Where(p => p.Field<string>("evento") == "Canhoto Anexado")
                                            .Select(p => new
                                            {
                                                codEvento = p.Field<int>("cod-evento"),
                                                Evento = p.Field<string>("evento"),
                                                pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                                                pedido = p.Field<int>("pedido"),
                                                canhoto = p.Field<string>("canhoto"),
                                                chave = p.Field<string>("chave"),
                                                usuarioId = p.Field<string>("usuarioId")
                                            }).ToList();
                                            var eventos = dtTnix.AsEnumerable()
                                                .Where(p => p.Field<string>("evento") == "Documento importado")
                                                .Select(p => new
                                                {
                                                    codEvento = p.Field<int>("cod-evento"),
                                                    Evento = p.Field<string>("evento"),
                                                    pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                                                    pedido = p.Field<int>("pedido"),
                                                    canhoto = p.Field<string>("canhoto"),
                                                    chave = p.Field<string>("chave"),
                                                    usuarioId = p.Field<string>("usuarioId")
                                                }).ToList();

                                            // The first Canhoto Anexado event answers on its own,
                                            // without any outside lookup. Its date, code and
                                            // evento text come from the log row, and a blank
                                            // usuarioId becomes "recebedorNaoinformado".
                                            if (Tanhotos.Count > 0)
                                            {
                                                Model = new RetornoInfoEntrega();
                                                Model.pedidoDataHora = Tanhotos[0].pedidoDataHora;
                                                Model.usuarioId = !string.IsNullOrEmpty(Tanhotos[0].usuarioId) ? Tanhotos[0].usuarioId : "recebedorNaoinformado";
                                                Model.CodEvento = Tanhotos[0].codEvento.ToString();
                                                Model.Evento = Tanhotos[0].Evento;
                                                Model.Status = "OK";
                                                Model.Mensagem = "";
                                                return Model;
                                            }
                                            else if (eventos.Count > 0)
                                            {
                                                var jaEncontrouEntrega = false;
                                                foreach (var evento in eventos)
                                                {
                                                    // ConsultaUrlTnix receives the estabelecimentoId
                                                    // argument, not the establishment of the event row.
                                                    // Any exception it throws is not caught inside the
                                                    // loop, so it ends in the outer catch with Status
                                                    // ERRO.
                                                    var retorno = ConsultaUrlTnix(estabelecimentoId, evento.chave);

                                                    if (retorno != null)
                                                    {
                                                        if (retorno.tnix != null)
                                                        {
                                                            if (retorno.tnix.status != null)
                                                            {
                                                                // Any non-null status other than "0" counts as
                                                                // delivered. CodEvento and Evento come back empty,
                                                                // and the date and receiver come from
                                                                // statusOcorrenciaResposta, with DateTime.Now when
                                                                // DataEntrega is empty.
                                                                if (!retorno.tnix.status.Equals("0"))
                                                                {
                                                                    jaEncontrouEntrega = true;
                                                                    return new RetornoInfoEntrega()
                                                                    {
                                                                        Status = "OK",
                                                                        Mensagem = "",
                                                                        CodEvento = "",
                                                                        Evento = "",
                                                                        pedidoDataHora = !string.IsNullOrEmpty(retorno.tnix.statusOcorrenciaResposta.DataEntrega) ? DateTime.Parse(retorno.tnix.statusOcorrenciaResposta.DataEntrega) : DateTime.Now,
                                                                        usuarioId = retorno.tnix.statusOcorrenciaResposta.Recebedor
                                                                    };
                                                                }
                                                                else
                                                                {
                                                                    // The inner try covers only the getDanfeHistory
                                                                    // path. Any failure there, including a parse error
                                                                    // in the occurrence date, returns "Data de entrega
                                                                    // não encontrada!" for this order without trying
                                                                    // later keys.
                                                                    try
                                                                    {
                                                                        var integraComprovei = new IntegracaoComprovei.IntegraComprovei();

                                                                        var responseGetDanfeHistory = integraComprovei.getDanfeHistory(evento.chave);
                                                                        if (responseGetDanfeHistory != null)
                                                                        {
                                                                            if (responseGetDanfeHistory.Danfe != null)
                                                                            {
                                                                                if (responseGetDanfeHistory.Danfe.Ocorrencias != null)
                                                                                {
                                                                                    if (!responseGetDanfeHistory.MensagemRetorno.Equals("Chave não encontrada.") &&
                                                                                        responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia != null)
                                                                                    {
                                                                                        // Only occurrences coded "0" or "00x" count. The
                                                                                        // first of them with a Fotos element answers, with
                                                                                        // linkDoArquivo taken from Foto when present. When
                                                                                        // none qualifies, the foreach moves on to the next
                                                                                        // imported key.
                                                                                        var lstOcorrencias = responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia.Where(x => x.Codigo.Text.Equals("0") || x.Codigo.Text.Equals("00x")).ToList();
                                                                                        if (lstOcorrencias != null)
                                                                                        {
                                                                                            if (lstOcorrencias.Count > 0)
                                                                                            {
                                                                                                for (int d = 0; d < lstOcorrencias.Count; d++)
                                                                                                {
                                                                                                    if (lstOcorrencias[d].Fotos != null)
                                                                                                    {
                                                                                                        return new RetornoInfoEntrega()
                                                                                                        {
                                                                                                            Status = "OK",
                                                                                                            Mensagem = "",
                                                                                                            CodEvento = "",
                                                                                                            Evento = "",
                                                                                                            linkDoArquivo = lstOcorrencias[d].Fotos.Foto != null ? lstOcorrencias[d].Fotos.Foto.Text : string.Empty,
                                                                                                            pedidoDataHora = !string.IsNullOrEmpty(lstOcorrencias[d].Data.Text.ToString()) ? DateTime.Parse(lstOcorrencias[d].Data.Text.ToString()) : DateTime.Now,
                                                                                                            usuarioId = "recebedorNaoinformado"
                                                                                                        };
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // A null response from getDanfeHistory returns this
                                                                            // error at once, ending the scan even when later
                                                                            // keys remain.
                                                                            return new RetornoInfoEntrega()
                                                                            {
                                                                                Status = "ERRO",
                                                                                Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                            };
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        return new RetornoInfoEntrega()
                                                                        {
                                                                            Status = "ERRO",
                                                                            Mensagem = "Data de entrega não encontrada!"
                                                                        };
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // With no status but a statusOcorrenciaResposta
                                                                // present, the response is also accepted as a
                                                                // delivery, with the same date and receiver rules as
                                                                // above.
                                                                if (retorno.tnix.statusOcorrenciaResposta != null)
                                                                {
                                                                    jaEncontrouEntrega = true;
                                                                    return new RetornoInfoEntrega()
                                                                    {
                                                                        Status = "OK",
                                                                        Mensagem = "",
                                                                        CodEvento = "",
                                                                        Evento = "",
                                                                        pedidoDataHora = !string.IsNullOrEmpty(retorno.tnix.statusOcorrenciaResposta.DataEntrega) ? DateTime.Parse(retorno.tnix.statusOcorrenciaResposta.DataEntrega) : DateTime.Now,
                                                                        usuarioId = retorno.tnix.statusOcorrenciaResposta.Recebedor
                                                                    };
                                                                }
                                                                else
                                                                {
                                                                    try
                                                                    {
                                                                        var integraComprovei = new IntegracaoComprovei.IntegraComprovei();

                                                                        var responseGetDanfeHistory = integraComprovei.getDanfeHistory(evento.chave);
                                                                        if (responseGetDanfeHistory != null)
                                                                        {
                                                                            if (responseGetDanfeHistory.Danfe != null)
                                                                            {
                                                                                if (responseGetDanfeHistory.Danfe.Ocorrencias != null)
                                                                                {
                                                                                    if (!responseGetDanfeHistory.MensagemRetorno.Equals("Chave não encontrada.") &&
                                                                                        responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia != null)
                                                                                    {
                                                                                        var lstOcorrencias = responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia.Where(x => x.Codigo.Text.Equals("0") || x.Codigo.Text.Equals("00x")).ToList();
                                                                                        if (lstOcorrencias != null)
                                                                                        {
                                                                                            if (lstOcorrencias.Count > 0)
                                                                                            {
                                                                                                for (int d = 0; d < lstOcorrencias.Count; d++)
                                                                                                {
                                                                                                    if (lstOcorrencias[d].Fotos != null)
                                                                                                    {
                                                                                                        return new RetornoInfoEntrega()
                                                                                                        {
                                                                                                            Status = "OK",
                                                                                                            Mensagem = "",
                                                                                                            CodEvento = "Documento Entregue",
                                                                                                            Evento = "",
                                                                                                            linkDoArquivo = lstOcorrencias[d].Fotos.Foto != null ? lstOcorrencias[d].Fotos.Foto.Text : string.Empty,
                                                                                                            pedidoDataHora = !string.IsNullOrEmpty(lstOcorrencias[d].Data.Text.ToString()) ? DateTime.Parse(lstOcorrencias[d].Data.Text.ToString()) : DateTime.Now,
                                                                                                            usuarioId = "recebedorNaoinformado"
                                                                                                        };
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            return new RetornoInfoEntrega()
                                                                            {
                                                                                Status = "ERRO",
                                                                                Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                            };
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        return new RetornoInfoEntrega()
                                                                        {
                                                                            Status = "ERRO",
                                                                            Mensagem = "Data de entrega não encontrada!"
                                                                        };
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // Reached after every imported key was tried without
                                                // a return, meaning no source confirmed a delivery
                                                // for any of them.
                                                if (!jaEncontrouEntrega)
                                                {
                                                    return new RetornoInfoEntrega()
                                                    {
                                                        Status = "ERRO",
                                                        Mensagem = "Data de entrega não encontrada!"
                                                    };
                                                }

                                            }
                                            else
                                            {
                                                // Third tier, used only when the log has neither
                                                // Canhoto Anexado nor Documento importado events.
                                                // The key filter compares chave with the empty
                                                // string.
                                                var eventsNota = dtTnix.AsEnumerable()
                                                .Where(p => p.Field<string>("chave") != "" && p.Field<string>("evento") == "Canhoto Anexado")
                                                .Select(p => new
                                                {
                                                    codEvento = p.Field<int>("cod-evento"),
                                                    Evento = p.Field<string>("evento"),
                                                    pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                                                    pedido = p.Field<int>("pedido"),
                                                    canhoto = p.Field<string>("canhoto"),
                                                    chave = p.Field<string>("chave"),
                                                    usuarioId = p.Field<string>("usuarioId")
                                                }).ToList();

                                                // When the first query finds nothing, the list is
                                                // rebuilt from Documento Entregue events with the
                                                // same key filter.
                                                if (eventsNota.Count == 0)
                                                {
                                                    eventsNota = dtTnix.AsEnumerable()
                                                .Where(p => p.Field<string>("chave") != "" && p.Field<string>("evento") == "Documento Entregue")
                                                .Select(p => new
                                                {
                                                    codEvento = p.Field<int>("cod-evento"),
                                                    Evento = p.Field<string>("evento"),
                                                    pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                                                    pedido = p.Field<int>("pedido"),
                                                    canhoto = p.Field<string>("canhoto"),
                                                    chave = p.Field<string>("chave"),
                                                    usuarioId = p.Field<string>("usuarioId")
                                                }).ToList();

                                                }

                                                // Each key is checked as in the second tier, with
                                                // the estabelecimentoId argument. If every key
                                                // passes without a return, control leaves the nested
                                                // blocks and the unchanged Model from the start is
                                                // returned instead of an error.
                                                if (eventsNota.Count > 0)
                                                {
                                                    var jaEncontrouEntrega = false;
                                                    foreach (var evento in eventsNota)
                                                    {
                                                        var retorno = ConsultaUrlTnix(estabelecimentoId, evento.chave);

                                                        if (retorno != null)
                                                        {
                                                            if (retorno.tnix != null)
                                                            {
                                                                if (retorno.tnix.status != null)
                                                                {
                                                                    if (!retorno.tnix.status.Equals("0"))
                                                                    {
                                                                        return new RetornoInfoEntrega()
                                                                        {
                                                                            Status = "OK",
                                                                            Mensagem = "",
                                                                            CodEvento = "",
                                                                            Evento = "",
                                                                            pedidoDataHora = !string.IsNullOrEmpty(retorno.tnix.statusOcorrenciaResposta.DataEntrega) ? DateTime.Parse(retorno.tnix.statusOcorrenciaResposta.DataEntrega) : DateTime.Now,
                                                                            usuarioId = retorno.tnix.statusOcorrenciaResposta.Recebedor
                                                                        };
                                                                    }
                                                                    else
                                                                    {
                                                                        try
                                                                        {
                                                                            var integraComprovei = new IntegracaoComprovei.IntegraComprovei();

                                                                            var responseGetDanfeHistory = integraComprovei.getDanfeHistory(evento.chave);
                                                                            // In this tier any non-null response ends the scan,
                                                                            // with either an OK result or an error, because each
                                                                            // branch below returns.
                                                                            if (responseGetDanfeHistory != null)
                                                                            {
                                                                                jaEncontrouEntrega = true;
                                                                                if (responseGetDanfeHistory.Danfe != null)
                                                                                {
                                                                                    if (responseGetDanfeHistory.Danfe.Ocorrencias != null)
                                                                                    {
                                                                                        if (!responseGetDanfeHistory.MensagemRetorno.Equals("Chave não encontrada.") && responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia != null)
                                                                                        {
                                                                                            // Each iteration returns, so only the first
                                                                                            // occurrence, whatever its code, is examined. With
                                                                                            // Fotos it gives OK and the photo link; when null or
                                                                                            // without Fotos it gives the "Comprovante não
                                                                                            // encontrado" error.
                                                                                            for (int i = 0; i < responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia.Count; i++)
                                                                                            {

                                                                                                if (responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i] != null)
                                                                                                {
                                                                                                    if (responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos != null)
                                                                                                    {
                                                                                                        return new RetornoInfoEntrega()
                                                                                                        {
                                                                                                            Status = "OK",
                                                                                                            Mensagem = "",
                                                                                                            CodEvento = "",
                                                                                                            Evento = "",
                                                                                                            linkDoArquivo = responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos.Foto != null ? responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos.Foto.Text : string.Empty,
                                                                                                            pedidoDataHora = !string.IsNullOrEmpty(responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Data.Text.ToString()) ? DateTime.Parse(responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Data.Text.ToString()) : DateTime.Now,
                                                                                                            usuarioId = "recebedorNaoinformado"
                                                                                                        };
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        return new RetornoInfoEntrega()
                                                                                                        {
                                                                                                            Status = "ERRO",
                                                                                                            Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                                        };
                                                                                                    }
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    return new RetornoInfoEntrega()
                                                                                                    {
                                                                                                        Status = "ERRO",
                                                                                                        Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                                    };
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            return new RetornoInfoEntrega()
                                                                                            {
                                                                                                Status = "ERRO",
                                                                                                Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                            };
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        return new RetornoInfoEntrega()
                                                                                        {
                                                                                            Status = "ERRO",
                                                                                            Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                        };
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    return new RetornoInfoEntrega()
                                                                                    {
                                                                                        Status = "ERRO",
                                                                                        Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                    };
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                return new RetornoInfoEntrega()
                                                                                {
                                                                                    Status = "ERRO",
                                                                                    Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                };
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            return new RetornoInfoEntrega()
                                                                            {
                                                                                Status = "ERRO",
                                                                                Mensagem = "Data de entrega não encontrada!"
                                                                            };
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // As in the second tier, a response with no status
                                                                    // but with statusOcorrenciaResposta counts as a
                                                                    // delivery.
                                                                    if (retorno.tnix.statusOcorrenciaResposta != null)
                                                                    {
                                                                        jaEncontrouEntrega = true;
                                                                        return new RetornoInfoEntrega()
                                                                        {
                                                                            Status = "OK",
                                                                            Mensagem = "",
                                                                            CodEvento = "",
                                                                            Evento = "",
                                                                            pedidoDataHora = !string.IsNullOrEmpty(retorno.tnix.statusOcorrenciaResposta.DataEntrega) ? DateTime.Parse(retorno.tnix.statusOcorrenciaResposta.DataEntrega) : DateTime.Now,
                                                                            usuarioId = retorno.tnix.statusOcorrenciaResposta.Recebedor
                                                                        };
                                                                    }
                                                                    else
                                                                    {
                                                                        try
                                                                        {
                                                                            var integraComprovei = new IntegracaoComprovei.IntegraComprovei();

                                                                            var responseGetDanfeHistory = integraComprovei.getDanfeHistory(evento.chave);
                                                                            if (responseGetDanfeHistory != null)
                                                                            {
                                                                                jaEncontrouEntrega = true;
                                                                                if (responseGetDanfeHistory.Danfe != null)
                                                                                {
                                                                                    if (responseGetDanfeHistory.Danfe.Ocorrencias != null)
                                                                                    {
                                                                                        if (!responseGetDanfeHistory.MensagemRetorno.Equals("Chave não encontrada.") && responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia != null)
                                                                                        {
                                                                                            // Unlike the status "0" path above, this loop skips
                                                                                            // occurrences without Fotos and returns the first
                                                                                            // one that has them, whatever its code. If none has
                                                                                            // them, the scan continues with the next key.
                                                                                            for (int i = 0; i < responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia.Count; i++)
                                                                                            {
                                                                                                if (responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos != null)
                                                                                                {
                                                                                                    return new RetornoInfoEntrega()
                                                                                                    {
                                                                                                        Status = "OK",
                                                                                                        Mensagem = "",
                                                                                                        CodEvento = "",
                                                                                                        Evento = "",
                                                                                                        linkDoArquivo = responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos.Foto != null ? responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos.Foto.Text : string.Empty,
                                                                                                        pedidoDataHora = !string.IsNullOrEmpty(responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Data.Text.ToString()) ? DateTime.Parse(responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Data.Text.ToString()) : DateTime.Now,
                                                                                                        usuarioId = "recebedorNaoinformado"
                                                                                                    };
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            return new RetornoInfoEntrega()
                                                                                            {
                                                                                                Status = "ERRO",
                                                                                                Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                            };
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                return new RetornoInfoEntrega()
                                                                                {
                                                                                    Status = "ERRO",
                                                                                    Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                };
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            return new RetornoInfoEntrega()
                                                                            {
                                                                                Status = "ERRO",
                                                                                Mensagem = "Data de entrega não encontrada!"
                                                                            };
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Last resort when the log offers no key. The Danfe
                                                    // argument, empty unless the caller passes one, is
                                                    // looked up with the same rules as the third tier.
                                                    // When nothing is accepted, the unchanged Model is
                                                    // returned.
                                                    var retorno = ConsultaUrlTnix(estabelecimentoId, Danfe);
                                                    if (retorno != null)
                                                    {
                                                        if (retorno.tnix != null)
                                                        {
                                                            if (retorno.tnix.status != null)
                                                            {
                                                                if (!retorno.tnix.status.Equals("0"))
                                                                {
                                                                    return new RetornoInfoEntrega()
                                                                    {
                                                                        Status = "OK",
                                                                        Mensagem = "",
                                                                        CodEvento = "",
                                                                        Evento = "",
                                                                        pedidoDataHora = !string.IsNullOrEmpty(retorno.tnix.statusOcorrenciaResposta.DataEntrega) ? DateTime.Parse(retorno.tnix.statusOcorrenciaResposta.DataEntrega) : DateTime.Now,
                                                                        usuarioId = retorno.tnix.statusOcorrenciaResposta.Recebedor
                                                                    };
                                                                }
                                                                else
                                                                {
                                                                    // Same getDanfeHistory handling as the third tier's
                                                                    // status "0" path, applied to the Danfe argument:
                                                                    // only the first occurrence decides.
                                                                    try
                                                                    {
                                                                        var integraComprovei = new IntegracaoComprovei.IntegraComprovei();

                                                                        var responseGetDanfeHistory = integraComprovei.getDanfeHistory(Danfe);
                                                                        if (responseGetDanfeHistory != null)
                                                                        {
                                                                            if (responseGetDanfeHistory.Danfe != null)
                                                                            {
                                                                                if (responseGetDanfeHistory.Danfe.Ocorrencias != null)
                                                                                {
                                                                                    if (!responseGetDanfeHistory.MensagemRetorno.Equals("Chave não encontrada.") && responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia != null)
                                                                                    {
                                                                                        for (int i = 0; i < responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia.Count; i++)
                                                                                        {

                                                                                            if (responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i] != null)
                                                                                            {
                                                                                                if (responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos != null)
                                                                                                {
                                                                                                    return new RetornoInfoEntrega()
                                                                                                    {
                                                                                                        Status = "OK",
                                                                                                        Mensagem = "",
                                                                                                        CodEvento = "",
                                                                                                        Evento = "",
                                                                                                        linkDoArquivo = responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos.Foto != null ? responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos.Foto.Text : string.Empty,
                                                                                                        pedidoDataHora = !string.IsNullOrEmpty(responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Data.Text.ToString()) ? DateTime.Parse(responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Data.Text.ToString()) : DateTime.Now,
                                                                                                        usuarioId = "recebedorNaoinformado"
                                                                                                    };
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    return new RetornoInfoEntrega()
                                                                                                    {
                                                                                                        Status = "ERRO",
                                                                                                        Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                                    };
                                                                                                }
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                return new RetornoInfoEntrega()
                                                                                                {
                                                                                                    Status = "ERRO",
                                                                                                    Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                                };
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        return new RetornoInfoEntrega()
                                                                                        {
                                                                                            Status = "ERRO",
                                                                                            Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                        };
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    return new RetornoInfoEntrega()
                                                                                    {
                                                                                        Status = "ERRO",
                                                                                        Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                    };
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                return new RetornoInfoEntrega()
                                                                                {
                                                                                    Status = "ERRO",
                                                                                    Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                };
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            return new RetornoInfoEntrega()
                                                                            {
                                                                                Status = "ERRO",
                                                                                Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                            };
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        return new RetornoInfoEntrega()
                                                                        {
                                                                            Status = "ERRO",
                                                                            Mensagem = "Data de entrega não encontrada!"
                                                                        };
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A statusOcorrenciaResposta without a status is
                                                                // again accepted as a delivery.
                                                                if (retorno.tnix.statusOcorrenciaResposta != null)
                                                                {
                                                                    return new RetornoInfoEntrega()
                                                                    {
                                                                        Status = "OK",
                                                                        Mensagem = "",
                                                                        CodEvento = "",
                                                                        Evento = "",
                                                                        pedidoDataHora = !string.IsNullOrEmpty(retorno.tnix.statusOcorrenciaResposta.DataEntrega) ? DateTime.Parse(retorno.tnix.statusOcorrenciaResposta.DataEntrega) : DateTime.Now,
                                                                        usuarioId = retorno.tnix.statusOcorrenciaResposta.Recebedor
                                                                    };
                                                                }
                                                                else
                                                                {
                                                                    try
                                                                    {
                                                                        var integraComprovei = new IntegracaoComprovei.IntegraComprovei();

                                                                        var responseGetDanfeHistory = integraComprovei.getDanfeHistory(Danfe);
                                                                        if (responseGetDanfeHistory != null)
                                                                        {
                                                                            if (responseGetDanfeHistory.Danfe != null)
                                                                            {
                                                                                if (responseGetDanfeHistory.Danfe.Ocorrencias != null)
                                                                                {
                                                                                    if (!responseGetDanfeHistory.MensagemRetorno.Equals("Chave não encontrada.") && responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia != null)
                                                                                    {

                                                                                        for (int i = 0; i < responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia.Count; i++)
                                                                                        {

                                                                                            if (responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos != null)
                                                                                            {
                                                                                                return new RetornoInfoEntrega()
                                                                                                {
                                                                                                    Status = "OK",
                                                                                                    Mensagem = "",
                                                                                                    CodEvento = "",
                                                                                                    Evento = "",
                                                                                                    linkDoArquivo = responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos.Foto != null ? responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Fotos.Foto.Text : string.Empty,
                                                                                                    pedidoDataHora = !string.IsNullOrEmpty(responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Data.Text.ToString()) ? DateTime.Parse(responseGetDanfeHistory.Danfe.Ocorrencias.Ocorrencia[i].Data.Text.ToString()) : DateTime.Now,
                                                                                                    usuarioId = "recebedorNaoinformado"
                                                                                                };
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        return new RetornoInfoEntrega()
                                                                                        {
                                                                                            Status = "ERRO",
                                                                                            Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                                        };
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            return new RetornoInfoEntrega()
                                                                            {
                                                                                Status = "ERRO",
                                                                                Mensagem = "Comprovante não encontrado no Sistema Comprovei"
                                                                            };
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        return new RetornoInfoEntrega()
                                                                        {
                                                                            Status = "ERRO",
                                                                            Mensagem = "Data de entrega não encontrada!"
                                                                        };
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
                                else
                                {
                                    // The log program failed on the already open connection. The
                                    // error carries the backend message.
                                    return new RetornoInfoEntrega()
                                    {
                                        Status = "ERRO",
                                        Mensagem = appServer.message
                                    };
                                }

                            }
                        }
                    }
                    else
                    {
                        // Reached when executing programaEntrega fails. The next branch covers a
                        // failed connect, and both report appServer.message.
                        return new RetornoInfoEntrega()
                        {
                            Status = "ERRO",
                            Mensagem = appServer.message
                        };
                    }
                }
                else
                {
                    return new RetornoInfoEntrega()
                    {
                        Status = "ERRO",
                        Mensagem = appServer.message
                    };
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the inner try blocks are reported on Model instead of thrown.
                // These include errors from the parameter reads, from DateTime.Parse of the first
                // program's date, and from ConsultaUrlTnix.
                Model.Status = "ERRO";
                Model.Mensagem = ex.Message;
            }
            finally
            {
                if (appServer.opened) appServer.disconnect();
            }
            return Model;
        }

        /// <summary>
        /// Returns the raw tracking-log table for an order. The parameter reads run before the try,
        /// so a missing or non-numeric operationMode throws its original exception, not a rewrapped
        /// one. A failed connect throws. A failed execute, a null table or a table without rows all
        /// return a new DataTable with no columns.
        /// </summary>
        public DataTable RetornaTrackPedido(int PedidoId, string estabelecimentoId, string clienteId)
        {
            AppServer appServer = new AppServer();
            //  Conexão com o appserver
            appServer.appServerName = GetParametroValue("appServerName");
            appServer.appServerURL = GetParametroValue("appServerURL");
            appServer.operationMode = Int32.Parse(GetParametroValue("operationMode"));
            appServer.userName = GetParametroValue("userName");
            appServer.password = GetParametroValue("password");
            string ProgramaLogTnix = GetParametroValue("ProgramaLogTnix");
            try
            {
                // Parameters are built only after a successful connect. The order number is passed
                // as text to the integer ppedido parameter, and the client id is padded as in the
                // other log calls.
                if (appServer.connect())
                {
                    AppServerParameterCollection appParams = new AppServerParameterCollection();

                    appParams.createParameter("pestabelecimentoID", AppServerParameterDataType.aspdCharacter, AppServerParameterType.asptInput).asString = estabelecimentoId;
                    appParams.createParameter("ppedido", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asString = PedidoId.ToString();
                    appParams.createParameter("pclienteId", AppServerParameterDataType.aspdInteger, AppServerParameterType.asptInput).asString = clienteId.PadLeft(9, '0');
                    appParams.createParameter("ttksLogTnix", AppServerParameterDataType.aspdTTYpe, AppServerParameterType.asptOutput);

                    if (appServer.execute(ProgramaLogTnix, appParams))
                    {
                        var dt = appParams["ttksLogTnix"].asDataTable;
                        if (dt != null)
                        {
                            // A table with rows is returned as the program produced it. The empty
                            // replacement has no columns at all, so callers must not assume the
                            // log's columns exist.
                            if (dt.Rows.Count > 0)
                                return dt;
                            return new DataTable();
                        }
                    }

                }
                else throw new Exception(appServer.message);

                return new DataTable();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (appServer.opened)
                    appServer.disconnect();
            }
        }
        /// <summary>
        /// Turns the tracking log into a timeline table with three text columns: status,
        /// dataAtualizacao and canhoto. Each known evento maps to one status label, using the first
        /// matching row in log order rather than the earliest date. Dates are written with
        /// DateTime.ToString under the current culture. Rows are added in a fixed sequence
        /// regardless of event time, and events with other evento texts are ignored.
        /// </summary>
        public DataTable TrackPedidoAdapitacao(int PedidoId, string estabelecimentoId, string clienteId)
        {
            DataTable dt = new DataTable();
            IntegracoesExternasBusiness integracoesExternasBusiness = new IntegracoesExternasBusiness();
            // Exceptions from the log call reach the caller, because this method has no catch. An
            // empty log is a table without columns, but with no rows the Field calls below never
            // run, so the result is just the empty three-column table.
            DataTable dtGuarida = RetornaTrackPedido(PedidoId, estabelecimentoId, clienteId);
            dt.Columns.Add("status", typeof(string));
            dt.Columns.Add("dataAtualizacao", typeof(string));
            dt.Columns.Add("canhoto", typeof(string));
            // Field<DateTime> on a null pedidoDataHora throws InvalidCastException, which reaches
            // the caller. The same holds for a null pedido in each projection below.
            var listAlocado = dtGuarida.AsEnumerable()
                .Where(p => p.Field<string>("evento") == "ALOCADO")
            .Select(p => new
            {
                Evento = p.Field<string>("evento"),
                pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                pedido = p.Field<int>("pedido")
            }).ToList();

            // For example, a log with ALOCADO and Documento Entregue rows yields two rows, "Pedido
            // Aprovado" then "Pedido Entregue", each dated from its own event.
            if (listAlocado.Count > 0)
            {
                // Only two values are given, so the canhoto column stays null in every row except
                // the Canhoto row.
                dt.Rows.Add("Pedido Aprovado", listAlocado[0].pedidoDataHora.ToString());
            }
            var minList = dtGuarida.AsEnumerable()
                .Where(p => p.Field<string>("evento") == "EMBALADO")
            .Select(p => new
            {
                Evento = p.Field<string>("evento"),
                pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                pedido = p.Field<int>("pedido")
            }).ToList();

            // EMBALADO maps to "Aguardando Faturamento", placed after the approval row.
            if (minList.Count > 0)
            {
                dt.Rows.Add("Aguardando Faturamento", minList[0].pedidoDataHora.ToString());
            }
            var minList2 = dtGuarida.AsEnumerable()
                .Where(p => p.Field<string>("evento") == "Romaneio Aberto")
            .Select(p => new
            {
                Evento = p.Field<string>("evento"),
                pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                pedido = p.Field<int>("pedido")
            }).ToList();

            // Romaneio Aberto maps to "Em Trânsito".
            if (minList2.Count > 0)
            {
                dt.Rows.Add("Em Trânsito", minList2[0].pedidoDataHora.ToString());
            }

            var notaMinFaturado = dtGuarida.AsEnumerable()
                .Where(p => p.Field<string>("evento") == "NF IMPRESSA")
                .Select(p => new
                {
                    Evento = p.Field<string>("evento"),
                    pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                    pedido = p.Field<int>("pedido")
                }).ToList();

            // NF IMPRESSA also produces an "Em Trânsito" row. A log with both Romaneio Aberto and
            // NF IMPRESSA therefore lists that label twice, each row with its own date.
            if (notaMinFaturado.Count > 0)
            {
                dt.Rows.Add("Em Trânsito", notaMinFaturado[0].pedidoDataHora.ToString());
            }

            var notaMin = dtGuarida.AsEnumerable()
                .Where(p => p.Field<string>("evento") == "NF IMPRESSA")
                .Select(p => new
                {
                    Evento = p.Field<string>("evento"),
                    pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                    pedido = p.Field<int>("pedido")
                }).ToList();

            // The same NF IMPRESSA row also yields "Pedido Faturado", placed after the Em Trânsito
            // rows even though both carry the same date.
            if (notaMin.Count > 0)
            {
                dt.Rows.Add("Pedido Faturado", notaMin[0].pedidoDataHora.ToString());
            }

            var minList3 = dtGuarida.AsEnumerable()
                .Where(p => p.Field<string>("evento") == "Documento Entregue")
            .Select(p => new
            {
                Evento = p.Field<string>("evento"),
                pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                pedido = p.Field<int>("pedido")
            }).ToList();

            // Documento Entregue gives "Pedido Entregue", and its date is reused for the Canhoto
            // row below.
            if (minList3.Count > 0)
            {
                dt.Rows.Add("Pedido Entregue", minList3[0].pedidoDataHora.ToString());
            }

            var canholist = dtGuarida.AsEnumerable()

                .Where(p => p.Field<string>("evento") == "Canhoto Anexado")

                .Select(p => new
                {
                    Evento = p.Field<string>("evento"),
                    pedidoDataHora = p.Field<DateTime>("pedidoDataHora"),
                    pedido = p.Field<int>("pedido"),
                    canhoto = p.Field<string>("canhoto"),
                    chave = p.Field<string>("chave")
                }).ToList();

            if (canholist.Count > 0)
            {
                if (!string.IsNullOrEmpty(canholist[0].canhoto))
                {
                    // The Canhoto row is dated with the Documento Entregue event when one exists,
                    // falling back to the Canhoto Anexado date. Only the first Canhoto Anexado row
                    // is used, and an empty file name is replaced by a fixed notice.
                    dt.Rows.Add("Canhoto", (minList3.Count > 0 ? minList3[0].pedidoDataHora : canholist[0].pedidoDataHora).ToString(), canholist[0].canhoto);
                }
                else 
                {
                    dt.Rows.Add("Canhoto", (minList3.Count > 0 ? minList3[0].pedidoDataHora : canholist[0].pedidoDataHora).ToString(), "Canhoto não consta no evento.");
                }
            }
            // Has columns but no rows when none of the mapped events occur.
            return dt;
        }

        /// <summary>
        /// Reads one configuration value by key through ParametrosConfig.ListarFiltro and returns
        /// the parametroValue of the first row. An unknown key, a null table or no rows give an
        /// empty string rather than an error, and duplicate keys resolve to the first row. Every
        /// AppServer setting and program name in this class is read here, with one ListarFiltro
        /// call per key per use.
        /// </summary>
        protected static string GetParametroValue(string Key)
        {
            string retorno = string.Empty;
            try
            {
                ParametrosConfig ObjParametro = new ParametrosConfig();
                ObjParametro.parametroKey = Key;

                DataTable dt = ObjParametro.ListarFiltro();
                if (dt != null)
                    if (dt.Rows.Count > 0) retorno = dt.Rows[0]["parametroValue"].ToString();
            }
            catch (Exception ex)
            {
                // Rethrows without changing the exception. The callers' own catch blocks decide
                // how the error is reported.
                throw;
            }
            return retorno;
        }

        /// <summary>
        ///Função que serializa um objeto e transforma em XML
        /// </summary>
        /// <param name="Envelope">Objeto que será serializado</param>
        /// <param name="OmitXmlDeclaration">Declaraçâo XML</param>
        /// <returns></returns>
        public string ReturnXMLSoap(object Envelope, bool OmitXmlDeclaration)
        {
            string XMLSoap = "";
            try
            {
                // The serializer is built for the runtime type of Envelope, so a derived object is
                // serialized with its own members. A null Envelope throws here, and the error is
                // rewrapped below.
                Type tipo = Envelope.GetType();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(tipo);
                // A StringWriter reports UTF-16 as its encoding. When OmitXmlDeclaration is false,
                // the declaration therefore names utf-16, whatever charset the text is later sent
                // in.
                using (StringWriter sww = new StringWriter())
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.OmitXmlDeclaration = OmitXmlDeclaration;
                    using (XmlWriter writer = XmlWriter.Create(sww, settings))
                    {
                        serializer.Serialize(writer, Envelope);
                        XMLSoap = sww.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // The new message is the caught message followed directly by the stack trace text.
                // No inner exception is attached.
                throw new Exception(ex.Message + ex.StackTrace);
            }
            return XMLSoap;
        }

        /// <summary>
        /// Posts a text body to Url and returns the response text. The body is encoded according to
        /// Charset, the Content-Type header combines the ContentType and Charset choices, and
        /// SOAPAction is either Url followed by SoapAction or SoapAction alone. An HTTP error
        /// status does not throw: its response body is returned just like a success, so callers
        /// must inspect the text. Other failures throw with the message and stack trace.
        /// </summary>
        public string ExecutePostSoap(string Url, string XmlEnvio, string SoapAction, ContentType ContentType, Charset Charset, bool BasicAuthorization = false, string Usuario = "", string Senha = "", bool concatUrlAction = true)
        {
            string retornoxml = string.Empty;
            try
            {
                //Obteu-se um problema ao enviar a NF-e: The underlying connectioin was closed: An unexpected error occured on a send.
                //O problema foi resolvido com o Code
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The SecurityProtocol set just above is a process-wide ServicePointManager
                // setting. It applies to every later request the process makes through that stack,
                // not only to this one.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
                // The body is encoded in the charset announced below, so accented text is sent as it is.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // UTF_8 maps to UTF-8, ISO_8859_8 to iso-8859-8, and any other value to
                // iso-8859-1. Registering the code-pages provider above makes the two ISO
                // encodings available to Encoding.GetEncoding.
                Encoding encod = Charset == Charset.UTF_8 ? Encoding.UTF8 : Encoding.GetEncoding(Charset == Charset.ISO_8859_8 ? "iso-8859-8" : "iso-8859-1");
                Byte[] bytes = encod.GetBytes(XmlEnvio);

                request.Method = "POST";

                // The credentials are encoded with Encoding.Default before Base64. Non-ASCII
                // characters in the user name or password therefore depend on what
                // Encoding.Default is on the running platform.
                if (BasicAuthorization)
                    request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(Usuario + ":" + Senha));
                // ContentLength is the byte count after encoding, not the character count. For
                // example, "ção" is 5 bytes in UTF-8 but 3 in ISO-8859-1, so the length must come
                // from bytes.
                request.ContentLength = bytes.Length;

                // With concatUrlAction true, the header is the URL text immediately followed by
                // SoapAction, with no separator added. Any slash between them must already be in
                // one of the two strings.
                if (concatUrlAction == true)
                    request.Headers.Add("SOAPAction", Url + SoapAction);
                else
                    request.Headers.Add("SOAPAction", SoapAction);

                // With AutomaticDecompression set, the request advertises gzip and deflate, and
                // the response stream returns decompressed text when the server compresses its
                // reply.
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                string vContentType = string.Empty;
                string vCharset = string.Empty;

                // A ContentType value outside these three leaves the media type empty, which gives
                // a header such as ";charset=UTF-8". An unmatched Charset likewise leaves the part
                // after the semicolon empty.
                switch (ContentType)
                {
                    case ContentType.TextXml:
                        vContentType = "text/xml";
                        break;

                    case ContentType.Json:
                        vContentType = "application/json";
                        break;

                    case ContentType.SoapXml:
                        vContentType = "application/soap+xml";
                        break;
                }

                switch (Charset)
                {

                    case Charset.ISO_8859_1:
                        vCharset = "charset=ISO-8859-1";
                        break;

                    case Charset.ISO_8859_8:
                        vCharset = "charset=ISO-8859-8";
                        break;

                    case Charset.UTF_8:
                        vCharset = "charset=UTF-8";
                        break;
                }

                // For example, TextXml with ISO_8859_1 gives "text/xml;charset=ISO-8859-1", with
                // no space after the semicolon.
                request.ContentType = vContentType + ";" + vCharset;

                // The body is written in full and the stream is closed before GetResponse, which
                // then completes the request and waits for the reply.
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                // GetResponse throws a WebException for error status codes. The catch below reads
                // the body of that error response instead of failing.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream strReader = response.GetResponseStream();

                // The response is always decoded as UTF-8, whatever charset was used for the
                // request or announced by the server.
                StreamReader objReader = new StreamReader(strReader, System.Text.Encoding.UTF8);

                retornoxml = objReader.ReadToEnd(); //leitura dos dados de resposta
                objReader.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                // ProtocolError means the server answered with an error status. Its body, such as
                // a SOAP fault, is read with StreamReader's default UTF-8 decoding and returned as
                // the result.
                if (ex is WebException && ((WebException)ex).Status == WebExceptionStatus.ProtocolError)
                {
                    WebResponse response = ((WebException)ex).Response;
                    using (Stream stream = response.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(stream);
                        string text = reader.ReadToEnd();
                        return text;
                    }
                }
                throw new Exception(ex.Message + ex.StackTrace);
            }
            return retornoxml;
        }

        /// <summary>
        /// Deserializes SOAP or other XML into an object of type tipo after stripping namespaces,
        /// so that XmlSerializer can match element names declared without a namespace. The steps
        /// are: drop namespace declarations, rename each element and attribute to its local name,
        /// remove any xmlns text left over with a regex, delete nil and xsd type markers, then
        /// prepend a declaration before deserializing.
        /// </summary>
        public object Deserializar(string xml, Type tipo)
        {
            /* Retira o Namespace */
            XmlDocument xDoc = new XmlDocument();
            // PreserveWhitespace keeps text nodes as they are, so string values keep their spacing
            // through the round trip. Malformed input throws an XmlException here, and it reaches
            // the caller unwrapped.
            XDocument document = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);

            // Declarations are removed first because RemoveNamespacePrefix recreates attributes
            // under their local names. Left in place, a prefixed declaration such as xmlns:s would
            // turn into a plain attribute named s.
            document.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            RemoveNamespacePrefix(document.Root);

            // XDocument.ToString leaves out the XML declaration, so the one prepended later is the
            // only declaration in the final text.
            xml = RemoveAllXmlNamespace(document.ToString());

            // Once prefixes are gone, xsi:nil and xsi:type appear as plain nil and type
            // attributes, so these literal replacements can remove them. Only the exact
            // double-quoted forms shown are removed; other type values stay in the text.
            xml = xml
                .Replace("nil=\"true\"", "")
                .Replace("type=\"xsd:string\"", "")
                .Replace("type=\"xsd:int\"", "");

            XmlReader xmlReader = XmlReader.Create(new StringReader(xml));
            xmlReader.MoveToContent();

            XElement elem = XElement.Load(xmlReader);
            var strXml = elem.ToString(SaveOptions.DisableFormatting);

            // "&#13;" entities are removed so carriage returns do not show up in deserialised
            // string values.
            xml = "<?xml version='1.0' encoding='UTF-8'?>" + xml.Replace("&#13;", "");

            // XmlSerializer expects the root element to match the root declared by tipo. Otherwise
            // Deserialize throws an InvalidOperationException to the caller.
            StringReader theReader = new StringReader(xml);
            var serializer = new System.Xml.Serialization.XmlSerializer(tipo);
            var obj = serializer.Deserialize(theReader);

            return obj;
        }

        /// <summary>
        /// Removes xmlns attributes left in the text, using a regex. The pattern needs leading
        /// whitespace, then xmlns, an optional colon with exactly one word character, an equals
        /// sign and a double-quoted value. So ' xmlns="urn:x"' and ' xmlns:a="urn:x"' match, while
        /// a single-quoted value does not.
        /// </summary>
        protected string RemoveAllXmlNamespace(string xmlData)
        {
            string xmlnsPattern = "\\s+xmlns\\s*(:\\w)?\\s*=\\s*\\\"(?<url>[^\\\"]*)\\\"";
            MatchCollection matchCol = Regex.Matches(xmlData, xmlnsPattern);

            // Each match is removed with Replace across the whole string. A declaration repeated
            // word for word on several elements therefore disappears everywhere through its first
            // match, and later matches find nothing left to replace.
            foreach (Match m in matchCol)
            {
                xmlData = xmlData.Replace(m.ToString(), "");
            }
            return xmlData;
        }

        /// <summary>
        /// Strips namespaces from an element tree in place. The element's name becomes its local
        /// name, and each attribute is removed and added again under its local name with the same
        /// value. Nested elements are handled by recursion.
        /// </summary>
        protected void RemoveNamespacePrefix(XElement element)
        {
            if (element.Name.Namespace != null) element.Name = element.Name.LocalName;

            // The attributes are copied into an array before RemoveAttributes, so the loop below
            // works on a fixed copy rather than on the collection being changed.
            XAttribute[] attributes = element.Attributes().ToArray();
            element.RemoveAttributes();

            foreach (XAttribute attr in attributes)
            {
                XAttribute newAttribute = attr;
                // Only the name loses its namespace; the value is copied as it is. For example,
                // xsi:nil="true" becomes nil="true", which Deserializar then removes as text.
                if (attr.Name.Namespace != null) newAttribute = new XAttribute(attr.Name.LocalName, attr.Value);
                element.Add(newAttribute);
            }

            // Descendants returns every nested element, not only the direct children, and each one
            // is passed to the same renaming.
            foreach (XElement child in element.Descendants()) this.RemoveNamespacePrefix(child);
        }

        /// <summary>
        /// Fetches the delivery status of a note key from the HTTP tracking service. The
        /// establishment's token comes from PedidoFenvenor.RetonaConfigTnix, and the URL is the
        /// trimmed UrlTnix parameter, then the token, a slash and the key. With no configuration
        /// row, no request is made and a newly constructed RetornoTnixBusiness is returned. An HTTP
        /// error status does not throw: its body is deserialized as the result instead.
        /// </summary>
        private RetornoTnixBusiness ConsultaUrlTnix(string estabelecimentoId, string ChaveNota)
        {
            string tokenEstabelecimento = string.Empty;
            RetornoTnixBusiness retorno = new RetornoTnixBusiness();

            try
            {
                PedidoFenvenor pedido = new PedidoFenvenor();
                // Tokens are looked up per establishment, so the same key queried under another
                // establishment uses that establishment's token.
                var dtToken = pedido.RetonaConfigTnix(estabelecimentoId);

                if (dtToken != null)
                {
                    if (dtToken.Rows.Count > 0)
                    {
                        tokenEstabelecimento = dtToken.Rows[0]["token"].ToString();
                        // Only one slash is inserted, between the token and the key, so UrlTnix
                        // must end with its own separator. A base "B/" with token "T" and key "K"
                        // gives "B/T/K", while a base "B" gives "BT/K".
                        var urlComand = GetParametroValue("UrlTnix").Trim();

                        var URl = urlComand + tokenEstabelecimento + "/" + ChaveNota;

                        HttpWebRequest wc = (HttpWebRequest)WebRequest.Create(URl);
                        wc.ContentType = "application/json";
                        wc.Method = "GET";
                        // GetResponse throws a WebException for error statuses, which the catch
                        // handles by reading the error body.
                        HttpWebResponse response = (HttpWebResponse)wc.GetResponse();
                        using (var rd = new StreamReader(response.GetResponseStream()))
                        {
                            var result = rd.ReadToEnd();
                            // The whole body is mapped to RetornoTnixBusiness by Json.NET. Callers
                            // check retorno, tnix and status for null before using them.
                            retorno = (RetornoTnixBusiness)JsonConvert.DeserializeObject(result, typeof(RetornoTnixBusiness));
                        }
                    }
                }
                return retorno;
            }
            catch (Exception ex)
            {
                // An error-status body is parsed in the same way, so a JSON error document becomes
                // a RetornoTnixBusiness that callers treat like any other answer. A body that is
                // not JSON makes DeserializeObject throw from inside this catch block.
                if (ex is WebException && ((WebException)ex).Status == WebExceptionStatus.ProtocolError)
                {
                    WebResponse response = ((WebException)ex).Response;
                    using (Stream stream = response.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(stream);
                        string text = reader.ReadToEnd();
                        retorno = (RetornoTnixBusiness)JsonConvert.DeserializeObject(text, typeof(RetornoTnixBusiness));
                        return retorno;
                    }
                }

                // Other failures, such as timeouts or name resolution errors, are raised again as
                // a new Exception carrying only the message.
                throw new Exception(ex.Message);
            }
        }
    }
}
