/*
 * Calls a remote document web service over HTTP for printing, creating, cancelling and querying
 * invoicing documents, and for reading lookup tables. Most public methods follow one pattern:
 * check the access data with Utils.TemDadosAcesso, build a new RestSharp client on
 * DadosAcesso.WsUrl, add the route, headers, query parameters or a JSON body, sign in with HTTP
 * Basic using Nif and Secret, then unwrap the Dados field of the APIResponse envelope. The only
 * shared state is the DadosAcesso reference set in the constructor, and each request is built
 * afresh, so calls need no particular order. Local document-type codes are turned into server
 * codes with GetTipoDocumentoPeloCodigo before sending, and the caller's code is put back on
 * returned objects. Failures come back as null, an empty collection, false or "", with a message
 * in Msg where the method has one.
 */
using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;
using Faturacao.Services;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace Faturacao.ExternalServices.WebServiceFaturacao
{
    /// <summary>
    /// Keeps no state besides the access data, so one instance can serve any number of successive
    /// calls. Some methods change the TipoDocumento of the document passed in while they run and
    /// set it back before returning.
    /// </summary>
    public class WsFaturacaoDocumentosV2
    {
        /// <summary>
        /// Supplies the service URL, the Basic credentials (Nif and Secret) and the type-code
        /// conversion used by every request. It is read on each call and never reassigned after
        /// construction.
        /// </summary>
        AcessoServico DadosAcesso = null;
        /// <summary>
        /// Compares the NIF against one fixed string. In ImprimirDocumentos only a match can add
        /// the fine rates and exchange value to the print route.
        /// </summary>
        private bool ISMZ(string nif)
        {
            return nif == "600063500";
        }
        /// <summary>
        /// Stores the reference without checking it. Validity is checked on each call through
        /// Utils.TemDadosAcesso, so a missing value shows up as an early null, false or message
        /// rather than at construction.
        /// </summary>
        public WsFaturacaoDocumentosV2(AcessoServico DadosAcesso)
        {
            this.DadosAcesso = DadosAcesso;
        }

        /// <summary>
        /// Takes the id and type from Doc, which must not be null because both are read before any
        /// check. Here the exchange value must be given, while the string overload defaults it to
        /// 0.
        /// </summary>
        public byte[] ImprimirDocumentos(Documento Doc, bool A5, bool ComLogotipo, string IBAN, string cnnIdent, int IdVia, double taxaEuroMetical)
        {
            return ImprimirDocumentos(Doc.IDdoc, Doc.TipoDocumento, A5, ComLogotipo, IBAN, cnnIdent, IdVia, taxaEuroMetical);

        }

        /// <summary>
        /// Chooses the route from tipoDocumento. Receipts go to ImprimirRecibo, FaturaRecibo and
        /// the two current-account movement types get their own sub-routes, and every other type
        /// takes the default route, which may carry fine rates. The result is the PDF bytes, or
        /// null on missing access data or on any failed call.
        /// </summary>
        public byte[] ImprimirDocumentos(string idDocumento, string tipoDocumento, bool A5, bool ComLogotipo, string IBAN, string connIdent, int IdVia, double taxaEuroMetical = 0)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso)) { return null; }

            // These are enum descriptions, so tipoDocumento must be the local description string
            // and not a converted server code, or no branch below will match it and the default
            // route is used.
            string[] LstPend = new string[] { Utils.GetEnumDescription(TipoDocumento.MovCreditoContaCorrenteRGC),
                Utils.GetEnumDescription(TipoDocumento.MovDebitoContaCorrenteFac) };

            string[] LstRecibo = new string[] { Utils.GetEnumDescription(TipoDocumento.Recibo) };

            // For receipts, IBAN, connIdent and the exchange value are not forwarded, because
            // ImprimirRecibo has no parameters for them.
            if (LstRecibo.Contains(tipoDocumento))
            {
                //ESTA NO PRIMEIRO IF PARA QUE ACEITE A CONSULTA POR IDDOC
                return ImprimirRecibo(idDocumento, A5, ComLogotipo, IdVia);
            }

            RestClient client = new RestClient(DadosAcesso.WsUrl);
            // Every branch below appends the id followed by a slash. For example, FaturaRecibo
            // with id "X" gives "api/Primavera/Documentosv2/FaturaRecibo/X/".
            string req = "api/Primavera/Documentosv2/";

            if (tipoDocumento == Utils.GetEnumDescription(TipoDocumento.FaturaRecibo))
            {
                req += "FaturaRecibo/" + idDocumento + "/";
            }
            else if (LstPend.Contains(tipoDocumento))
            {
                req += "Pendentes/" + idDocumento + "/";
            }
            else
            {
                // The fine table is read through MultasServices on every default-branch call, even
                // when IsMz is false and the rates end up unused.
                bool IsMz = ISMZ(DadosAcesso.Nif);
                MultasServices MltSrv = new MultasServices(connIdent);
                List<Multa> LstMultas = MltSrv.GetMultas();

                // MltAte10 is the first fine whose range is exactly days 11 to 30, and MltAte20 is
                // the first one starting at day 31, whatever its end. With duplicate rows, list
                // order decides which one is used.
                Multa MltAte10 = LstMultas.FirstOrDefault(x => x.DiaDe == 11 && x.DiaAte == 30);
                Multa MltAte20 = LstMultas.FirstOrDefault(x => x.DiaDe == 31);

                // With fines, the path becomes id + "/" + "/" + rates. For example, id "A1" with
                // rates 10 and 20 and exchange 61.5 gives "A1//10/20/61.5/". The numbers are
                // written with the invariant culture, so the decimal separator is always a point.
                req += idDocumento + "/";

                // All three conditions must hold. If either fine is missing, the route stays at id
                // plus "/" and the exchange value is not sent at all.
                if (IsMz && MltAte10 != null && MltAte20 != null)
                {
                    decimal Taxa10 = MltAte10.Taxa;
                    decimal Taxa20 = MltAte20.Taxa;

                    // With the default exchange value 0 the last segment is "0". For rates 5 and
                    // 7.5 the route ends "A1//5/7.5/0/".
                    req += "/" + Taxa10.ToString(CultureInfo.InvariantCulture) + "/" + Taxa20.ToString(CultureInfo.InvariantCulture) + "/" + taxaEuroMetical.ToString(CultureInfo.InvariantCulture) + "/";


                }


            }

            var request = new RestRequest(req, Method.GET);
            // A5 goes out as the number 1 or 0, while ComLogotipo below is sent as the bool's
            // text, "True" or "False".
            int AA5 = 0; if (A5) AA5 = 1;
            request.AddParameter("Via", IdVia); //Para undefined(0), Original(1), Duplicado(2) ou o numero necessario de reimpressoes(3+)


            request.AddParameter("A5", AA5);
            request.AddHeader("ComLogotipo", ComLogotipo.ToString());
            // IBAN is sent only on this route. ImprimirRecibo sends no such header.
            request.AddHeader("IBAN", IBAN);

            request.RequestFormat = DataFormat.Json;
            // Every request in this class signs in the same way: Basic authentication with Nif as
            // user name and Secret as password.
            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            // The PDF comes back as a JSON list of bytes inside the APIResponse envelope and is
            // turned into an array here.
            var response = client.Execute<APIResponse<List<byte>>>(request);
            // Any non-200 status, an empty envelope or missing bytes all give null. The status
            // text and the server message are not returned, so callers only see null.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            else
            {
                // Data is null when the body could not be read into the envelope type, for example
                // when it is empty or not JSON.
                if (response.Data == null)
                { return null; }
                else
                {
                    // The envelope's Success flag is not checked here. Any bytes present are
                    // returned, and ToArray turns the list into the byte array callers expect.
                    if (response.Data.Dados != null)
                    { return response.Data.Dados.ToArray(); }
                    else { return null; }
                }
            }
        }

        /// <summary>
        /// Reads the id from Rec, which must not be null. Via defaults to 1 on both receipt
        /// overloads.
        /// </summary>
        public byte[] ImprimirRecibo(Recibos Rec, bool A5, bool ComLogotipo, int IdVia = 1)
        {
            return ImprimirRecibo(Rec.Id, A5, ComLogotipo, IdVia);
        }
        /// <summary>
        /// Works like ImprimirDocumentos, but with a fixed receipt route and no IBAN header. It
        /// returns the PDF bytes, or null for missing access data, a non-200 status, an empty
        /// envelope or missing bytes.
        /// </summary>
        public byte[] ImprimirRecibo(string idDoc, bool A5, bool ComLogotipo, int IdVia = 1)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                return null;
            }

            RestClient client = new RestClient(DadosAcesso.WsUrl);

            // Unlike the other print routes, this one has no trailing slash. Id "R7" gives
            // "api/Primavera/Documentosv2/Recibos/R7".
            string req = "api/Primavera/Documentosv2/Recibos/" + idDoc;

            var request = new RestRequest(req, Method.GET);
            int AA5 = 0; if (A5) AA5 = 1;
            request.AddParameter("Via", IdVia); //Para undefined(0), Original(1), Duplicado(2) ou o numero necessario de reimpressoes(3+)


            request.AddParameter("A5", AA5);
            request.AddHeader("ComLogotipo", ComLogotipo.ToString());
            request.RequestFormat = DataFormat.Json;
            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<byte>>>(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            else
            {
                if (response.Data == null)
                { return null; }
                else
                {
                    if (response.Data.Dados != null)
                    { return response.Data.Dados.ToArray(); }
                    else { return null; }
                }
            }
        }

        /// <summary>
        /// Always returns an envelope, never null. Success is set to true only on the last path,
        /// and Message carries a local text, the HTTP status description or the server's own
        /// message, depending on where the call stopped.
        /// </summary>
        public APIResponse<Documento> CriaDocumento(Documento Doc)
        {
            APIResponse<Documento> Ret = new APIResponse<Documento>();
            Ret.Success = false;

            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Ret.Message = "Sem dados de acesso";
                return Ret;
            }

            // TDOc keeps the caller's local code. It goes in the route, is written back onto Doc,
            // and is stamped on the returned document.
            string TDOc = Doc.TipoDocumento;

            // This is the local description for AutoLiquidacao. It is converted further down for
            // the tipoaul header, and the raw description is what is put on the returned
            // settlement document.
            string TAUL = Utils.GetEnumDescription(TipoDocumento.AutoLiquidacao);

            // A blank conversion stops the call before any request is made, and Doc is left
            // untouched.
            string TDocConv = DadosAcesso.GetTipoDocumentoPeloCodigo(Doc.TipoDocumento);
            if (string.IsNullOrWhiteSpace(TDocConv))
            {
                Ret.Message = "Erro ao Processar Pedido. Tipo de documento inválido";

                return Ret;
            }
            // Doc holds the converted code only while it is serialized, so a failed call leaves
            // the caller's code in place for a retry.
            Doc.TipoDocumento = TDocConv;

            var client = new RestClient(DadosAcesso.WsUrl);
            // The route carries the unconverted code while the JSON body carries the converted
            // one. If "X" converts to "Y", the route ends in "/X" and the body holds "Y".
            var request = new RestRequest("api/Primavera/Documentosv2/" + TDOc, Method.POST);

            string TAULConv = DadosAcesso.GetTipoDocumentoPeloCodigo(TAUL);

            string TFR = Utils.GetEnumDescription(TipoDocumento.FaturaRecibo);

            request.AddHeader("tipoaul", TAULConv);

            request.RequestFormat = DataFormat.Json;

            JsonSerializerSettings settings = new JsonSerializerSettings();
            // With this setting Newtonsoft writes dates in the "\/Date(milliseconds)\/" form
            // instead of ISO 8601. The same setting is used wherever a document is serialized in
            // this class.
            settings.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;

            string ds = JsonConvert.SerializeObject(Doc, settings);
            Doc.TipoDocumento = TDOc;
            // The body is added as a ready-made string with the application/json content type, so
            // the Newtonsoft settings above decide the wire format instead of RestSharp's own
            // serializer.
            request.AddParameter("application/json", ds, ParameterType.RequestBody);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            // The reply is read by RestSharp into the envelope, not by Newtonsoft, so the date
            // setting above has no effect on the result.
            var response = client.Execute<APIResponse<Documento>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                // StatusDescription is the HTTP reason text, for example "Internal Server Error"
                // on a 500.
                Ret.Message = response.StatusDescription;
                return Ret;
            }
            else
            {
                if (response.Data == null)
                {
                    Ret.Message = "Erro ao Processar Pedido";
                    return Ret;
                }
                else
                {
                    // A reply the server marks as failed and a successful reply with no document
                    // are treated alike, and the server's message is passed on.
                    if (!response.Data.Success || response.Data.Dados == null)
                    {
                        Ret.Message = response.Data.Message;
                        return Ret;
                    }
                    else
                    {
                        if (response.Data.Dados != null)
                        {
                            // The server returns its own converted code. Putting TDOc back keeps
                            // the caller working in local codes only.
                            response.Data.Dados.TipoDocumento = TDOc;

                            // For FaturaRecibo the nested settlement document is tagged with the
                            // local AutoLiquidacao description, not the converted code sent in the
                            // header.
                            if (TDOc == TFR)
                            {
                                response.Data.Dados.DocLiquidacao.TipoDocumento = TAUL;
                            }

                        }

                        Ret.Message = response.Data.Message;
                        Ret.Dados = response.Data.Dados;
                        Ret.Success = true;
                        return Ret;
                    }
                }

            }
        }


        /// <summary>
        /// Follows the same conversion as CriaDocumento but posts to the fixed Pendentes route. It
        /// returns the created document or null, with the reason in Msg. Success is not checked:
        /// any Dados present is returned, and Msg takes the server message either way.
        /// </summary>
        public Documento CriaPendente(Documento Doc, out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            // Msg is set only after the access check, since that branch assigns its own text and
            // returns.
            Msg = "";

            string TDOc = Doc.TipoDocumento;
            string TDocConv = DadosAcesso.GetTipoDocumentoPeloCodigo(Doc.TipoDocumento);
            if (string.IsNullOrWhiteSpace(TDocConv))
            {
                Msg = "Erro ao Processar Pedido. Tipo de documento inválido";

                return null;
            }
            // From here Doc holds the converted code until the reply is handled. Every return
            // below sets TDOc back on Doc first.
            Doc.TipoDocumento = TDocConv;

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Pendentes", Method.POST);

            request.RequestFormat = DataFormat.Json;

            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;

            string ds = JsonConvert.SerializeObject(Doc, settings);

            request.AddParameter("application/json", ds, ParameterType.RequestBody);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<Documento>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                Doc.TipoDocumento = TDOc;
                return null;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    Doc.TipoDocumento = TDOc;
                    return null;
                }
                else
                {
                    // The server message is passed on even when Dados is present, so a non-empty
                    // Msg does not mean the call failed.
                    Msg = response.Data.Message;
                    if (response.Data.Dados != null)
                    {
                        // This restores the caller's local code on the created document, matching
                        // what CriaDocumento does.
                        response.Data.Dados.TipoDocumento = TDOc;

                    }

                    Doc.TipoDocumento = TDOc;
                    return response.Data.Dados;
                }

            }
        }




        /// <summary>
        /// Posts the list of documents to settle and returns the created receipt, or null, with the
        /// reason in Msg. The payment mode, series, receipt type, the two movement types and the
        /// bank account go in headers, and the documents go in the body.
        /// </summary>
        public Documento CriaRecibo(List<Documento> LstDoc, string ModoPag, string serie, TipoDocumento TipoDoc, out string Msg, string ContaBancaria)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            Msg = "";

            // Only ModoPag is normalized. Serie and ContaBancaria go into their headers as given.
            if (ModoPag == null) { ModoPag = ""; }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Recibos/", Method.POST);
            request.AddHeader("modopag", ModoPag);
            request.AddHeader("serie", serie);

            // The enum goes to its description and then to the server code. Unlike the create
            // methods, a blank result here does not stop the call.
            string TDoc = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDoc));

            string TFac = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.MovDebitoContaCorrenteFac));
            string TRGC = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.MovCreditoContaCorrenteRGC));

            request.AddHeader("tipodoc", TDoc);
            request.AddHeader("tipofac", TFac);
            request.AddHeader("tiporgc", TRGC);

            request.AddHeader("Contabanc", ContaBancaria);
            request.RequestFormat = DataFormat.Json;
            // AddBody uses RestSharp's own serializer and picks the format from RequestFormat when
            // it is called, so RequestFormat must be set first. The Newtonsoft date setting used
            // elsewhere does not apply to this body.
            request.AddBody(LstDoc);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<Documento>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return null;
                }
                else
                {
                    Msg = response.Data.Message;
                    if (response.Data.Dados != null)
                    {
                        // The result is tagged with the local description of TipoDoc, not the
                        // converted code sent in the tipodoc header.
                        response.Data.Dados.TipoDocumento = Utils.GetEnumDescription(TipoDoc);

                    }

                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Requests an export file for a date range and returns its bytes, with a suggested file
        /// name and any server message. A non-200 status or an empty envelope gives null with a
        /// message. A valid envelope without bytes gives null with the server's message.
        /// </summary>
        public byte[] CriarSAFT(DateTime DataInicial, DateTime DataFinal, int Tipo, out string Msg, out string NomeFicheiro)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                NomeFicheiro = "";
                Msg = "Sem dados de acesso";
                return null;
            }

            // The name is built locally before the request, from the access-data NIF and both
            // dates as eight-digit yyyyMMdd stamps. For NIF 123 it reads "SAFT123_", start, "-",
            // end, ".xml".
            NomeFicheiro = "SAFT" + DadosAcesso.Nif + "_" + DataInicial.ToString("yyyyMMdd") + "-" + DataFinal.ToString("yyyyMMdd") + ".xml";
            Msg = "";

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/exp/saft", Method.GET);

            request.RequestFormat = DataFormat.Json;
            // Tipo and both dates go as query parameters. The dates are passed as DateTime values,
            // so their text form comes from RestSharp's conversion and not from the yyyyMMdd
            // format used for the name.
            request.AddParameter("tipo", Tipo);
            request.AddParameter("di", DataInicial);
            request.AddParameter("df", DataFinal);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<byte>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return null;
                }
                else
                {
                    // The server message is set whenever an envelope arrives, including the case
                    // where no bytes come back.
                    Msg = response.Data.Message;

                    if (response.Data.Dados != null)
                    { return response.Data.Dados.ToArray(); }
                    else
                    { return null; }
                }

            }
        }



        /// <summary>
        /// Posts the list of request ids and returns each request's status, or null on missing
        /// access data, failure, an empty envelope or missing data. When Mocambique is true, some
        /// server type codes are renamed in place before returning.
        /// </summary>
        public List<DocRequestInfo> VerificarPedidos(List<GuidPedidos> ListaGuids, bool Mocambique)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/verificar", Method.POST);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            // Serialized with default Newtonsoft settings. The Microsoft date format used for
            // documents is not applied here.
            string ds = JsonConvert.SerializeObject(ListaGuids);
            request.AddParameter("application/json", ds, ParameterType.RequestBody);

            var response = client.Execute<APIResponse<List<DocRequestInfo>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            else
            {
                if (response.Data == null)
                { return null; }
                else
                {
                    if (response.Data.Dados != null)
                    {
                        // FAP and FAC become FA, NCR becomes NC, and FAR becomes FR. Other codes
                        // are left as they are. No new code matches a later test, so each item is
                        // renamed at most once.
                        if (Mocambique)
                        {
                            foreach (var Doc in response.Data.Dados)
                            {
                                if (Doc.TipoDoc == "FAP" || Doc.TipoDoc == "FAC")
                                {
                                    Doc.TipoDoc = "FA";
                                }
                                if (Doc.TipoDoc == "NCR")
                                {
                                    Doc.TipoDoc = "NC";
                                }
                                if (Doc.TipoDoc == "FAR")
                                {
                                    Doc.TipoDoc = "FR";
                                }
                            }
                        }
                        return response.Data.Dados;
                    }

                    else { return null; }
                }
            }


        }
        /// <summary>
        /// Prints each document in turn through ImprimirDocumentos, so each one costs a separate
        /// request, and default-route documents also read the fine table each time. Documents that
        /// fail to print are skipped without notice, and the remaining PDFs are merged in list
        /// order by Utils.JuntarVariosPDFsNumSo.
        /// </summary>
        public byte[] ImprimirListaDocumentosVenda(List<Documento> LstDocs, int IdVia, bool A5, bool ComLogotipo, string IBAN, string cnnIdent, double txaEuroMetical)
        {

            List<Stream> LstPdfs = new List<Stream>();

            foreach (Documento D in LstDocs)
            {
                byte[] Pdf = ImprimirDocumentos(D, A5, ComLogotipo, IBAN, cnnIdent, IdVia, txaEuroMetical);
                if (Pdf != null)
                {
                    // Each PDF is wrapped in its own stream because the merge helper takes a list
                    // of streams, not byte arrays.
                    Stream stream = new MemoryStream(Pdf);

                    LstPdfs.Add(stream);
                }
            }

            return Utils.JuntarVariosPDFsNumSo(LstPdfs);
        }

        /// <summary>
        /// Posts a settlement document as it is, with no type-code conversion, and returns the
        /// server's version or null, with the reason in Msg. Any Dados in a received envelope is
        /// returned without checking Success.
        /// </summary>
        public DocumentoLiquidacao RecuperaAUL_FaturaRecibo(DocumentoLiquidacao Doc, out string Msg)
        {
            Msg = "";

            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/recuperar/AUL/FR", Method.POST);

            request.RequestFormat = DataFormat.Json;
            // Uses the same Microsoft date format as the create methods, so dates in Doc are
            // written as "\/Date(...)\/".
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;

            string ds = JsonConvert.SerializeObject(Doc, settings);

            request.AddParameter("application/json", ds, ParameterType.RequestBody);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<DocumentoLiquidacao>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return null;
                }
                else
                {
                    Msg = response.Data.Message;

                    return response.Data.Dados;

                }
            }


        }


        /// <summary>
        /// Fetches a document by type, series and number.
        /// </summary>
        public Documento GetDadosDocumento(string CodTipoDoc, string Serie, int Numero, out string Msg)
        {
            Msg = "";

            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            // The converted code goes in the route, not the caller's code. If the code converts to
            // "Y", series "A" and number 12 give ".../Dados/Y/A/12".
            string TDocConv = DadosAcesso.GetTipoDocumentoPeloCodigo(CodTipoDoc);
            if (string.IsNullOrWhiteSpace(TDocConv))
            {
                Msg = "Erro ao Processar Pedido. Tipo de documento inválido";

                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Dados/" + TDocConv + "/" + Serie + "/" + Numero, Method.GET);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<Documento>>(request);


            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return null;
                }
                else
                {
                    Msg = response.Data.Message;
                    if (response.Data.Dados != null)
                    {
                        // Writes the caller's code back over the server's code, as the create
                        // methods do.
                        response.Data.Dados.TipoDocumento = CodTipoDoc;
                    }
                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Returns the current-account lines for one NIF over a date range, or null with the reason
        /// in Msg. Unlike most list getters, it passes Dados on as it is, so a reply with no data
        /// also gives null.
        /// </summary>
        public List<ExtratoDocumentosContaCorrente> GetExtratoDocumentosContaCorrente(string NIF, DateTime DataInicio, DateTime DataFim, out string Msg)
        {
            Msg = "";

            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }


            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/ExtratoCC", Method.GET);

            request.RequestFormat = DataFormat.Json;
            // The NIF travels as a query parameter, while the dates go as yyyyMMdd headers, for
            // example eight digits such as "20240131".
            request.AddParameter("NIF", NIF);
            request.AddHeader("datainicio", DataInicio.ToString("yyyyMMdd"));
            request.AddHeader("datafim", DataFim.ToString("yyyyMMdd"));

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<ExtratoDocumentosContaCorrente>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return null;
                }
                else
                {
                    Msg = response.Data.Message;
                    return response.Data.Dados;

                }

            }


        }
        /// <summary>
        /// Cancels a receipt and returns the envelope's Success flag, with the server message in
        /// Msg. The type code is converted for the request and written back onto Doc on every path
        /// after the check.
        /// </summary>
        public bool AnularRecibo(DocumentoLiquidacao Doc, out string Msg)
        {
            Msg = "";

            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return false;
            }


            string TDOc = Doc.TipoDocumento;
            string TDocConv = DadosAcesso.GetTipoDocumentoPeloCodigo(Doc.TipoDocumento);
            if (string.IsNullOrWhiteSpace(TDocConv))
            {
                Msg = "Erro ao Processar Pedido. Tipo de documento inválido";

                return false;
            }
            Doc.TipoDocumento = TDocConv;


            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Recibos/Anular", Method.POST);

            request.RequestFormat = DataFormat.Json;

            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;

            string ds = JsonConvert.SerializeObject(Doc, settings);

            request.AddParameter("application/json", ds, ParameterType.RequestBody);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            // Only Success and Message of the reply are used. The string payload is ignored.
            var response = client.Execute<APIResponse<string>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                Doc.TipoDocumento = TDOc;
                return false;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    Doc.TipoDocumento = TDOc;
                    return false;
                }
                else
                {

                    Doc.TipoDocumento = TDOc;
                    Msg = response.Data.Message;
                    return response.Data.Success;
                }

            }
        }

        /// <summary>
        /// Lists receipt lines the server reports for correction, or null with the reason in Msg.
        /// The route ends with the local Recibo description, which is not passed through
        /// GetTipoDocumentoPeloCodigo, unlike most type codes in this class.
        /// </summary>
        public List<LinhasLiq> GetRecibosParaCorrigir(out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            string TipoDoc = Utils.GetEnumDescription(TipoDocumento.Recibo);
            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Recibos/Rep/" + TipoDoc, Method.GET);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<LinhasLiq>>>(request);


            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return null;
                }
                else
                {
                    Msg = response.Data.Message;
                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Cancels a document by id, sent as a header with no body. Observacoes and Motivo are
        /// always sent empty. It returns the envelope's Success flag, with the server message in
        /// Msg on both outcomes.
        /// </summary>
        public bool AnulaDoc(string _idDoc, out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return false;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Documentos/Anula", Method.POST);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            request.AddHeader("IdDoc", _idDoc);

            request.AddHeader("Observacoes", "");
            request.AddHeader("Motivo", "");

            var response = client.Execute<APIResponse<string>>(request);


            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return false;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return false;
                }
                else
                {
                    if (!response.Data.Success)
                    {
                        Msg = response.Data.Message;
                        return false;
                    }
                    else
                    {
                        Msg = response.Data.Message;
                        return true;
                    }


                }

            }
        }

        /// <summary>
        /// Has the same shape as AnulaDoc, with the same empty Observacoes and Motivo headers, but
        /// posts to the AnulaNotaLancamento route.
        /// </summary>
        public bool AnulaNotaLancamento(string _idDoc, out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return false;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Documentos/AnulaNotaLancamento", Method.POST);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            request.AddHeader("IdDoc", _idDoc);

            request.AddHeader("Observacoes", "");
            request.AddHeader("Motivo", "");

            var response = client.Execute<APIResponse<string>>(request);


            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return false;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return false;
                }
                else
                {
                    if (!response.Data.Success)
                    {
                        Msg = response.Data.Message;
                        return false;
                    }
                    else
                    {
                        Msg = response.Data.Message;
                        return true;
                    }


                }

            }
        }

        /// <summary>
        /// Returns the open lines for all entities. Missing access data and a non-200 status give
        /// null, while an empty envelope or missing data give an empty list, so callers must handle
        /// both.
        /// </summary>
        public List<LinhaPendentes> GetLinhasPendentes(out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            // All three codes are converted server codes sent as headers, so the server can tell
            // the movement documents apart from regular invoices.
            string TDocFac = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.MovDebitoContaCorrenteFac));
            string TDocRGC = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.MovCreditoContaCorrenteRGC));

            string TFA = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.Fatura));


            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Pendentes/LinhasDocPendentes", Method.GET);

            request.AddHeader("tipofac", TDocFac);
            request.AddHeader("tiporgc", TDocRGC);
            request.AddHeader("tipofa", TFA);
            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<LinhaPendentes>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {


                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new List<LinhaPendentes>();
                }
                else
                {
                    Msg = response.Data.Message;
                    if (response.Data.Dados == null)
                    {
                        return new List<LinhaPendentes>();

                    }

                    return response.Data.Dados;

                }

            }
        }




        /// <summary>
        /// Like the overload above, but with the NIF appended to the route so the server returns
        /// one entity's open lines. The same three headers are sent, and their order does not
        /// matter.
        /// </summary>
        public List<LinhaPendentes> GetLinhasPendentes(string Nif, out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            string TDocFac = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.MovDebitoContaCorrenteFac));
            string TDocRGC = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.MovCreditoContaCorrenteRGC));
            string TFA = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.Fatura));


            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Pendentes/LinhasDocPendentes/" + Nif, Method.GET);
            request.AddHeader("tipofa", TFA);
            request.AddHeader("tipofac", TDocFac);
            request.AddHeader("tiporgc", TDocRGC);
            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<LinhaPendentes>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {


                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new List<LinhaPendentes>();
                }
                else
                {
                    Msg = response.Data.Message;
                    if (response.Data.Dados == null)
                    {
                        return new List<LinhaPendentes>();

                    }

                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Looks up the type of one document id. A blank id returns "" at once without a request.
        /// Every other failure also returns "", never null, with the reason in Msg.
        /// </summary>
        public string GetDcIdDocTipoDOC(string IdDoc, out string Msg)
        {
            if (string.IsNullOrWhiteSpace(IdDoc))
            {
                Msg = "";
                return "";
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/TipoDoc/" + IdDoc, Method.GET);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<string>>(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return "";
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return "";
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return "";
                    }

                    return response.Data.Dados;

                }

            }
        }


        /// <summary>
        /// Returns the whole id-to-type map. Missing access data gives null, while every later
        /// failure gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetDcIdDocTipoDOC(out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/TipoDoc", Method.GET);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<Dictionary<string, string>>>(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new Dictionary<string, string>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new Dictionary<string, string>();
                }
                else
                {
                    Msg = response.Data.Message;
                    if (response.Data.Dados == null)
                    {
                        return new Dictionary<string, string>();
                    }
                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Lists the document series. Only missing access data gives null. HTTP failure, an empty
        /// envelope or missing data all give an empty list.
        /// </summary>
        public List<SeriesDocs> GetSeriesTipoDOC(out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Series/Lista", Method.GET);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<SeriesDocs>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<SeriesDocs>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new List<SeriesDocs>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<SeriesDocs>();
                    }
                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Same as GetSeriesTipoDOC, but reads from the receipt series route.
        /// </summary>
        public List<SeriesDocs> GetSeriesTipoDOCRE(out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/SeriesRecibos/Lista", Method.GET);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<SeriesDocs>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<SeriesDocs>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new List<SeriesDocs>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<SeriesDocs>();
                    }
                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Missing access data and a non-200 status give null, while an empty envelope or missing
        /// data give an empty list.
        /// </summary>
        public List<LinhasLiq> GetLinhasRecibosSemValores(DateTime DataInicio, DateTime DataFim, out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Recibos/LinhasSemValores", Method.GET);

            request.RequestFormat = DataFormat.Json;

            // The dates are sent as yyyyMMdd headers rather than query parameters, as in the other
            // range queries in this class.
            request.AddHeader("datainicio", DataInicio.ToString("yyyyMMdd"));
            request.AddHeader("datafim", DataFim.ToString("yyyyMMdd"));

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<LinhasLiq>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new List<LinhasLiq>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<LinhasLiq>();
                    }
                    return response.Data.Dados;

                }

            }


        }

        /// <summary>
        /// Uses the same date headers and return cases as GetLinhasRecibosSemValores, but returns
        /// lines in the LinhaPendentes shape from the LinhasDocumentos route.
        /// </summary>
        public List<LinhaPendentes> GetLinhasDocumentos(DateTime DataInicio, DateTime DataFim, out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/LinhasDocumentos", Method.GET);

            request.RequestFormat = DataFormat.Json;

            request.AddHeader("datainicio", DataInicio.ToString("yyyyMMdd"));
            request.AddHeader("datafim", DataFim.ToString("yyyyMMdd"));

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<LinhaPendentes>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return null;
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new List<LinhaPendentes>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<LinhaPendentes>();
                    }
                    return response.Data.Dados;

                }

            }

        }


        /// <summary>
        /// Posts the series list and returns the last document date for each series, or an empty
        /// list on any failure. Only four document types add a suffix to the route. Any other TP
        /// leaves the base route unchanged.
        /// </summary>
        public List<DataUltimoDocumento> DaUltimaDataDocumento(out string Msg, List<DocSerie> docsSeries, TipoDocumento TP)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            string Query = "api/Primavera/Documentosv2/DataUtltimodocumentoPorSerie";



            // At most one of these tests matches, since TP holds a single value. FaturaProForma,
            // for example, gives ".../DataUtltimodocumentoPorSerie/FP".
            if (TP == TipoDocumento.FaturaRecibo)
            {
                Query += "/FR";
            }
            if (TP == TipoDocumento.Fatura)
            {
                Query += "/FA";
            }
            if (TP == TipoDocumento.NotaDeCredito)
            {
                Query += "/NC";

            }
            if (TP == TipoDocumento.FaturaProForma)
            {
                Query += "/FP";
            }
            string seriesSerialized = JsonConvert.SerializeObject(docsSeries);


            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest(Query, Method.POST);

            request.RequestFormat = DataFormat.Json;

            request.AddParameter("application/json", seriesSerialized, ParameterType.RequestBody);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<DataUltimoDocumento>>>(request);

            // A non-200 status, an empty envelope and missing data are merged into one generic
            // message, and the status description is dropped.
            if (response.StatusCode != HttpStatusCode.OK || response.Data == null || response.Data.Dados == null)
            {
                Msg = "Erro ao Processar Pedido";
                return new List<DataUltimoDocumento>();
            }
            else
            {
                Msg = response.Data.Message;
                return response.Data.Dados;
            }

        }

        /// <summary>
        /// Lists document states from the server. Only missing access data gives null; every other
        /// failure gives an empty list, with the reason in Msg.
        /// </summary>
        public List<EstadoDocumento> GetDocsAnuladosOuTerminados(out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/EstadoDocumentos", Method.GET);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<EstadoDocumento>>>(request);


            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<EstadoDocumento>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new List<EstadoDocumento>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<EstadoDocumento>();
                    }
                    return response.Data.Dados;

                }

            }
        }


        /// <summary>
        /// Works the same way as GetDocsAnuladosOuTerminados, but reads from the TipoDocNatureza
        /// route.
        /// </summary>
        public List<TipoDocNatureza> GetNaturezaDocs(out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/TipoDocNatureza", Method.GET);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<TipoDocNatureza>>>(request);


            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<TipoDocNatureza>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new List<TipoDocNatureza>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<TipoDocNatureza>();
                    }
                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Works the same way as the other list getters, returning plain strings from the CAE
        /// route.
        /// </summary>
        public List<string> GetCAE(out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/CAE", Method.GET);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<string>>>(request);


            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<string>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao Processar Pedido";
                    return new List<string>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<string>();
                    }
                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Posts the ids as a JSON array, for example ["a","b"], and returns their pending values.
        /// Only missing access data gives null.
        /// </summary>
        public List<ValorPendente> ValorPendente(List<string> Ids, out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/GetValorPendente", Method.POST);

            string idsSerializados = JsonConvert.SerializeObject(Ids);
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("application/json", idsSerializados, ParameterType.RequestBody);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<ValorPendente>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<ValorPendente>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<ValorPendente>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<ValorPendente>();
                    }
                    return response.Data.Dados;

                }

            }


        }


        /// <summary>
        /// Sends the converted movement-document codes as headers and returns the matching lines.
        /// Only missing access data gives null; every other failure gives an empty list.
        /// </summary>
        public List<ExtratoDocumentosContaCorrente> GetNotasLancamento(out string Msg)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/GetNotasLancamento", Method.GET);

            string TDocFac = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.MovDebitoContaCorrenteFac));
            string TDocRGC = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.MovCreditoContaCorrenteRGC));


            string TDoc = DadosAcesso.GetTipoDocumentoPeloCodigo(Utils.GetEnumDescription(TipoDocumento.Fatura));

            request.AddHeader("tipofac", TDocFac);
            request.AddHeader("tiporgc", TDocRGC);

            request.RequestFormat = DataFormat.Json;

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<ExtratoDocumentosContaCorrente>>>(request);


            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<ExtratoDocumentosContaCorrente>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<ExtratoDocumentosContaCorrente>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    { return new List<ExtratoDocumentosContaCorrente>(); }
                    return response.Data.Dados;

                }
            }
        }

        /// <summary>
        /// Has no message output. Null means missing access data, and every other failure gives an
        /// empty list, so an error looks the same to the caller as having no pending documents.
        /// </summary>
        public List<DocumentosPendentes> GetDocumentosPendentesParaMultas()
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {

                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/PendentesParaMultas", Method.GET);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<DocumentosPendentes>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return new List<DocumentosPendentes>();
            }
            else
            {
                if (response.Data == null)
                {
                    return new List<DocumentosPendentes>();
                }
                else
                {
                    if (response.Data.Dados == null)
                    {
                        return new List<DocumentosPendentes>();
                    }
                    return response.Data.Dados;

                }

            }
        }



        /// <summary>
        /// Msg is a ref parameter and is cleared first, so a leftover value from the caller never
        /// survives a call. GetCodigosIVA and GetContasBancarias follow the same pattern.
        /// </summary>
        public List<ModosPagamento> GetModosPagamento(ref string Msg)
        {
            Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/ModosPagamento", Method.GET);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<ModosPagamento>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<ModosPagamento>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<ModosPagamento>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<ModosPagamento>();
                    }
                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Returns the VAT codes from the codigosIVA route. Only missing access data gives null;
        /// every other failure gives an empty list.
        /// </summary>
        public List<CodigosIVA> GetCodigosIVA(ref string Msg)
        {
            Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/codigosIVA", Method.GET);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<CodigosIVA>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<CodigosIVA>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<CodigosIVA>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<CodigosIVA>();
                    }
                    return response.Data.Dados;
                }
            }
        }

        /// <summary>
        /// Returns the bank accounts from the ContasBancarias route. Only missing access data gives
        /// null; every other failure gives an empty list.
        /// </summary>
        public List<ContasBancarias> GetContasBancarias(ref string Msg)
        {
            Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/ContasBancarias", Method.GET);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<ContasBancarias>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<ContasBancarias>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<ContasBancarias>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<ContasBancarias>();
                    }
                    return response.Data.Dados;

                }

            }


        }


        /// <summary>
        /// Posts the filter as JSON with default Newtonsoft settings and returns the matching
        /// history. Msg is not cleared first, but every path assigns it.
        /// </summary>
        public List<DocumentosHistorico> GetDocumentosHistorico(ref string Msg, DadosFiltro Filtro)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Historico", Method.POST);

            string filtroSerializado = JsonConvert.SerializeObject(Filtro);
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("application/json", filtroSerializado, ParameterType.RequestBody);


            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<DocumentosHistorico>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<DocumentosHistorico>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<DocumentosHistorico>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<DocumentosHistorico>();
                    }
                    return response.Data.Dados;

                }

            }

        }


        /// <summary>
        /// Posts the same filter type as GetDocumentosHistorico to the v2 account-statement route.
        /// Only missing access data gives null; every other failure gives an empty list.
        /// </summary>
        public List<ContaCorrenteEstruturadaV2> GetContaCorrente(ref string Msg, DadosFiltro Filtro)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/ExtratoCCGeral/v2", Method.POST);

            string filtroSerializado = JsonConvert.SerializeObject(Filtro);
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("application/json", filtroSerializado, ParameterType.RequestBody);


            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<ContaCorrenteEstruturadaV2>>>(request);


            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<ContaCorrenteEstruturadaV2>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<ContaCorrenteEstruturadaV2>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<ContaCorrenteEstruturadaV2>();
                    }
                    return response.Data.Dados;

                }

            }
        }

        /// <summary>
        /// Returns the settlements for all entities. Only missing access data gives null; every
        /// other failure gives an empty list.
        /// </summary>
        public List<Liquidacao> GetLiquidacoes(ref string Msg)
        {
            Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Liquidacoes", Method.GET);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<Liquidacao>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<Liquidacao>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<Liquidacao>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<Liquidacao>();
                    }
                    return response.Data.Dados;

                }

            }


        }

        /// <summary>
        /// Like the overload above, but with CodEntidade appended directly to the route text.
        /// </summary>
        public List<Liquidacao> GetLiquidacoes(ref string Msg, string CodEntidade)
        {


            Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/Liquidacoes/entidade/" + CodEntidade, Method.GET);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<Liquidacao>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<Liquidacao>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<Liquidacao>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<Liquidacao>();
                    }
                    return response.Data.Dados;

                }

            }

        }

        /// <summary>
        /// Returns the settlement lines for all entities, with the same null and empty-list cases
        /// as GetLiquidacoes.
        /// </summary>
        public List<LinhasLiquidacao> GetLinhasLiquidacoes(ref string Msg)
        {


            Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/LinhasLiquidacoes", Method.GET);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<LinhasLiquidacao>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<LinhasLiquidacao>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<LinhasLiquidacao>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<LinhasLiquidacao>();
                    }
                    return response.Data.Dados;

                }

            }


        }

        /// <summary>
        /// Like the overload above, but with CodEntidade appended directly to the route text.
        /// </summary>
        public List<LinhasLiquidacao> GetLinhasLiquidacoes(ref string Msg, string CodEntidade)
        {


            Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }
            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest("api/Primavera/Documentosv2/LinhasLiquidacoes/entidade/" + CodEntidade, Method.GET);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = client.Execute<APIResponse<List<LinhasLiquidacao>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<LinhasLiquidacao>();
            }
            else
            {
                if (response.Data == null)
                {
                    Msg = "Erro ao processar pedido";
                    return new List<LinhasLiquidacao>();
                }
                else
                {
                    Msg = response.Data.Message;

                    if (response.Data.Dados == null)
                    {
                        return new List<LinhasLiquidacao>();
                    }
                    return response.Data.Dados;

                }

            }
        }


        /// <summary>
        /// Hands the call to WsService with the same access data and a route ending in the year n.
        /// How the reply and Msg are handled is decided by GET_Dados, not by the code here.
        /// </summary>
        public List<DocumentosHistorico> GetListaDocumentosAgendas(ref string Msg, int AnoLetivo)
        {
            Msg = "";
            WsService Ws = new WsService(DadosAcesso, "api/Primavera/Documentosv2/Agendas/Anoletivo/" + AnoLetivo);

            return Ws.GET_Dados<DocumentosHistorico>(ref Msg);
        }
    }
}
