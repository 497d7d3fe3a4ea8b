/*
 * Describes the rows of a table named Tabela_Manif_Notas, with each public property becoming a
 * column through DbTabelaDef. NSU is the simple key, given the attribute argument KEY_NSU. The
 * DbTamanho values set the lengths to which Gravar cuts strings, e.g. chNFe keeps at most 44
 * characters. The properties without DbTamanho are nullable numbers, except Unidade_Negocio, which
 * is a plain int.
 */
namespace Garlavel
{
    public class Tabela_Manif_Notas : DbTabelaDef
    {
        [DbChaveSimples("KEY_NSU")]
        [DbTamanho(15)]
        public string NSU { get; set; }

        [DbTamanho(20)]
        public string TipoNota { get; set; }

        [DbTamanho(44)]
        public string chNFe { get; set; }

        [DbTamanho(14)]
        public string CNPJ { get; set; }

        [DbTamanho(11)]
        public string CPF { get; set; }

        [DbTamanho(60)]
        public string xNome { get; set; }

        [DbTamanho(14)]
        public string IE { get; set; }

        [DbTamanho(10)]
        public string dEmi { get; set; }

        public int? tpNF { get; set; }

        public decimal? vNF { get; set; }

        [DbTamanho(28)]
        public string digVal { get; set; }

        [DbTamanho(10)]
        public string dhRecbto { get; set; }

        public int? cSitNFe { get; set; }

        public int? cSitConf { get; set; }

        [DbTamanho(10)]
        public string dhEvento { get; set; }

        [DbTamanho(10)]
        public string tpEvento { get; set; }

        [DbTamanho(2)]
        public string nSeqEvento { get; set; }

        [DbTamanho(60)]
        public string descEvento { get; set; }

        [DbTamanho]
        public string xCorrecao { get; set; }

        public int Unidade_Negocio { get; set; }
    }
}
