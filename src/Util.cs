/*
 * Builds, signs and sends electronic invoice recipient-manifestation events, and queries the
 * distribution service for one access key, through SOAP client classes found and created by
 * reflection. EnviaManDest validates its arguments, builds a TEvento from the schema types, signs
 * it with the certificate found by name, wraps it in a TEnvEvento batch, and passes it to
 * ExecutaServico, which aligns header and payload versions, attaches the certificate and invokes
 * the web method chosen by payload type. consChNFe builds a TDistDFeInt, optionally validates it
 * against an XSD on disk, sends it the same way, and gunzips every returned document into one
 * string. Both public methods set the shared fields (environment, model, state code, certificate)
 * before ClientProxyFactory and GetAmbWebService read them, so those fields must be filled before
 * a client is created. Failures come back to callers as a numeric cStat and a "code - message"
 * text rather than as exceptions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Garlavel.SchemaXML;

namespace Garlavel
{
    /// <summary>
    /// Each instance keeps the certificate, environment, model and state code between calls, and
    /// every public call overwrites what an earlier call left there.
    /// </summary>
    public class Util
    {
        #region Atributos
        /// <summary>
        /// Chosen in EnviaManDest from the model digits of the key; GetAmbWebService picks the
        /// namespace prefix from it.
        /// </summary>
        private TMod fMod;
        /// <summary>
        /// Written by both public methods; GetAmbWebService and the manifestation branch of
        /// ClientProxyFactory read it to pick the client namespace.
        /// </summary>
        private TAmb fAmbiente;
        /// <summary>
        /// Its XmlEnum name becomes the cUF header value; GetAmbWebService overwrites it when the
        /// service is ConsultaDFe.
        /// </summary>
        private TCodUfIBGE fUF;
        /// <summary>
        /// Cached signing and TLS client certificate; InicializaServico only looks it up again when
        /// this is null.
        /// </summary>
        private X509Certificate2 fCertificado = null;
        /// <summary>
        /// Titular name passed to Certificado.BuscaNome whenever the certificate is looked up.
        /// </summary>
        private string fNomeCertificado;
        /// <summary>
        /// Only its initializer assigns it in this class, so GetAmbWebService takes the Normal
        /// branch and appends "RS".
        /// </summary>
        private TNFeInfNFeIdeTpEmis fEmissao = TNFeInfNFeIdeTpEmis.Normal;
        #endregion

        //Nome do Certificado (titular)
        public int PegaNomeCertificado(ref string nome, out string msgResultado)
        {
            // Null is turned into empty so the ToLower and IsNullOrEmpty calls below cannot throw
            // on it.
            if (nome == null)
                nome = string.Empty;
            int cStat = -1;
            msgResultado = "";
            bool isFalha = false;
            bool cancelouUsuario = false;
            // Any exception from the lookup counts as a failure and is not propagated; the outcome
            // is then read from isFalha and whether a certificate came back.
            try { fCertificado = Certificado.BuscaNome(nome, out cancelouUsuario); }
            catch (Exception) { fCertificado = null; isFalha = true; }
            // Three outcomes: the lookup threw (5403), nothing was chosen (5404), or a certificate
            // exists and is compared with the requested name.
            if (fCertificado == null)
            {
                if (isFalha)
                {
                    cStat = 5403;
                    msgResultado = "Erro: Falha ao acessar certificado digital" +
                        (string.IsNullOrEmpty(nome) ? "" : string.Format(" [{0}]", nome));
                }
                else
                {
                    cStat = 5404;
                    msgResultado = "Erro: Nenhum certificado digital selecionado";
                }
            }
            else if (!string.IsNullOrEmpty(nome.ToLower()) &&
                    (this.fCertificado.SubjectName.Name.ToLower() == nome.ToLower() ||
                     this.fCertificado.SubjectName.Name == nome.ToLower()))
            {
                // Matching compares the subject distinguished name with nome ignoring case, so
                // nome "cn=abc" matches subject "CN=ABC".
                cStat = 5401;
                msgResultado = "Foi selecionado um Certificado com o nome informado";
            }
            else
            {
                // When the chosen certificate does not match, the ref parameter is replaced with
                // its subject name so the caller learns which one was picked.
                nome = this.fCertificado.SubjectName.Name;
                cStat = 5402;
                msgResultado = string.Format("Foi Selecionado o certificado" +
                    " de [{0}] na caixa de diálogo de escolha do certificado digital", nome);
            }
            // The code is both prefixed to the message and returned, e.g. 5404 yields "5404 -
            // Erro: Nenhum certificado digital selecionado".
            msgResultado = string.Format("{0} - {1}", cStat, msgResultado);
            return cStat;
        }

        /// <summary>
        /// Sends one manifestation event for chaveNFe; returns the procEvento XML when the service
        /// answers with a per-event result, the batch return XML otherwise, and an empty string on
        /// any failure. proxy, usuario, senha and licenca are only passed on to the parameter
        /// check.
        /// </summary>
        public string EnviaManDest(string siglaWS, int tipoAmbiente, string nomeCertificado, string versao, out string msgDados, out string msgRetWS,
                                   out int cStat, out string msgResultado, string chaveNFe,
                                   string CNPJAutor, string dhEvento, int tpEvento, string xJust, out string nroProtocolo,
                                   out string dhProtocolo, string proxy, string usuario, string senha, string licenca)
        {
            // Every out parameter gets a value first so each early return leaves them defined.
            msgRetWS = "";
            dhProtocolo = "";
            nroProtocolo = "";
            msgDados = "";
            cStat = 0;
            fNomeCertificado = nomeCertificado;
            string vJust = xJust;
            // For event types other than 3 a missing or short justification becomes 15 spaces
            // before validation, e.g. tpEvento 0 with "abc"; for type 3 the short text is kept, so
            // validation rejects it with 6143.
            if (xJust == null || string.IsNullOrEmpty(vJust) || vJust.Length < 15)
            {
                if (tpEvento != 3)
                    vJust = new string(' ', 15);
            }

            // The caller's dhEvento is replaced by the current local time, so the date check in
            // validation always sees this generated value.
            dhEvento = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzzz");
            // Validation checks the event type and, for "operação não realizada" (tpEvento 3), the
            // justification.
            EnviaManDest_Valida_Parametros(siglaWS, tipoAmbiente, nomeCertificado, versao, out msgDados, out msgRetWS, out cStat, out msgResultado,
                                           chaveNFe, CNPJAutor, dhEvento, tpEvento, vJust, out nroProtocolo, out dhProtocolo, proxy, usuario,
                                           senha, licenca);
            // Validation messages carry no code prefix, unlike the other messages this method
            // returns.
            if (cStat != 0)
                return string.Empty;

            TEvento oEvento = null;
            TEnvEvento oEnvEvento = null;
            TRetEnvEvento oRetEnvEvento = null;
            // Only sequence 1 is ever sent; it feeds both the two-digit tail of the Id and
            // nSeqEvento.
            int nSeq = 1;

            String strTpEvento = "";
            TEventoInfEventoDetEventoDescEvento tDescMan = TEventoInfEventoDetEventoDescEvento.CienciaDaOperacao;
            TEventoInfEventoTpEvento tipoEvento = TEventoInfEventoTpEvento.CienciaDaOperacao;
            // Validation has already limited tpEvento to 0-3, so exactly one branch sets the event
            // code and both enum values.
            if (tpEvento == 0)
            {
                // ManDest=210200, Confirmação da Operação = 210200
                strTpEvento = "210200";
                tDescMan = TEventoInfEventoDetEventoDescEvento.ConfirmacaoOperacao;
                tipoEvento = TEventoInfEventoTpEvento.ConfirmacaoOperacao;
            }
            else if (tpEvento == 1)
            {
                // ManDest=210210, Ciencia da Operacao = 210210
                strTpEvento = "210210";
                tDescMan = TEventoInfEventoDetEventoDescEvento.CienciaDaOperacao;
                tipoEvento = TEventoInfEventoTpEvento.CienciaDaOperacao;
            }
            else if (tpEvento == 2)
            {
                //  ManDest=210220  Desconhecimento da Operação = 210220
                strTpEvento = "210220";
                tDescMan = TEventoInfEventoDetEventoDescEvento.DesconhecimentoDaOperacao;
                tipoEvento = TEventoInfEventoTpEvento.DesconhecimentoDaOperacao;
            }
            else if (tpEvento == 3)
            {
                // ManDest=210240 , Operacao não Realizada = 210240
                strTpEvento = "210240";
                tDescMan = TEventoInfEventoDetEventoDescEvento.OperacaoNaoRealizada;
                tipoEvento = TEventoInfEventoTpEvento.OperacaoNaoRealizada;

            }
            try
            {
                oEvento = (TEvento)XmlClassFactory("TEvento");
                oEvento.versao = versao;
                oEvento.infEvento = (TEventoInfEvento)XmlClassFactory("TEventoInfEvento");
                // Id is "ID", the six-digit event code, the key and the sequence in two digits;
                // tpEvento 1 gives "ID210210" followed by the key and "01".
                oEvento.infEvento.Id = string.Format("ID{0}{1}{2:00}", strTpEvento, chaveNFe, nSeq);
                // The same organ code is used for every event, whatever the key's leading state
                // digits are.
                oEvento.infEvento.cOrgao = TCOrgaoIBGE.Item91;
                oEvento.infEvento.Item = CNPJAutor;
                oEvento.infEvento.ItemElementName = ITCTypeCNPJCPF.CNPJ;
                oEvento.infEvento.chNFe = chaveNFe;
                // Taken from the clock again rather than from dhEvento, so the two can differ by
                // the time spent since.
                oEvento.infEvento.dhEvento = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzzz");
                oEvento.infEvento.nSeqEvento = nSeq.ToString();
                oEvento.infEvento.verEvento = TEventoInfEventoVerEvento.Item100;
                oEvento.infEvento.detEvento = (TEventoInfEventoDetEvento)XmlClassFactory("TEventoInfEventoDetEvento");
                oEvento.infEvento.detEvento.descEvento = tDescMan;
                oEvento.infEvento.detEvento.versao = TEventoInfEventoDetEventoVersao.Item100;
                // The element is set from the caller's original xJust only when one was given; the
                // padded vJust is not used here.
                if (!string.IsNullOrEmpty(xJust))
                {
                    oEvento.infEvento.detEvento.xJust = xJust;
                }
                // Validation allows only 1 or 2, so 1 maps to Producao and 2 to Homologacao.
                oEvento.infEvento.tpAmb = tipoAmbiente == 1 ? TAmb.Producao : TAmb.Homologacao;
                oEvento.infEvento.verEvento = TEventoInfEventoVerEvento.Item100;
                oEvento.infEvento.tpEvento = tipoEvento;
                oEnvEvento = (TEnvEvento)XmlClassFactory("TEnvEvento");
                oEnvEvento.versao = versao;
                // The size argument makes the factory call the array constructor, giving a
                // one-slot array that is filled once the event is signed.
                oEnvEvento.evento = (TEvento[])XmlClassFactory("TEvento[]", 1);
                // Series is read from key digits 22-24 and number from 25-33; series "001" and
                // number "000000123" give "67" + "1" + "123" + "1" = "6711231". A short or
                // non-numeric key throws here and ends as 999.
                oEnvEvento.idLote = GetIdLote('C', int.Parse(chaveNFe.Substring(25, 9)), int.Parse(chaveNFe.Substring(22, 3)));
                // Key digits 20-21 equal to "55" select Item55; any other value selects Item65.
                fMod = chaveNFe.Substring(20, 2) == "55" ? TMod.Item55 : TMod.Item65;
                // Copied from the event so that the manifestation branch of ClientProxyFactory
                // picks the namespace for this environment.
                fAmbiente = oEvento.infEvento.tpAmb;
                // The first two key digits become the state code by a plain numeric cast.
                fUF = GetCodUfIBGE(chaveNFe.Substring(0, 2));

                bool cancelouUsuario = false;
                // An exception from the lookup is reported as cancellation (5307), a null result
                // as 5405.
                try { fCertificado = Certificado.BuscaNome(fNomeCertificado); }
                catch (Exception) { fCertificado = null; cancelouUsuario = true; }
                if (fCertificado == null)
                {
                    if (cancelouUsuario)
                    {
                        cStat = 5307;
                        msgResultado = string.Format("{0} - {1}", cStat, "A operação foi cancelada pelo usuário. - vide FAQ - http://www.flexdocs.com.br/guiaNFe/FAQ.assinatura.html");
                    }
                    else
                    {
                        cStat = 5405;
                        msgResultado = string.Format("{0} - Erro: Nenhum certificado válido foi encontrado com o"
                                                                      + " nome [{1}] informado no repositório [MY do CurrentUser]",
                                                                      cStat, fNomeCertificado);
                    }
                    return string.Empty;
                }

                string xmlAss = null;
                AssinaturaDigital assDig = new AssinaturaDigital();
                // The serialized event is signed on its infEvento element with the certificate
                // just found.
                Situacoes e = assDig.Assinar(this.GetXML(oEvento), this.GetUri(SUris.Evento), fCertificado);
                if (e == Situacoes.OK)
                {
                    xmlAss = assDig.XMLStringAssinado;
                }
                else
                {
                    cStat = 5307;
                    msgResultado = string.Format("{0} - {1}", cStat, assDig.mensagemResultado);
                    return string.Empty;
                }
                // The signed string is read back into a TEvento so the object carries the
                // signature when it is placed in the batch.
                oEvento = (TEvento)this.CarregaXML_STR(xmlAss, "TEvento");
                oEnvEvento.evento[0] = oEvento;
                // msgDados receives the batch XML exactly as it is serialized for sending.
                msgDados = GetXML(oEnvEvento);
                // The manifestation flag forces the RecepcaoEvento namespace; the "4.00" header
                // version is later replaced by the batch's versao in ExecutaServico when they
                // differ. The using block disposes the client after the call.
                using (SoapHttpClientProtocol oServico = ClientProxyFactory(TServico.RecepcaoEvento, "4.00", true))
                {
                    oRetEnvEvento = this.EnviarEnvelopeEvento(oServico, oEnvEvento, ref msgRetWS);
                }
                // Batch status is taken first and then replaced by the first event result's status
                // when one exists, so callers see the event-level code.
                cStat = Convert.ToInt32(oRetEnvEvento.cStat);
                msgResultado = string.Format("{0} - {1}", cStat, oRetEnvEvento.xMotivo);
                if (oRetEnvEvento.retEvento != null && oRetEnvEvento.retEvento.Length > 0)
                {
                    cStat = Convert.ToInt32(oRetEnvEvento.retEvento[0].infEvento.cStat);
                    msgResultado = string.Format("{0} - {1}", cStat, oRetEnvEvento.retEvento[0].infEvento.xMotivo);
                    // The signed event and its result are paired, and the protocol number and
                    // registration time are copied to the out parameters.
                    TProcEvento oProcEvento = (TProcEvento)XmlClassFactory("TProcEvento");
                    oProcEvento.evento = oEvento;
                    oProcEvento.retEvento = oRetEnvEvento.retEvento[0];
                    nroProtocolo = oProcEvento.retEvento.infEvento.nProt;
                    dhProtocolo = oProcEvento.retEvento.infEvento.dhRegEvento;
                    return GetXML(oProcEvento);
                }
                // Without a per-event result the whole batch return is handed back instead.
                return GetXML(oRetEnvEvento);
            }
            catch (WebException e)
            {
                // ExecutaServico rethrows network errors unwrapped, including those raised inside
                // the reflected call, so they arrive here as 5011.
                cStat = 5011;
                msgResultado = String.Format("{0} - Erro: Falha na conexão: [{1}]", cStat, e.Message);
                return string.Empty;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                cStat = 5011;
                msgResultado = String.Format("{0} - Erro: Falha na conexão: [{1}]", cStat, e.Message);
                return string.Empty;
            }
            catch (Exception exc)
            {
                // Everything else, including parse errors on the key and wrapped client-creation
                // errors, ends as 999.
                cStat = 999;
                msgResultado = String.Format("{0} - Rejeição: Erro não catalogado [{1}]", cStat, exc.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Queries the distribution service for one key and returns all decompressed documents
        /// joined into one string. NSUXML and schemaXML describe the last document, and msgRetWS
        /// holds the raw service answer.
        /// </summary>
        public string consChNFe(string siglaWS, int tipoAmbiente, string nomeCertificado, string versao, out string msgDados, out string msgRetWS,
                                   out int cStat, out string msgResultado, string CNPJ, string chaveNFe,
                                   out string verAplic, out string NSUXML, out string schemaXML,
                                   string proxy, string usuario, string senha, string licenca)
        {
            fNomeCertificado = nomeCertificado;
            // Cast with no range check; GetAmbWebService only tests for Homologacao, so any other
            // value selects the production distribution namespace.
            fAmbiente = (TAmb)tipoAmbiente;
            schemaXML = "";
            NSUXML = "";
            verAplic = "";
            cStat = 0;
            msgResultado = "";
            msgDados = "";
            msgRetWS = "";
            TDistDFeInt oConsManifDest = (TDistDFeInt)XmlClassFactory("TDistDFeInt");
            oConsManifDest.ItemElementName = ITCTypeCNPJCPF.CNPJ;
            oConsManifDest.cUFAutor = TCodUfIBGE.RioGrandedoSul; // desprezado no servidor.
            oConsManifDest.cUFAutorSpecified = true;
            oConsManifDest.tpAmb = (TAmb)tipoAmbiente;
            oConsManifDest.versao = TVerDistDFe.Item101;
            oConsManifDest.Item = CNPJ;
            // The query item is the key-based form, carrying only chNFe.
            oConsManifDest.Item1 = new distDFeIntConsChNFe() { chNFe = chaveNFe };

            TRetDistDFeInt oRetConsManifDest = null;

            bool cancelouUsuario = false;
            // The certificate is checked before any network work so that a missing one returns at
            // once with 5307 or 5405.
            try { fCertificado = Certificado.BuscaNome(fNomeCertificado); }
            catch (Exception) { fCertificado = null; cancelouUsuario = true; }
            if (fCertificado == null)
            {
                if (cancelouUsuario)
                {
                    cStat = 5307;
                    msgResultado = string.Format("{0} - {1}", cStat, "A operação foi cancelada pelo usuário. - vide FAQ - http://www.flexdocs.com.br/guiaNFe/FAQ.assinatura.html");
                }
                else
                {
                    cStat = 5405;
                    msgResultado = string.Format("{0} - Erro: Nenhum certificado válido foi encontrado com o"
                                                                  + " nome [{1}] informado no repositório [MY do CurrentUser]",
                                                                  cStat, fNomeCertificado);
                }
                return string.Empty;
            }

            // msgDados is filled before schema validation, so it is set even when validation
            // rejects the request.
            msgDados = GetXML(oConsManifDest);

            //Validar o XML
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The schema sits under NFe_Util/Schemas/PL_NFeDistDFe_102 beside the executing
            // assembly; when the file is absent validation is skipped and the request is sent.
            path = System.IO.Path.Combine(path, "NFe_Util");
            path = System.IO.Path.Combine(path, "Schemas");
            path = System.IO.Path.Combine(path, "PL_NFeDistDFe_102");
            path = System.IO.Path.Combine(path, "distDFeInt_v1.01.xsd");
            if (System.IO.File.Exists(path))
            {
                ValidaXML vXML = new ValidaXML();
                if (!vXML.Validar(msgDados, path))
                {
                    // On a schema failure the message text itself is returned as the method result
                    // as well as being stored in msgResultado.
                    cStat = 5505;
                    return msgResultado = "5505 - Erro: XML não atende a especificação do Schema XML";
                }
            }

            StringBuilder xmlRetorno = new StringBuilder();
            // Created outside the try block, so an exception from ClientProxyFactory reaches the
            // caller; the finally block disposes the client on every other path.
            SoapHttpClientProtocol oServico = ClientProxyFactory(TServico.ConsultaDFe, "4.00");
            try
            {
                oRetConsManifDest = this.ConsultaDFe(oServico, oConsManifDest);
                // The return object is serialized again rather than passed on as received.
                msgRetWS = GetXML(oRetConsManifDest);
                verAplic = oRetConsManifDest.verAplic;
                cStat = Convert.ToInt32(oRetConsManifDest.cStat);
                msgResultado = string.Format("{0} - {1}", cStat, oRetConsManifDest.xMotivo);
                // With no batch or no docZip entries the result stays an empty string while cStat
                // and the message still come from the service.
                if (oRetConsManifDest.loteDistDFeInt != null && oRetConsManifDest.loteDistDFeInt.docZip != null)
                {
                    // Decompressed bytes are decoded as UTF-8.
                    UTF8Encoding enc = new UTF8Encoding();
                    // [bytes responsáveis pela compatação do GZipStream.]
                    byte[] dados = new byte[4096];
                    // [percorrer toda a coleção de documentos zipados retornados]
                    foreach (retDistDFeIntLoteDistDFeIntDocZip docZip in oRetConsManifDest.loteDistDFeInt.docZip)
                    {
                        // [últimos NSU sempre serão atualizados a cada iteração.]
                        NSUXML = docZip.NSU;
                        // NSU and schema are overwritten on each pass, so afterwards they describe
                        // the last document and stay empty when there is none.
                        schemaXML = docZip.schema;
                        // [descompactar para visão do manifesto do destinatário XML]
                        using (GZipStream unzip = new GZipStream(new MemoryStream(docZip.Value), CompressionMode.Decompress))
                        {
                            // [descompactando]
                            using (MemoryStream msXML = new MemoryStream())
                            {
                                // Read returns 0 only at the end of the stream, so the loop copies
                                // everything; the 4096-byte buffer is shared by all documents.
                                int countXML = 0;
                                do
                                {
                                    countXML = unzip.Read(dados, 0, dados.Length);
                                    if (countXML > 0)
                                        msXML.Write(dados, 0, countXML);
                                }
                                while (countXML > 0);
                                // NewLine sequences are removed first, then any lone '\n' or '\r'
                                // becomes a space: on Windows "<a>\r\n<b>" becomes "<a><b>", while
                                // "<a>\n<b>" becomes "<a> <b>". Documents are appended with no
                                // separator.
                                string X = enc.GetString(msXML.ToArray());
                                X = X.Replace(System.Environment.NewLine, "");
                                X = X.Replace('\n', ' ');
                                X = X.Replace('\r', ' ');
                                xmlRetorno.Append(X);
                            }
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // After a failure whatever was appended before it is still returned, together with
                // the error code.
                cStat = 5011;
                msgResultado = String.Format("{0} - Erro: Falha na conexão: [{1}]", cStat, e.Message);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                cStat = 5011;
                msgResultado = String.Format("{0} - Erro: Falha na conexão: [{1}]", cStat, e.Message);
            }
            catch (Exception exc)
            {
                cStat = 999;
                msgResultado = String.Format("{0} - Rejeição: Erro não catalogado [{1}]", cStat, exc.Message);
            }
            finally { if (oServico != null) oServico.Dispose(); }
            return xmlRetorno.ToString();
        }

        /// <summary>
        /// The raw XML answer is handed back through the ref parameter before being deserialized.
        /// </summary>
        private TRetEnvEvento EnviarEnvelopeEvento(SoapHttpClientProtocol oServico, TEnvEvento oEnvEvento, ref string xml)
        {
            xml = this.ExecutaServico(oServico, oEnvEvento);
            return (TRetEnvEvento)this.CarregaXML_STR(xml, "TRetEnvEvento");
        }

        /// <summary>
        /// The string is encoded to UTF-8 bytes and deserialized into the schema type named by
        /// stTipo.
        /// </summary>
        private object CarregaXML_STR(string XML, string stTipo)
        {
            Type oType = this.GetXMLType(stTipo);
            XmlSerializer serializer = new XmlSerializer(oType);
            MemoryStream memoryStream = new MemoryStream(this.StringToUTF8ByteArray(XML));
            return serializer.Deserialize(memoryStream);
        }

        private byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// -1 is the marker for the parameterless constructor; any other size goes to a
        /// one-argument constructor, which for "TEvento[]" makes an array of that length holding
        /// null entries.
        /// </summary>
        private object XmlClassFactory(string stType, int size = -1)
        {
            Type oType = this.GetXMLType(stType);
            if (size == -1)
            {
                return Activator.CreateInstance(oType);
            }
            return Activator.CreateInstance(oType, new Object[] { size});
        }

        private Type GetXMLType(string stType)
        {
            // Types are looked up by name only in Garlavel.SchemaXML. A misspelled name yields
            // null, and CreateInstance or XmlSerializer then throws.
            return Type.GetType("Garlavel.SchemaXML." + stType);
        }

        /// <summary>
        /// The nfe namespace is declared with an empty prefix, so elements are written without one.
        /// UTF8Encoding(false) keeps a byte order mark out of the bytes and out of the returned
        /// string.
        /// </summary>
        private string GetXML(object oXML)
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlSerializerNamespaces xn = new XmlSerializerNamespaces();
            xn.Add("", "http://www.portalfiscal.inf.br/nfe");
            XmlSerializer serializer = new XmlSerializer(oXML.GetType());
            XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, new UTF8Encoding(false));
            serializer.Serialize(xmlTextWriter, oXML, xn);
            byte[] bytes = memoryStream.ToArray();
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetString(bytes);
        }

        private string GetIdLote(char tipo, int numero, int serie, int sequencial = 1)
        {
            string sTipo;
            // The character code is written in decimal with at least two digits ('C' is 67).
            // Series and number are not padded, so the id length changes with their values.
            int iTipo = Convert.ToInt32(tipo);
            sTipo = iTipo.ToString("00");
            return string.Format("{0}{1}{2}{3}", sTipo, serie, numero, sequencial);
        }

        /// <summary>
        /// Gives the name of the element to be signed; a value outside the four cases yields null.
        /// </summary>
        private string GetUri(SUris tipo)
        {
            string sUri = null;
            switch (tipo)
            {
                case SUris.Autorizacao:
                    sUri = "infNFe";
                    break;
                case SUris.Cancelamento:
                    sUri = "infCanc";
                    break;
                case SUris.Initulizacao:
                    sUri = "infInut";
                    break;
                case SUris.Evento:
                    sUri = "infEvento";
                    break;
            }
            return sUri;
        }

        /// <summary>
        /// Same pattern as EnviarEnvelopeEvento, but the raw answer is not handed back to the
        /// caller.
        /// </summary>
        private TRetDistDFeInt ConsultaDFe(SoapHttpClientProtocol oServico, TDistDFeInt oEnvEvento)
        {
            var xml = this.ExecutaServico(oServico, oEnvEvento);
            return (TRetDistDFeInt)this.CarregaXML_STR(xml, "TRetDistDFeInt");
        }

        /// <summary>
        /// Builds the client type name
        /// "Garlavel.&lt;environment&gt;.&lt;service&gt;.&lt;class&gt;"; ConsultaDFe drops the
        /// service segment and manifestation replaces the whole prefix. ConsultaDFe in Homologacao
        /// gives "Garlavel.HAN.Distribuicao." plus the class name; a manifestation in Producao
        /// gives "Garlavel.PNF.AN.RecepcaoEvento." plus the class name.
        /// </summary>
        private SoapHttpClientProtocol ClientProxyFactory(TServico TipoServico, string versaoDados = "4.00", bool manifestacao = false)
        {
            string valueNameSpace = "";
            try
            {
                string stClasseServico = string.Empty;
                // The client class name comes from the ClasseServico attribute on the enum member;
                // an empty value throws, and when several attributes exist the last one wins.
                foreach (ClasseServico oClasse in TipoServico.GetType().GetField(TipoServico.ToString()).GetCustomAttributes(typeof(ClasseServico), false))
                {
                    if (string.IsNullOrEmpty(oClasse.value))
                    {
                        throw new Exception("Serviço não esta associado com nenhuma classe cliente.");
                    }
                    stClasseServico = oClasse.value;
                }
                if(TipoServico == TServico.ConsultaDFe)
                {
                    valueNameSpace = "Garlavel." + GetAmbWebService(TipoServico) + ".";
                }
                else
                {
                    // GetAmbWebService runs even when manifestation overrides the result, so it
                    // can still throw on an undefined environment and, for ConsultaDFe, sets fUF
                    // before the header reads it.
                    valueNameSpace = "Garlavel." + GetAmbWebService(TipoServico) + "." + TipoServico.ToString() + ".";
                }
                if (manifestacao)
                {
                    if (fAmbiente == TAmb.Producao)
                    {
                        valueNameSpace = "Garlavel.PNF.AN.RecepcaoEvento.";
                    }
                    else
                    {
                        valueNameSpace = "Garlavel.HNF.AN.RecepcaoEvento.";
                    }
                }
                string stNameSpaceCabec = "Garlavel.nfeCabecMsg";
                valueNameSpace += stClasseServico;
                // The lookup ignores case and returns null instead of throwing, which is turned
                // into an exception just below.
                Type oType = base.GetType().Assembly.GetType(valueNameSpace, false, true);
                if (oType == null)
                {
                    throw new Exception("Não foi possível definir o tipo do cliente de webservice. #ClientProxyFactory");
                }
                SoapHttpClientProtocol oCliente = (SoapHttpClientProtocol)Activator.CreateInstance(oType);
                Type oType2 = base.GetType().Assembly.GetType(stNameSpaceCabec);
                SoapHeader oCabecalho = (SoapHeader)Activator.CreateInstance(oType2);
                // cUF receives the XmlEnum name of the fUF member rather than its numeric value.
                oCabecalho.GetType().GetProperty("cUF").SetValue(oCabecalho, ((XmlEnumAttribute)fUF.GetType().GetField(fUF.ToString()).GetCustomAttributes(typeof(XmlEnumAttribute), false)[0]).Name,null);
                oCabecalho.GetType().GetProperty("versaoDados").SetValue(oCabecalho, versaoDados,null);
                // The header is attached only when the client class exposes nfeCabecMsgValue.
                if (oCliente.GetType().GetProperty("nfeCabecMsgValue") != null)
                {
                    oCliente.GetType().GetProperty("nfeCabecMsgValue").SetValue(oCliente, oCabecalho,null);
                }
                return oCliente;
            }
            catch (Exception ex)
            {
                // Every failure is wrapped with the namespace built so far, which is empty when
                // the attribute lookup failed.
                throw new Exception("ClientProxyFactory : não foi possível criar o cliente (" + valueNameSpace + ") para acesso aos webservices da SEFAZ.", ex);
            }
        }

        /// <summary>
        /// Returns the namespace middle part for the client type. ConsultaDFe returns early and
        /// fixes fUF as a side effect; for model 55 in Homologacao with RecepcaoEvento the result
        /// is "HNF.RS".
        /// </summary>
        private string GetAmbWebService(TServico tipoServico)
        {
            string UFAmb = string.Empty;
            if (tipoServico == Garlavel.SchemaXML.TServico.ConsultaDFe)
            {
                fUF = Garlavel.SchemaXML.TCodUfIBGE.RioGrandedoSul;
                if (fAmbiente == TAmb.Homologacao)
                    return "HAN.Distribuicao";
                else
                    return "PAN.Distribuicao";
            }
            // Model 65 uses the HNC./PNC. prefixes except Cadastro, which always uses PNF.; any
            // other model uses HNF. in Homologacao (again PNF. for Cadastro) and PNF. in Producao.
            if(fMod == TMod.Item65)
            {
                if (tipoServico == TServico.Cadastro)
                {
                    UFAmb = "PNF.";
                }
                else if (fAmbiente == TAmb.Homologacao)
                {
                    UFAmb = "HNC.";
                }
                else if (fAmbiente == TAmb.Producao)
                {
                    UFAmb = "PNC.";
                }
                else
                {
                    throw new Exception("Tipo de Ambiente não definido.");
                }
            }
            else
            {
                if (fAmbiente == TAmb.Homologacao)
                {
                    if (tipoServico == TServico.Cadastro)
                    {
                        UFAmb = "PNF.";
                    }
                    else
                    {
                        UFAmb = "HNF.";
                    }
                }
                else if (fAmbiente == TAmb.Producao)
                {
                    UFAmb = "PNF.";
                }
                else
                {
                    throw new Exception("Tipo de Ambiente não definido.");
                }
            }
            // The suffix follows the emission type; a type outside the listed cases adds nothing,
            // leaving only the prefix.
            if (fEmissao == TNFeInfNFeIdeTpEmis.Normal)
            {
                UFAmb += "RS";
            }
            else if (fEmissao == TNFeInfNFeIdeTpEmis.ContingenciaSVCRS)
            {
                
                UFAmb += "SVRS";
            }
            else if (fEmissao == TNFeInfNFeIdeTpEmis.ContingenciaSVCAN || fEmissao == TNFeInfNFeIdeTpEmis.ContigenciaSCAN)
            {

                UFAmb += "SVAN";
            }
            return UFAmb;
        }

        private TRetEnviNFe EnviarEnvelope(SoapHttpClientProtocol oServico, TEnviNFe oEnviNFe)
        {
            return (TRetEnviNFe)this.CarregaXML_STR(this.ExecutaServico(oServico, oEnviNFe), "TRetEnviNFe");
        }

        /// <summary>
        /// Aligns versions between header and payload, serializes the payload into an XmlNode,
        /// attaches certificate and TLS settings, picks the web method by payload type, invokes it
        /// by reflection, and returns the answer node serialized as a string, or null when the call
        /// returns nothing.
        /// </summary>
        private string ExecutaServico(SoapHttpClientProtocol oServico, object DADOS)
        {
            try
            {
                // [Atribui a versão corrente ao dados a serem enviados]
                string sVersaoCorrente = null;
                // For these payload types the header versaoDados is overwritten with the payload
                // versao, e.g. a TEnvEvento at "1.00" and a header at "4.00" leave the header at
                // "1.00".
                if (DADOS is TEnvEvento || DADOS is TConsCad || DADOS is TConsSitNFe || DADOS is TInutNFe || DADOS is TDistDFeInt)
                {
                    if ((DADOS.GetType().GetProperty("versao") != null) && (DADOS.GetType().GetProperty("versao").GetValue(DADOS, null) != null))
                    {
                        sVersaoCorrente = DADOS.GetType().GetProperty("versao").GetValue(DADOS, null).ToString();
                    }
                    if ((!string.IsNullOrEmpty(sVersaoCorrente)) && (oServico.GetType().GetProperty("nfeCabecMsgValue") != null))
                    {
                        object oCabecMsg = oServico.GetType().GetProperty("nfeCabecMsgValue").GetValue(oServico, null);
                        if (oCabecMsg.GetType().GetProperty("versaoDados") != null)
                        {
                            string sVersaoCampo = oCabecMsg.GetType().GetProperty("versaoDados").GetValue(oCabecMsg, null).ToString();
                            if (sVersaoCorrente != sVersaoCampo)
                            {
                                oCabecMsg.GetType().GetProperty("versaoDados").SetValue(oCabecMsg, sVersaoCorrente, null);
                            }
                        }
                    }
                }
                else if (DADOS is TConsSitNFe)
                {
                    if ((DADOS.GetType().GetProperty("versao") != null) && (DADOS.GetType().GetProperty("versao").GetValue(DADOS, null) != null))
                    {
                        sVersaoCorrente = DADOS.GetType().GetProperty("versao").GetValue(DADOS, null).ToString();
                    }
                    if ((!string.IsNullOrEmpty(sVersaoCorrente)) && (oServico.GetType().GetProperty("nfeCabecMsgValue") != null))
                    {
                        object oCabecMsg = oServico.GetType().GetProperty("nfeCabecMsgValue").GetValue(oServico, null);
                        if (oCabecMsg.GetType().GetProperty("versaoDados") != null)
                        {
                            string sVersaoCampo = oCabecMsg.GetType().GetProperty("versaoDados").GetValue(oCabecMsg, null).ToString();
                            if (sVersaoCorrente != sVersaoCampo)
                            {
                                oCabecMsg.GetType().GetProperty("versaoDados").SetValue(oCabecMsg, sVersaoCorrente, null);
                            }
                        }
                    }
                }
                else
                {
                    if ((DADOS.GetType().GetProperty("versao") != null) && (DADOS.GetType().GetProperty("versao").GetValue(DADOS, null) != null))
                    {
                        sVersaoCorrente = DADOS.GetType().GetProperty("versao").GetValue(DADOS, null).ToString();
                    }
                    if ((!string.IsNullOrEmpty(sVersaoCorrente)) && (oServico.GetType().GetProperty("nfeCabecMsgValue") != null))
                    {
                        object oCabecMsg = oServico.GetType().GetProperty("nfeCabecMsgValue").GetValue(oServico, null);
                        if (oCabecMsg.GetType().GetProperty("versaoDados") != null)
                        {
                            string sVersaoCampo = oCabecMsg.GetType().GetProperty("versaoDados").GetValue(oCabecMsg, null).ToString();
                            if (sVersaoCorrente != sVersaoCampo)
                            {
                                // Other payloads go the opposite way: their versao is overwritten
                                // with the header's versaoDados.
                                DADOS.GetType().GetProperty("versao").SetValue(DADOS, sVersaoCampo, null);
                            }
                        }
                    }
                }
                string conteudoXML = this.GetXML(DADOS);
                XmlNode oNode = null;
                XmlDocument oDoc = new XmlDocument();
                // ReadNode at the root element leaves the XML declaration out of the node passed
                // to the web method.
                XmlReader oXmlReader = XmlReader.Create(new StringReader(conteudoXML));
                oXmlReader.MoveToContent();
                oNode = oDoc.ReadNode(oXmlReader);
                // Certificate, timeout and TLS settings must be applied before the call below.
                this.InicializaServico(oServico);
                string metodo = null;
                // Receipt and status queries are recognized by interface name so that any type
                // implementing them is mapped; the order of the tests decides which method wins.
                if (DADOS is TEnvEvento)
                    metodo = "nfeRecepcaoEvento";
                else if (DADOS is TEnviNFe)
                    metodo = "nfeAutorizacaoLote";
                else if (DADOS.GetType().GetInterface("ITConsReciNFe") != null)
                    metodo = "nfeRetAutorizacaoLote";
                else if (DADOS.GetType().GetInterface("ITConsStatServ") != null)
                    metodo = "nfeStatusServicoNF";
                else if (DADOS is TInutNFe)
                    metodo = "nfeInutilizacaoNF";
                else if (DADOS is TConsSitNFe)
                    metodo = "nfeConsultaNF";
                else if (DADOS is TConsCad)
                    metodo = "consultaCadastro";
                else if (DADOS is TDistDFeInt)
                    metodo = "nfeDistDFeInteresse";
                // Some event client classes name the method nfeRecepcaoEventoNF, so that name is
                // tried when the usual one is absent.
                if (metodo == "nfeRecepcaoEvento" && oServico.GetType().GetMethod(metodo) == null)
                    metodo = "nfeRecepcaoEventoNF";
                if (!string.IsNullOrEmpty(metodo))
                {
                    XmlNode oXmlReturn = (XmlNode)oServico.GetType().InvokeMember(
                        metodo, System.Reflection.BindingFlags.InvokeMethod, null, oServico, new object[] { oNode });
                    string retornoXML = null;
                    if (oXmlReturn != null)
                    {
                        retornoXML = this.GetXML(oXmlReturn);
                    }
                    return retornoXML;
                }
                // A payload type with no mapped method ends here and, through the general catch
                // below, becomes a wrapped exception.
                throw new Exception("Tipo de objeto de envio não mapeado. Consulte o administrador do Sistema.");
            }
            catch(System.Net.Sockets.SocketException ex)
            {
                // Network exceptions, also those that the reflected call wraps, are rethrown so
                // callers can report 5011. Everything else is wrapped, keeping only the innermost
                // message.
                throw ex;
            }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is System.Net.WebException || ex.InnerException is System.Net.Sockets.SocketException)
            {
                // Rethrowing the inner exception lets callers catch WebException or
                // SocketException directly rather than the reflection wrapper.
                throw ex.InnerException;
            }
            catch (System.Net.WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                // Only one level of inner exception is read; the message is prefixed with the
                // payload type name.
                string mensagemErro = ex.Message;
                if (ex.InnerException != null)
                    mensagemErro = ex.InnerException.Message;
                throw new Exception("Erro ao executar Serviço : typeof(" + DADOS.GetType().ToString() + ")" + mensagemErro);
            }
        }

        /// <summary>
        /// Looks the certificate up again when none is cached, then replaces the client's
        /// certificates with it and fails if it is still missing.
        /// </summary>
        private void InicializaServico(SoapHttpClientProtocol oServico)
        {
            if (fCertificado == null)
            {
                fCertificado = Certificado.BuscaNome(fNomeCertificado);
            }
            oServico.ClientCertificates.Clear();
            if (fCertificado == null)
            {
                throw new Exception("[Certificado.BuscaNome] Certificado não encontrado!");
            }
            oServico.ClientCertificates.Add(fCertificado);
            // [preparação da leitura de certificados do repositório MY 
            //  usado quando a captura é automática do dados do certificado.]
            oServico.Credentials = CredentialCache.DefaultCredentials;
            // The timeout is in milliseconds: 120000 is two minutes.
            oServico.Timeout = 120000;
            oServico.InitializeLifetimeService();
            // Both ServicePointManager settings are process-wide: they apply to every later HTTPS
            // connection in the process, and the callback accepts a server only when there are no
            // SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
        }

        private TCOrgaoIBGE GetOrgaoIBGE(string codigo)
        {
            // Picks the first member whose upper-cased name ends with codigo, e.g. "91" matches
            // "Item91"; with no match it returns the enum's default value.
            return (from name in Enum.GetNames(typeof(TCOrgaoIBGE))
                      where name.ToUpper().EndsWith(codigo)
                      select name).Select(item => (TCOrgaoIBGE)Enum.Parse(typeof(TCOrgaoIBGE), item)).FirstOrDefault();
        }

        private TCodUfIBGE GetCodUfIBGE(string codigo)
        {
            // A non-numeric code throws; a numeric one is cast even when no member has that value,
            // e.g. "43" becomes (TCodUfIBGE)43.
            return (TCodUfIBGE)Convert.ToInt32(codigo);
        }

        private string EnviaManDest_Valida_Parametros(string siglaWS, int tipoAmbiente, string nomeCertificado, string versao, out string msgDados, out string msgRetWS,
                                                      out int cStat, out string msgResultado, string chaveNFe,
                                                      string CNPJAutor, string dhEvento, int tpEvento, string xJust, out string nroProtocolo,
                                                      out string dhProtocolo, string proxy, string usuario, string senha, string licenca)
        {
            // Each check runs only while cStat is still 0, so the first failure in this order
            // decides the code and message; the return value is always empty.
            cStat = 0;
            msgDados = msgRetWS = msgResultado = nroProtocolo = dhProtocolo = "";
            if (cStat == 0 && string.IsNullOrEmpty(siglaWS))
            {
                cStat = 6141;
                msgResultado = "Erro: O parâmetro siglaWS deve ser informado";
            }
            if (cStat == 0 && tipoAmbiente != 1 && tipoAmbiente != 2)
            {
                cStat = 6124;
                msgResultado = string.Format("Erro: O parâmetro tipoAmbiente [{0}] deve ser 1 ou 2", tipoAmbiente);
            }
            if (cStat == 0 && string.IsNullOrEmpty(versao))
            {
                cStat = 6101;
                msgResultado = "Erro: O parâmetro versao não foi informado";
            }
            if (cStat == 0 && string.IsNullOrEmpty(nomeCertificado))
            {
                cStat = 6110;
                msgResultado = "Erro: O nome do titular do certificado deve ser informado";
            }
            if (cStat == 0 && string.IsNullOrEmpty(chaveNFe))
            {
                cStat = 6120;
                msgResultado = "Erro: O parâmetro chave de acesso deve ser informado";
            }
            // For event type 3 the justification must be 15 to 255 characters long; both limits
            // report 6143.
            if (cStat == 0 && tpEvento == 3)
            {
                if (xJust == null || xJust.Length < 15)
                {
                    cStat = 6143;
                    msgResultado = string.Format("Erro: O parâmetro Justificativa deve ter pelo menos 15 caracteres: [{0}]", xJust);
                }
            }
            if (cStat == 0 && tpEvento == 3 && xJust != null && xJust.Length > 255)
            {
                cStat = 6143;
                msgResultado = string.Format("Erro: O parâmetro Justificativa pode ter no máximo 255 caracteres: [{0}]", xJust);
            }
            if (cStat == 0 && !(new int[] { 0, 1, 2, 3 }.Contains(tpEvento)))
            {
                cStat = 6154;
                msgResultado = string.Format("Erro: O parâmetro tipoEvento [conteúdo do parâmetro] deve ser informado com: 0-Confirmação da Operação, 1-Ciência da Operação, 2-Desconhecimento da Operação, 3-Operação não Realizada", tpEvento);
            }
            if (cStat == 0 && string.IsNullOrEmpty(CNPJAutor))
            {
                cStat = 6156;
                msgResultado = "Erro: O parâmetro CNPJ do Autor deve ser informado";
            }
            // dhEvento is the timestamp EnviaManDest generated, parsed with the current culture.
            DateTime dvEvento = new DateTime(0);
            if (cStat == 0 && !DateTime.TryParse(dhEvento, out dvEvento))
            {
                cStat = 6158;
                msgResultado = string.Format("Erro: O parâmetro dhEvento é inválida: [{0}]", dhEvento);
            }
            return string.Empty;
        }

        /// <summary>
        /// Each member maps in GetUri to the XML element that gets signed.
        /// </summary>
        private enum SUris
        {
            Autorizacao,
            Cancelamento,
            Initulizacao,
            Evento
        }
    }
}
