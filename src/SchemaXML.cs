using System.Xml;
using System.Xml.Serialization;

namespace Garlavel.SchemaXML
{
    /// <summary>
    /// XML namespaces of the NF-e layouts and of XML-DSig.
    /// </summary>
    internal static class EspacoNomes
    {
        public const string NFe = "http://www.portalfiscal.inf.br/nfe";
        public const string XmlDsig = "http://www.w3.org/2000/09/xmldsig#";
    }

    #region Evento (leiaute de eventos 1.00, manifestação do destinatário)

    /// <summary>
    /// Event (evento) sent to RecepcaoEvento; the signature is kept as received so a signed
    /// event survives deserialization and serialization.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    [XmlRoot("evento", Namespace = EspacoNomes.NFe, IsNullable = false)]
    public class TEvento
    {
        public TEventoInfEvento infEvento { get; set; }

        [XmlAnyElement("Signature", Namespace = EspacoNomes.XmlDsig)]
        public XmlElement Signature { get; set; }

        [XmlAttribute]
        public string versao { get; set; }
    }

    /// <summary>
    /// Signed part of the event (infEvento).
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public class TEventoInfEvento
    {
        public TCOrgaoIBGE cOrgao { get; set; }

        public TAmb tpAmb { get; set; }

        // CNPJ or CPF of the author, named by ItemElementName
        [XmlElement("CNPJ", typeof(string))]
        [XmlElement("CPF", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item { get; set; }

        [XmlIgnore]
        public ITCTypeCNPJCPF ItemElementName { get; set; }

        public string chNFe { get; set; }

        public string dhEvento { get; set; }

        public TEventoInfEventoTpEvento tpEvento { get; set; }

        public string nSeqEvento { get; set; }

        public TEventoInfEventoVerEvento verEvento { get; set; }

        public TEventoInfEventoDetEvento detEvento { get; set; }

        [XmlAttribute]
        public string Id { get; set; }
    }

    /// <summary>
    /// Event detail (detEvento) of the manifestação do destinatário.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public class TEventoInfEventoDetEvento
    {
        public TEventoInfEventoDetEventoDescEvento descEvento { get; set; }

        // Optional; required by the layout only for "Operacao nao Realizada"
        public string xJust { get; set; }

        [XmlAttribute]
        public TEventoInfEventoDetEventoVersao versao { get; set; }
    }

    /// <summary>
    /// Event codes of the manifestação do destinatário.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TEventoInfEventoTpEvento
    {
        [XmlEnum("210200")]
        ConfirmacaoOperacao = 210200,

        [XmlEnum("210210")]
        CienciaDaOperacao = 210210,

        [XmlEnum("210220")]
        DesconhecimentoDaOperacao = 210220,

        [XmlEnum("210240")]
        OperacaoNaoRealizada = 210240,
    }

    /// <summary>
    /// Event descriptions, written exactly as the layout wants them.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TEventoInfEventoDetEventoDescEvento
    {
        [XmlEnum("Confirmacao da Operacao")]
        ConfirmacaoOperacao,

        [XmlEnum("Ciencia da Operacao")]
        CienciaDaOperacao,

        [XmlEnum("Desconhecimento da Operacao")]
        DesconhecimentoDaOperacao,

        [XmlEnum("Operacao nao Realizada")]
        OperacaoNaoRealizada,
    }

    /// <summary>
    /// Event layout version (verEvento).
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TEventoInfEventoVerEvento
    {
        [XmlEnum("1.00")]
        Item100,
    }

    /// <summary>
    /// Version attribute of detEvento.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TEventoInfEventoDetEventoVersao
    {
        [XmlEnum("1.00")]
        Item100,
    }

    /// <summary>
    /// Batch of events (envEvento) sent to RecepcaoEvento.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    [XmlRoot("envEvento", Namespace = EspacoNomes.NFe, IsNullable = false)]
    public class TEnvEvento
    {
        public string idLote { get; set; }

        [XmlElement("evento")]
        public TEvento[] evento { get; set; }

        [XmlAttribute]
        public string versao { get; set; }
    }

    /// <summary>
    /// Answer of RecepcaoEvento (retEnvEvento).
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    [XmlRoot("retEnvEvento", Namespace = EspacoNomes.NFe, IsNullable = false)]
    public class TRetEnvEvento
    {
        public string idLote { get; set; }

        public TAmb tpAmb { get; set; }

        public string verAplic { get; set; }

        public TCOrgaoIBGE cOrgao { get; set; }

        public string cStat { get; set; }

        public string xMotivo { get; set; }

        [XmlElement("retEvento")]
        public TRetEvento[] retEvento { get; set; }

        [XmlAttribute]
        public string versao { get; set; }
    }

    /// <summary>
    /// Result of one event (retEvento), signed by SEFAZ when registered.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public class TRetEvento
    {
        public TRetEventoInfEvento infEvento { get; set; }

        [XmlAnyElement("Signature", Namespace = EspacoNomes.XmlDsig)]
        public XmlElement Signature { get; set; }

        [XmlAttribute]
        public string versao { get; set; }
    }

    /// <summary>
    /// Content of retEvento; optional elements are left out when null.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public class TRetEventoInfEvento
    {
        public TAmb tpAmb { get; set; }

        public string verAplic { get; set; }

        public TCOrgaoIBGE cOrgao { get; set; }

        public string cStat { get; set; }

        public string xMotivo { get; set; }

        public string chNFe { get; set; }

        public string tpEvento { get; set; }

        public string xEvento { get; set; }

        public string nSeqEvento { get; set; }

        public string CNPJDest { get; set; }

        public string CPFDest { get; set; }

        public string emailDest { get; set; }

        public string dhRegEvento { get; set; }

        public string nProt { get; set; }

        [XmlAttribute]
        public string Id { get; set; }
    }

    /// <summary>
    /// Signed event joined to its result (procEventoNFe).
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    [XmlRoot("procEventoNFe", Namespace = EspacoNomes.NFe, IsNullable = false)]
    public class TProcEvento
    {
        public TEvento evento { get; set; }

        public TRetEvento retEvento { get; set; }

        [XmlAttribute]
        public string versao { get; set; }
    }

    #endregion

    #region Distribuição de DF-e (leiaute 1.01)

    /// <summary>
    /// Request to NFeDistribuicaoDFe (distDFeInt); only the query by access key is used.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    [XmlRoot("distDFeInt", Namespace = EspacoNomes.NFe, IsNullable = false)]
    public class TDistDFeInt
    {
        public TAmb tpAmb { get; set; }

        public TCodUfIBGE cUFAutor { get; set; }

        [XmlIgnore]
        public bool cUFAutorSpecified { get; set; }

        // CNPJ or CPF of the interested party, named by ItemElementName
        [XmlElement("CNPJ", typeof(string))]
        [XmlElement("CPF", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item { get; set; }

        [XmlIgnore]
        public ITCTypeCNPJCPF ItemElementName { get; set; }

        // The layout's choice distNSU | consNSU | consChNFe; only consChNFe is used
        [XmlElement("consChNFe", typeof(distDFeIntConsChNFe))]
        public object Item1 { get; set; }

        [XmlAttribute]
        public TVerDistDFe versao { get; set; }
    }

    /// <summary>
    /// Query of one NF-e by its access key.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public class distDFeIntConsChNFe
    {
        public string chNFe { get; set; }
    }

    /// <summary>
    /// Answer of NFeDistribuicaoDFe (retDistDFeInt).
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    [XmlRoot("retDistDFeInt", Namespace = EspacoNomes.NFe, IsNullable = false)]
    public class TRetDistDFeInt
    {
        public TAmb tpAmb { get; set; }

        public string verAplic { get; set; }

        public string cStat { get; set; }

        public string xMotivo { get; set; }

        public string dhResp { get; set; }

        public string ultNSU { get; set; }

        public string maxNSU { get; set; }

        public retDistDFeIntLoteDistDFeInt loteDistDFeInt { get; set; }

        [XmlAttribute]
        public string versao { get; set; }
    }

    /// <summary>
    /// Documents returned by the distribution (loteDistDFeInt).
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public class retDistDFeIntLoteDistDFeInt
    {
        [XmlElement("docZip")]
        public retDistDFeIntLoteDistDFeIntDocZip[] docZip { get; set; }
    }

    /// <summary>
    /// One gzip-compressed document, base64 in the element text.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public class retDistDFeIntLoteDistDFeIntDocZip
    {
        [XmlAttribute]
        public string NSU { get; set; }

        [XmlAttribute]
        public string schema { get; set; }

        [XmlText(DataType = "base64Binary")]
        public byte[] Value { get; set; }
    }

    /// <summary>
    /// Layout version of distDFeInt.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TVerDistDFe
    {
        [XmlEnum("1.01")]
        Item101,
    }

    #endregion

    #region Tipos comuns

    /// <summary>
    /// Environment: 1 production, 2 homologação.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TAmb
    {
        [XmlEnum("1")]
        Producao = 1,

        [XmlEnum("2")]
        Homologacao = 2,
    }

    /// <summary>
    /// Document model: 55 NF-e, 65 NFC-e.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TMod
    {
        [XmlEnum("55")]
        Item55,

        [XmlEnum("65")]
        Item65,
    }

    /// <summary>
    /// IBGE codes of the 27 UFs; the numeric value is the code.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TCodUfIBGE
    {
        [XmlEnum("11")] Rondonia = 11,
        [XmlEnum("12")] Acre = 12,
        [XmlEnum("13")] Amazonas = 13,
        [XmlEnum("14")] Roraima = 14,
        [XmlEnum("15")] Para = 15,
        [XmlEnum("16")] Amapa = 16,
        [XmlEnum("17")] Tocantins = 17,
        [XmlEnum("21")] Maranhao = 21,
        [XmlEnum("22")] Piaui = 22,
        [XmlEnum("23")] Ceara = 23,
        [XmlEnum("24")] RioGrandedoNorte = 24,
        [XmlEnum("25")] Paraiba = 25,
        [XmlEnum("26")] Pernambuco = 26,
        [XmlEnum("27")] Alagoas = 27,
        [XmlEnum("28")] Sergipe = 28,
        [XmlEnum("29")] Bahia = 29,
        [XmlEnum("31")] MinasGerais = 31,
        [XmlEnum("32")] EspiritoSanto = 32,
        [XmlEnum("33")] RiodeJaneiro = 33,
        [XmlEnum("35")] SaoPaulo = 35,
        [XmlEnum("41")] Parana = 41,
        [XmlEnum("42")] SantaCatarina = 42,
        [XmlEnum("43")] RioGrandedoSul = 43,
        [XmlEnum("50")] MatoGrossodoSul = 50,
        [XmlEnum("51")] MatoGrosso = 51,
        [XmlEnum("52")] Goias = 52,
        [XmlEnum("53")] DistritoFederal = 53,
    }

    /// <summary>
    /// Issuing body (cOrgao): the UFs, 90 SUFRAMA, 91 Ambiente Nacional, 92 SVC-AN.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TCOrgaoIBGE
    {
        [XmlEnum("11")] Item11 = 11,
        [XmlEnum("12")] Item12 = 12,
        [XmlEnum("13")] Item13 = 13,
        [XmlEnum("14")] Item14 = 14,
        [XmlEnum("15")] Item15 = 15,
        [XmlEnum("16")] Item16 = 16,
        [XmlEnum("17")] Item17 = 17,
        [XmlEnum("21")] Item21 = 21,
        [XmlEnum("22")] Item22 = 22,
        [XmlEnum("23")] Item23 = 23,
        [XmlEnum("24")] Item24 = 24,
        [XmlEnum("25")] Item25 = 25,
        [XmlEnum("26")] Item26 = 26,
        [XmlEnum("27")] Item27 = 27,
        [XmlEnum("28")] Item28 = 28,
        [XmlEnum("29")] Item29 = 29,
        [XmlEnum("31")] Item31 = 31,
        [XmlEnum("32")] Item32 = 32,
        [XmlEnum("33")] Item33 = 33,
        [XmlEnum("35")] Item35 = 35,
        [XmlEnum("41")] Item41 = 41,
        [XmlEnum("42")] Item42 = 42,
        [XmlEnum("43")] Item43 = 43,
        [XmlEnum("50")] Item50 = 50,
        [XmlEnum("51")] Item51 = 51,
        [XmlEnum("52")] Item52 = 52,
        [XmlEnum("53")] Item53 = 53,
        [XmlEnum("90")] Item90 = 90,
        [XmlEnum("91")] Item91 = 91,
        [XmlEnum("92")] Item92 = 92,
    }

    /// <summary>
    /// Names the CNPJ | CPF choice of an Item member.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe, IncludeInSchema = false)]
    public enum ITCTypeCNPJCPF
    {
        CNPJ,
        CPF,
    }

    /// <summary>
    /// Emission type (tpEmis); only normal emission and the contingencies the services map.
    /// </summary>
    [XmlType(Namespace = EspacoNomes.NFe)]
    public enum TNFeInfNFeIdeTpEmis
    {
        [XmlEnum("1")]
        Normal = 1,

        [XmlEnum("3")]
        ContigenciaSCAN = 3,

        [XmlEnum("6")]
        ContingenciaSVCAN = 6,

        [XmlEnum("7")]
        ContingenciaSVCRS = 7,
    }

    /// <summary>
    /// SEFAZ services; ClasseServico names the client class of each.
    /// </summary>
    public enum TServico
    {
        [ClasseServico("NFeRecepcaoEvento4")]
        RecepcaoEvento,

        [ClasseServico("NFeDistribuicaoDFe")]
        ConsultaDFe,

        [ClasseServico("CadConsultaCadastro4")]
        Cadastro,
    }

    #endregion

    #region Tipos apenas nomeados

    /// <summary>
    /// NF-e batch (enviNFe); only named in type checks.
    /// </summary>
    public class TEnviNFe
    {
    }

    /// <summary>
    /// Answer to an NF-e batch (retEnviNFe); only named in type checks.
    /// </summary>
    public class TRetEnviNFe
    {
    }

    /// <summary>
    /// Taxpayer registry query (ConsCad); only named in type checks.
    /// </summary>
    public class TConsCad
    {
    }

    /// <summary>
    /// NF-e status query (consSitNFe); only named in type checks.
    /// </summary>
    public class TConsSitNFe
    {
    }

    /// <summary>
    /// Number voiding request (inutNFe); only named in type checks.
    /// </summary>
    public class TInutNFe
    {
    }

    #endregion
}
