using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Garlavel.Testes
{
    /// <summary>
    /// Licensee CNPJ, manifest without and with the dialog, and download of the NF-e XML, each
    /// through Executar as the host calls it.
    /// </summary>
    [Collection("Ambiente")]
    public class ManifestoTestes
    {
        // A key the SEFAZ stand-in holds no NF-e for.
        private const string OutraChave = "43240511222333000181550010000099991123456785";

        private readonly Ambiente fAmbiente;

        public ManifestoTestes(Ambiente ambiente)
        {
            fAmbiente = ambiente;
        }

        /// <summary>
        /// Builds Manifestar:2,event,,certificate,key,show-dialog[,download]. For example,
        /// comando(1, ChaveNFe, "FALSE", null) gives Manifestar:2,1,,CN=EMPRESA TESTE
        /// LTDA:11222333000181# O=Manifesto Teste# C=BR,&lt;key&gt;,FALSE.
        /// </summary>
        private static string comando(int evento, string chave, string mostrarTela, string download)
        {
            // Commas inside the certificate's name travel as '#'.
            return string.Format("Manifestar:2,{0},,{1},{2},{3}{4}", evento, Ambiente.Titular.Replace(",", "#"), chave, mostrarTela, download == null ? "" : "," + download);
        }

        [Fact]
        public void LicCNPJEmQualquerCaixa()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();

            // The command name is accepted in lower case. The CNPJ is kept exactly as written,
            // punctuation included, and the answer is empty.
            Assert.Equal("", manifesto.Executar("liccnpj:=12.345.678/0001-95"));
            Assert.Equal("12.345.678/0001-95", manifesto.LicCNPJ);
        }

        [Fact]
        public void ManifestarSemTelaRegistraOEventoUmaVez()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();

            string primeiro = manifesto.Executar(comando(1, Ambiente.ChaveNFe, "FALSE", null));
            // The second call differs only in the case of false and an explicit download flag. It
            // repeats the same key and event.
            string segundo = manifesto.Executar(comando(1, Ambiente.ChaveNFe, "false", "FALSE"));

            Assert.StartsWith("Sucesso|135|135 - Evento registrado e vinculado a NF-e|", primeiro);
            Assert.Contains("<nProt>", primeiro);
            // The repeated event comes back with 573 instead of 135.
            Assert.StartsWith("Sucesso|573|", segundo);
            // Without the dialog nothing is recorded.
            using (DbSql db = new DbSql(manifesto.Config))
            {
                Assert.Empty(DbTabelaDef.CarregarTodos<Tabela_Manif_Notas>(db));
            }
        }

        [Fact]
        public void ManifestarSemTelaComCertificadoDesconhecidoEDesistenciaDaErro()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            string retorno = null;

            // No certificate has the name, so the selection opens twice; both are cancelled.
            Usuario.Responde(() => retorno = manifesto.Executar("Manifestar:2,1,,CN=Ninguem," + Ambiente.ChaveNFe + ",FALSE"),
                janela => janela.CancelButton.PerformClick(),
                janela => janela.CancelButton.PerformClick());

            // After both selections are cancelled, no request is sent and the answer carries 5404.
            Assert.Equal("Erro|5404|5404 - Erro: Nenhum certificado digital selecionado|", retorno);
        }

        [Fact]
        public void TelaMostraAChaveEHabilitaAJustificativaSoParaOEvento3()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            manifesto.ChaveNFe = Ambiente.ChaveNFe;
            // Ambiente 2 is what puts AMBIENTE DE HOMOLOGAÇÃO in the caption checked below.
            manifesto.Ambiente = 2;
            // Themes are files beside the database file named in the settings.
            File.WriteAllText(Path.Combine(fAmbiente.Pasta, "Escuro.tema"), "Fundo=#202020\nTexto=#E0E0E0\n");
            // TemaAtual names the theme file without its .tema extension. Its Fundo colour becomes
            // the justification box's background, checked below as #202020.
            manifesto.Config.TemaAtual = "Escuro";
            string chave = null, titulo = null;
            int fundo = 0;
            bool[] habilitada = new bool[4];

            using (FormManifestacao form = new FormManifestacao(manifesto))
            {
                Usuario.Responde(() => form.ShowDialog(), janela =>
                {
                    chave = janela.Controls["textoChaveNFe"].Text;
                    titulo = janela.Text;
                    fundo = janela.Controls["textoJustificativa"].BackColor.ToArgb();
                    ComboBox combo = (ComboBox)janela.Controls["comboEvento"];
                    // Selecting event 3 first means the box has to be disabled again for 0, 1 and
                    // 2. habilitada is indexed by event, so the expected result is true only at
                    // index 3.
                    foreach (int evento in new[] { 3, 0, 1, 2 })
                    {
                        combo.SelectedIndex = evento;
                        habilitada[evento] = janela.Controls["textoJustificativa"].Enabled && janela.Controls["labelJustificar"].Enabled;
                    }
                    // Cancelling closes the form with DialogResult.Cancel rather than OK.
                    Usuario.Clica(janela, "botaoCancelar");
                });

                Assert.Equal(DialogResult.Cancel, form.DialogResult);
            }

            Assert.Equal(Ambiente.ChaveNFe, chave);
            Assert.Equal("Manifestação de Destinatário - AMBIENTE DE HOMOLOGAÇÃO", titulo);
            Assert.Equal(new[] { false, false, false, true }, habilitada);
            Assert.Equal(ColorTranslator.FromHtml("#202020").ToArgb(), fundo);
        }

        [Fact]
        public void ManifestarNaTelaExigeAJustificativaDigitadaEGravaOEvento()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            // Setting LicCNPJ first gives the recorded row a CNPJ.
            manifesto.Executar("LicCNPJ:=" + Ambiente.CNPJ);
            string retorno = null;

            var janelas = Usuario.Responde(() => retorno = manifesto.Executar(comando(3, Ambiente.ChaveNFe, "TRUE", "FALSE")),
                janela =>
                {
                    ((ComboBox)janela.Controls["comboEvento"]).SelectedIndex = 3;
                    janela.Controls["textoJustificativa"].Text = "  curta demais ";
                    // The first click, with a justification that is too short, opens a window
                    // captioned Garlavel. The second step answers it, and only after that does
                    // this step go on to type a valid text and click again.
                    Usuario.Clica(janela, "botaoManifestar");
                    janela.Controls["textoJustificativa"].Text = "Mercadoria nao chegou ao destino";
                    Usuario.Clica(janela, "botaoManifestar");
                },
                Usuario.PrimeiroBotao,
                Usuario.PrimeiroBotao);

            Assert.StartsWith("Sucesso|135|", retorno);
            // Three windows are expected in order: the dialog and then two Garlavel boxes, each
            // closed by its first button.
            Assert.Equal(new[] { "Manifestação de Destinatário - AMBIENTE DE HOMOLOGAÇÃO", "Garlavel", "Garlavel" }, janelas);
            using (DbSql db = new DbSql(manifesto.Config))
            {
                Tabela_Manif_Notas nota = DbTabelaDef.CarregarTodos<Tabela_Manif_Notas>(db).Single();
                // Only the dialog path writes to the table. Event 3 is recorded as 210240 with NSU
                // 1, as the first row of a new database.
                Assert.Equal("210240", nota.tpEvento);
                Assert.Equal("1", nota.NSU);
            }
        }

        [Fact]
        public void CancelarNaTelaDaErro()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            string retorno = null;

            Usuario.Responde(() => retorno = manifesto.Executar(comando(0, Ambiente.ChaveNFe, "TRUE", null)),
                janela => Usuario.Clica(janela, "botaoCancelar"));

            // Cancelling the dialog gives Erro with status 0.
            Assert.StartsWith("Erro|0|", retorno);
        }

        [Fact]
        public void DownloadGravaOXMLAoLadoDoBanco()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            string retorno = null;

            // Download without the dialog still opens two windows, each answered by its first
            // button.
            Usuario.Responde(() => retorno = manifesto.Executar(comando(2, Ambiente.ChaveNFe, "FALSE", "TRUE")),
                Usuario.PrimeiroBotao,
                Usuario.PrimeiroBotao);

            Assert.StartsWith("Sucesso|135|", retorno);
            // The XML goes to XML/Recebidas next to this manifesto's database file, named
            // <key>-NFe.XML.
            string arquivo = Path.Combine(Path.GetDirectoryName(manifesto.Config.DbArquivo), "XML", "Recebidas", Ambiente.ChaveNFe + "-NFe.XML");
            Assert.Contains("<infNFe Id=\"NFe" + Ambiente.ChaveNFe + "\"", File.ReadAllText(arquivo));
        }

        [Fact]
        public void DownloadDeArquivoQueJaExisteNaoConsultaOServico()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            string pasta = Path.Combine(Path.GetDirectoryName(manifesto.Config.DbArquivo), "XML", "Recebidas");
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, OutraChave + "-NFe.XML"), "<NFe/>");

            // The service holds no NF-e for this key: only the file already there answers with
            // the success message.
            Usuario.Responde(() => Assert.StartsWith("Sucesso|136|", manifesto.Executar(comando(1, OutraChave, "FALSE", "TRUE"))),
                Usuario.PrimeiroBotao,
                Usuario.PrimeiroBotao);

            // The file already there is left untouched rather than replaced.
            Assert.Equal("<NFe/>", File.ReadAllText(Path.Combine(pasta, OutraChave + "-NFe.XML")));
        }
    }
}
