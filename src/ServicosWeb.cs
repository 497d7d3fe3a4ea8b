using System;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace Garlavel
{
    /// <summary>
    /// Names, on a TServico member, the class of the web-service client for that service.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class ClasseServico : Attribute
    {
        public readonly string value;

        public ClasseServico(string value)
        {
            this.value = value;
        }
    }

    /// <summary>
    /// SOAP header nfeCabecMsg (UF code and data version). Without an XML namespace of its own,
    /// it is written in the namespace of the client's binding, so one class serves every service.
    /// </summary>
    public class nfeCabecMsg : SoapHeader
    {
        public string cUF { get; set; }

        public string versaoDados { get; set; }
    }

    /// <summary>
    /// Base of the SEFAZ clients: SOAP 1.2, the nfeCabecMsg header, and the URL read from the
    /// application settings with SEFAZ's public address as default.
    /// </summary>
    public abstract class ClienteSefaz : SoapHttpClientProtocol
    {
        protected ClienteSefaz(string chaveUrl, string urlPadrao)
        {
            this.SoapVersion = SoapProtocolVersion.Soap12;
            string url = ConfigurationManager.AppSettings[chaveUrl];
            this.Url = string.IsNullOrEmpty(url) ? urlPadrao : url;
        }

        public nfeCabecMsg nfeCabecMsgValue { get; set; }
    }

    /// <summary>
    /// Client of NFeRecepcaoEvento4 (document/literal, bare).
    /// </summary>
    [WebServiceBinding(Name = "NFeRecepcaoEvento4Soap12", Namespace = ClienteRecepcaoEvento.NamespaceWsdl)]
    public abstract class ClienteRecepcaoEvento : ClienteSefaz
    {
        public const string NamespaceWsdl = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";

        protected ClienteRecepcaoEvento(string chaveUrl, string urlPadrao)
            : base(chaveUrl, urlPadrao)
        {
        }

        [SoapHeader("nfeCabecMsgValue")]
        [SoapDocumentMethod(NamespaceWsdl + "/nfeRecepcaoEventoNF", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeRecepcaoEventoNFResult", Namespace = NamespaceWsdl)]
        public XmlNode nfeRecepcaoEventoNF([XmlElement(Namespace = NamespaceWsdl)] XmlNode nfeDadosMsg)
        {
            // An XmlNode result comes back as the content of the result element (retEnvEvento)
            return (XmlNode)this.Invoke("nfeRecepcaoEventoNF", new object[] { nfeDadosMsg })[0];
        }
    }

    /// <summary>
    /// Client of NFeDistribuicaoDFe (document/literal, wrapped).
    /// </summary>
    [WebServiceBinding(Name = "NFeDistribuicaoDFeSoap12", Namespace = ClienteDistribuicao.NamespaceWsdl)]
    public abstract class ClienteDistribuicao : ClienteSefaz
    {
        public const string NamespaceWsdl = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe";

        protected ClienteDistribuicao(string chaveUrl, string urlPadrao)
            : base(chaveUrl, urlPadrao)
        {
        }

        [SoapHeader("nfeCabecMsgValue")]
        [SoapDocumentMethod(NamespaceWsdl + "/nfeDistDFeInteresse", RequestNamespace = NamespaceWsdl, ResponseNamespace = NamespaceWsdl, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("nfeDistDFeInteresseResult")]
        public XmlNode nfeDistDFeInteresse(XmlNode nfeDadosMsg)
        {
            // An XmlNode result comes back as the content of the result element (retDistDFeInt)
            return (XmlNode)this.Invoke("nfeDistDFeInteresse", new object[] { nfeDadosMsg })[0];
        }
    }

    namespace HNF.AN.RecepcaoEvento
    {
        /// <summary>
        /// RecepcaoEvento of the national environment, homologação.
        /// </summary>
        public class NFeRecepcaoEvento4 : ClienteRecepcaoEvento
        {
            public NFeRecepcaoEvento4()
                : base("HNF.AN.RecepcaoEvento", "https://hom1.nfe.fazenda.gov.br/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx")
            {
            }
        }
    }

    namespace PNF.AN.RecepcaoEvento
    {
        /// <summary>
        /// RecepcaoEvento of the national environment, production.
        /// </summary>
        public class NFeRecepcaoEvento4 : ClienteRecepcaoEvento
        {
            public NFeRecepcaoEvento4()
                : base("PNF.AN.RecepcaoEvento", "https://www.nfe.fazenda.gov.br/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx")
            {
            }
        }
    }

    namespace HAN.Distribuicao
    {
        /// <summary>
        /// NFeDistribuicaoDFe of the national environment, homologação.
        /// </summary>
        public class NFeDistribuicaoDFe : ClienteDistribuicao
        {
            public NFeDistribuicaoDFe()
                : base("HAN.Distribuicao", "https://hom1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx")
            {
            }
        }
    }

    namespace PAN.Distribuicao
    {
        /// <summary>
        /// NFeDistribuicaoDFe of the national environment, production.
        /// </summary>
        public class NFeDistribuicaoDFe : ClienteDistribuicao
        {
            public NFeDistribuicaoDFe()
                : base("PAN.Distribuicao", "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx")
            {
            }
        }
    }
}
