// Stand-in for SEFAZ's national web services (RecepcaoEvento 4.00 and NFeDistribuicaoDFe), not the real service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace Garlavel.Sefaz
{
    /// <summary>
    /// Small HTTP server on 127.0.0.1 that answers the SOAP 1.2 calls of RecepcaoEvento 4.00
    /// (nfeRecepcaoEventoNF) and NFeDistribuicaoDFe (nfeDistDFeInteresse, consChNFe) using the
    /// NF-e files of a folder and the events registered while it runs.
    /// </summary>
    public class Servidor : IDisposable
    {
        private const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
        private const string NsDSig = "http://www.w3.org/2000/09/xmldsig#";
        private const string NsSoap12 = "http://www.w3.org/2003/05/soap-envelope";
        private const string NsWsEvento = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
        private const string NsWsDist = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe";
        private const string VerAplic = "AN_STUB_1.00";
        private const string COrgaoAN = "91";

        private readonly int porta;
        private readonly string pasta;
        private readonly object trava = new object();
        private readonly List<NotaGuardada> notas = new List<NotaGuardada>();
        /// <summary>
        /// Registered events live only in memory for the life of the process, unlike the real
        /// service, which keeps them; a restart of this stub forgets every event and accepts them
        /// again.
        /// </summary>
        private readonly HashSet<string> eventosRegistrados = new HashSet<string>();
        private long contadorProtocolo;
        private HttpListener ouvinte;
        private Thread linha;

        /// <summary>An NF-e file held by the server.</summary>
        private class NotaGuardada
        {
            public string Chave;
            public string Texto;
            public bool Proc;
            public string CNPJDest;
            public int Posicao;
        }

        public Servidor(int porta, string pasta)
        {
            this.porta = porta;
            this.pasta = pasta;
        }

        /// <summary>Address the server listens on.</summary>
        public string Endereco
        {
            get { return "http://127.0.0.1:" + porta + "/"; }
        }

        /// <summary>Number of NF-e read from the folder.</summary>
        public int QuantidadeNotas
        {
            get { lock (trava) { return notas.Count; } }
        }

        public void Iniciar()
        {
            if (ouvinte != null)
                throw new InvalidOperationException("Servidor já iniciado.");
            CarregarNotas();
            ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(Endereco);
            ouvinte.Start();
            linha = new Thread(Escutar) { IsBackground = true, Name = "Sefaz" };
            linha.Start();
        }

        public void Parar()
        {
            HttpListener o = ouvinte;
            if (o == null)
                return;
            ouvinte = null;
            try
            {
                o.Stop();
                o.Close();
            }
            catch (Exception)
            {
                // already closed
            }
            if (linha != null && linha != Thread.CurrentThread)
                linha.Join(5000);
            linha = null;
        }

        public void Dispose()
        {
            Parar();
        }

        // Reads every *.xml file of the folder holding an NF-e (or an nfeProc).
        private void CarregarNotas()
        {
            lock (trava)
            {
                notas.Clear();
                if (!Directory.Exists(pasta))
                    throw new DirectoryNotFoundException("Pasta de NF-e não encontrada: " + pasta);
                List<string> arquivos = new List<string>();
                foreach (string arq in Directory.GetFiles(pasta))
                {
                    if (string.Equals(Path.GetExtension(arq), ".xml", StringComparison.OrdinalIgnoreCase))
                        arquivos.Add(arq);
                }
                arquivos.Sort(StringComparer.Ordinal);
                foreach (string arq in arquivos)
                {
                    string texto = File.ReadAllText(arq);
                    XmlDocument doc = new XmlDocument();
                    try
                    {
                        doc.LoadXml(texto);
                    }
                    catch (XmlException)
                    {
                        continue;
                    }
                    XmlElement inf = doc.GetElementsByTagName("infNFe", NsNFe)[0] as XmlElement;
                    if (inf == null)
                        continue;
                    string id = inf.GetAttribute("Id");
                    if (!id.StartsWith("NFe", StringComparison.Ordinal) || id.Length != 47)
                        continue;
                    string chave = id.Substring(3);
                    if (notas.Exists(n => n.Chave == chave))
                        continue;
                    XmlElement dest = Filho(inf, "dest");
                    notas.Add(new NotaGuardada
                    {
                        Chave = chave,
                        Texto = texto,
                        Proc = doc.DocumentElement.LocalName == "nfeProc",
                        CNPJDest = dest == null ? null : Texto(dest, "CNPJ"),
                        Posicao = notas.Count + 1
                    });
                }
            }
        }

        private NotaGuardada Nota(string chave)
        {
            lock (trava)
            {
                return notas.Find(n => n.Chave == chave);
            }
        }

        // Serves the requests one at a time until the listener is stopped.
        private void Escutar()
        {
            HttpListener o = ouvinte;
            while (o != null && o.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = o.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                try
                {
                    Atender(ctx);
                }
                catch (Exception)
                {
                    // client went away; keep serving
                }
            }
        }

        private void Atender(HttpListenerContext ctx)
        {
            int status = 200;
            string resposta;
            try
            {
                if (ctx.Request.HttpMethod != "POST")
                    throw new FalhaSoap("Sender", "Somente POST é aceito.");
                XmlDocument req = new XmlDocument { PreserveWhitespace = true };
                XmlReaderSettings cfg = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                try
                {
                    using (XmlReader r = XmlReader.Create(ctx.Request.InputStream, cfg))
                        req.Load(r);
                }
                catch (XmlException e)
                {
                    throw new FalhaSoap("Sender", "XML inválido: " + e.Message);
                }
                // The message is not validated against the event or distribution schema here,
                // unlike the real service, which rejects a message that breaks its XSD.
                XmlElement envEvento = req.GetElementsByTagName("envEvento", NsNFe)[0] as XmlElement;
                XmlElement distDFeInt = req.GetElementsByTagName("distDFeInt", NsNFe)[0] as XmlElement;
                if (envEvento != null)
                    resposta = RecepcaoEvento(envEvento);
                else if (distDFeInt != null)
                    resposta = DistribuicaoDFe(distDFeInt);
                else
                    throw new FalhaSoap("Sender", "Mensagem não reconhecida: esperado envEvento ou distDFeInt.");
            }
            catch (FalhaSoap f)
            {
                status = 500;
                resposta = Falha(f.Codigo, f.Message);
            }
            catch (Exception e)
            {
                status = 500;
                resposta = Falha("Receiver", e.Message);
            }
            byte[] bytes = new UTF8Encoding(false).GetBytes(resposta);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        /// <summary>A request that gets a SOAP Fault.</summary>
        private class FalhaSoap : Exception
        {
            public readonly string Codigo;

            public FalhaSoap(string codigo, string mensagem) : base(mensagem)
            {
                Codigo = codigo;
            }
        }

        // RecepcaoEvento: checks, registers and answers each evento of the lote.
        private string RecepcaoEvento(XmlElement envEvento)
        {
            List<XmlElement> eventos = new List<XmlElement>();
            foreach (XmlNode n in envEvento.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e != null && e.LocalName == "evento" && e.NamespaceURI == NsNFe)
                    eventos.Add(e);
            }
            if (eventos.Count == 0)
                throw new FalhaSoap("Sender", "envEvento sem evento.");

            XmlElement primeiroInf = Filho(eventos[0], "infEvento");
            string tpAmbLote = primeiroInf == null ? "" : Texto(primeiroInf, "tpAmb");

            return Envelope(NsWsEvento, "nfeRecepcaoEventoNFResult", null, w =>
            {
                w.WriteStartElement("retEnvEvento", NsNFe);
                w.WriteAttributeString("versao", "1.00");
                w.WriteElementString("idLote", NsNFe, Texto(envEvento, "idLote"));
                w.WriteElementString("tpAmb", NsNFe, tpAmbLote);
                w.WriteElementString("verAplic", NsNFe, VerAplic);
                w.WriteElementString("cOrgao", NsNFe, COrgaoAN);
                w.WriteElementString("cStat", NsNFe, "128");
                w.WriteElementString("xMotivo", NsNFe, "Lote de evento processado");
                foreach (XmlElement evento in eventos)
                    RetEvento(w, evento);
                w.WriteEndElement();
            });
        }

        private void RetEvento(XmlWriter w, XmlElement evento)
        {
            XmlElement inf = Filho(evento, "infEvento");
            XmlElement det = inf == null ? null : Filho(inf, "detEvento");
            string tpAmb = inf == null ? "" : Texto(inf, "tpAmb");
            string chNFe = inf == null ? "" : Texto(inf, "chNFe");
            string tpEvento = inf == null ? "" : Texto(inf, "tpEvento");
            string nSeqEvento = inf == null ? "" : Texto(inf, "nSeqEvento");
            string descEvento = det == null ? "" : Texto(det, "descEvento");

            NotaGuardada nota = Nota(chNFe);
            string cStat;
            string xMotivo;
            string nProt = null;
            if (!AssinaturaValida(evento))
            {
                cStat = "297";
                xMotivo = "Rejeição: Assinatura difere do calculado";
            }
            else
            {
                lock (trava)
                {
                    // Duplicity is keyed by chNFe and tpEvento only, so a second event of the same
                    // type is refused even with another nSeqEvento, whereas the real service also
                    // takes nSeqEvento into account.
                    if (!eventosRegistrados.Add(chNFe + "|" + tpEvento))
                    {
                        cStat = "573";
                        xMotivo = "Rejeição: Duplicidade de evento";
                    }
                    else
                    {
                        contadorProtocolo++;
                        // 15 digits: cOrgao, two-digit year, 11-digit counter
                        nProt = COrgaoAN + DateTime.Now.ToString("yy") + contadorProtocolo.ToString("D11");
                        if (nota != null)
                        {
                            cStat = "135";
                            xMotivo = "Evento registrado e vinculado a NF-e";
                        }
                        else
                        {
                            cStat = "136";
                            xMotivo = "Evento registrado, mas não vinculado a NF-e";
                        }
                    }
                }
            }

            w.WriteStartElement("retEvento", NsNFe);
            w.WriteAttributeString("versao", "1.00");
            w.WriteStartElement("infEvento", NsNFe);
            w.WriteElementString("tpAmb", NsNFe, tpAmb);
            w.WriteElementString("verAplic", NsNFe, VerAplic);
            w.WriteElementString("cOrgao", NsNFe, COrgaoAN);
            w.WriteElementString("cStat", NsNFe, cStat);
            w.WriteElementString("xMotivo", NsNFe, xMotivo);
            w.WriteElementString("chNFe", NsNFe, chNFe);
            w.WriteElementString("tpEvento", NsNFe, tpEvento);
            w.WriteElementString("xEvento", NsNFe, descEvento);
            w.WriteElementString("nSeqEvento", NsNFe, nSeqEvento);
            if (nota != null && !string.IsNullOrEmpty(nota.CNPJDest))
                w.WriteElementString("CNPJDest", NsNFe, nota.CNPJDest);
            w.WriteElementString("dhRegEvento", NsNFe, Agora());
            if (nProt != null)
                w.WriteElementString("nProt", NsNFe, nProt);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        // Enveloped XML-DSig over "#" + infEvento/@Id, checked with the KeyInfo certificate's key.
        private static bool AssinaturaValida(XmlElement evento)
        {
            try
            {
                XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(evento.OuterXml);
                XmlElement inf = Filho(doc.DocumentElement, "infEvento");
                XmlElement assinatura = Filho(doc.DocumentElement, "Signature", NsDSig);
                if (inf == null || assinatura == null)
                    return false;
                string id = inf.GetAttribute("Id");
                if (string.IsNullOrEmpty(id))
                    return false;

                SignedXml assinado = new SignedXml(doc);
                assinado.LoadXml(assinatura);
                if (assinado.SignedInfo.References.Count != 1
                    || ((Reference)assinado.SignedInfo.References[0]).Uri != "#" + id)
                    return false;

                X509Certificate2 certificado = null;
                foreach (KeyInfoClause clausula in assinado.KeyInfo)
                {
                    KeyInfoX509Data dados = clausula as KeyInfoX509Data;
                    if (dados != null && dados.Certificates != null && dados.Certificates.Count > 0)
                        certificado = new X509Certificate2((X509Certificate)dados.Certificates[0]);
                }
                if (certificado == null)
                    return false;
                // The signature is checked only against the key of the certificate carried in the
                // message; unlike the real service, this stub checks neither that certificate's
                // chain and validity nor who owns it.
                return assinado.CheckSignature(certificado.PublicKey.Key);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // NFeDistribuicaoDFe: consChNFe only.
        private string DistribuicaoDFe(XmlElement distDFeInt)
        {
            XmlElement cons = Filho(distDFeInt, "consChNFe");
            if (cons == null)
                throw new FalhaSoap("Sender", "Somente consChNFe é atendido.");
            string tpAmb = Texto(distDFeInt, "tpAmb");
            // The CNPJ or CPF of the interested party in distDFeInt is never read, so any caller
            // gets any stored NF-e by its key, unlike the real service, which serves an NF-e only
            // to a party named in it.
            NotaGuardada nota = Nota(Texto(cons, "chNFe"));
            string maxNSU = QuantidadeNotas.ToString("D15");

            return Envelope(NsWsDist, "nfeDistDFeInteresseResponse", "nfeDistDFeInteresseResult", w =>
            {
                w.WriteStartElement("retDistDFeInt", NsNFe);
                w.WriteAttributeString("versao", "1.01");
                w.WriteElementString("tpAmb", NsNFe, tpAmb);
                w.WriteElementString("verAplic", NsNFe, VerAplic);
                string nsu = (nota == null ? 0 : nota.Posicao).ToString("D15");
                w.WriteElementString("cStat", NsNFe, nota == null ? "137" : "138");
                w.WriteElementString("xMotivo", NsNFe, nota == null ? "Nenhum documento localizado" : "Documento localizado");
                w.WriteElementString("dhResp", NsNFe, Agora());
                w.WriteElementString("ultNSU", NsNFe, nsu);
                w.WriteElementString("maxNSU", NsNFe, maxNSU);
                if (nota != null)
                {
                    w.WriteStartElement("loteDistDFeInt", NsNFe);
                    w.WriteStartElement("docZip", NsNFe);
                    w.WriteAttributeString("NSU", nsu);
                    w.WriteAttributeString("schema", nota.Proc ? "procNFe_v4.00.xsd" : "nfe_v4.00.xsd");
                    w.WriteString(Compactar(nota.Texto));
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            });
        }

        private static string Compactar(string texto)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(texto);
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                    gz.Write(bytes, 0, bytes.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // SOAP 1.2 envelope whose Body holds element (and inner, if given) in the service namespace.
        private static string Envelope(string ns, string elemento, string interno, Action<XmlWriter> conteudo)
        {
            return Escrever(w =>
            {
                w.WriteStartElement("soap", "Envelope", NsSoap12);
                w.WriteStartElement("soap", "Body", NsSoap12);
                w.WriteStartElement(elemento, ns);
                if (interno != null)
                    w.WriteStartElement(interno, ns);
                conteudo(w);
                if (interno != null)
                    w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            });
        }

        private static string Falha(string codigo, string mensagem)
        {
            return Escrever(w =>
            {
                w.WriteStartElement("soap", "Envelope", NsSoap12);
                w.WriteStartElement("soap", "Body", NsSoap12);
                w.WriteStartElement("soap", "Fault", NsSoap12);
                w.WriteStartElement("soap", "Code", NsSoap12);
                w.WriteElementString("soap", "Value", NsSoap12, "soap:" + codigo);
                w.WriteEndElement();
                w.WriteStartElement("soap", "Reason", NsSoap12);
                w.WriteStartElement("soap", "Text", NsSoap12);
                w.WriteAttributeString("xml", "lang", null, "pt-BR");
                w.WriteString(mensagem);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            });
        }

        private static string Escrever(Action<XmlWriter> acao)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings cfg = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter w = XmlWriter.Create(sb, cfg))
            {
                w.WriteStartDocument();
                acao(w);
                w.WriteEndDocument();
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + sb.ToString();
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        // First child element with this local name in the namespace (the NF-e one by default).
        private static XmlElement Filho(XmlElement pai, string nome, string ns = NsNFe)
        {
            foreach (XmlNode n in pai.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e != null && e.LocalName == nome && e.NamespaceURI == ns)
                    return e;
            }
            return null;
        }

        private static string Texto(XmlElement pai, string nome)
        {
            XmlElement e = Filho(pai, nome);
            return e == null ? "" : e.InnerText.Trim();
        }
    }
}
