using System;
using System.Configuration;

namespace Garlavel
{
    /// <summary>
    /// Configuração do módulo, lida do appSettings do programa hospedeiro.
    /// </summary>
    public class Config
    {
        public Config()
        {
            DbArquivo = ConfigurationManager.AppSettings["DbArquivo"];
            TemaAtual = ConfigurationManager.AppSettings["TemaAtual"];
            UnidadeAtual = Convert.ToInt32(ConfigurationManager.AppSettings["UnidadeAtual"] ?? "1");
        }

        /// <summary>
        /// Caminho do arquivo do banco de dados; temas e pastas de XML ficam ao seu lado.
        /// </summary>
        public string DbArquivo { get; set; }

        public string TemaAtual { get; set; }

        /// <summary>
        /// Unidade de negócio atual.
        /// </summary>
        public int UnidadeAtual { get; set; }
    }
}
