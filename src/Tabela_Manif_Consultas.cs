namespace Garlavel
{
    /// <summary>
    /// Consultas à distribuição de DF-e (NFeDistribuicaoDFe): CNPJ consultado, último NSU e data.
    /// </summary>
    public class Tabela_Manif_Consultas : DbTabelaDef
    {
        // long: an INTEGER PRIMARY KEY reads back as Int64.
        [DbChaveSimples("KEY_CONSULTA", AutoIncrement = true)]
        public long ID { get; set; }

        [DbTamanho(14)]
        public string CNPJ { get; set; }

        [DbTamanho(15)]
        public string ultNSU { get; set; }

        [DbTamanho(10)]
        public string dhConsulta { get; set; }

        public int Unidade_Negocio { get; set; }
    }
}
