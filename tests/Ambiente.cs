using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Garlavel.Sefaz;
using Xunit;

namespace Garlavel.Testes
{
    /// <summary>
    /// What the tests share: a temporary folder for the databases, the SEFAZ stand-in on a free
    /// port of 127.0.0.1 holding the NF-e of dados/, the application settings pointing at both,
    /// and the test certificate in the user's My store.
    /// </summary>
    public class Ambiente : IDisposable
    {
        public const string ChaveNFe = "43240511222333000181550010000012341123456780";
        public const string Titular = "CN=EMPRESA TESTE LTDA:11222333000181, O=Manifesto Teste, C=BR";
        public const string CNPJ = "11222333000181";

        private static readonly string fDados = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados");

        private readonly Servidor fServidor;
        private readonly bool fCertificadoAdicionado;

        public Ambiente()
        {
            Pasta = Path.Combine(Path.GetTempPath(), "manifesto-testes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Pasta);

            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            fServidor = new Servidor(porta, fDados);
            fServidor.Iniciar();

            // The application settings, as the host's config gives them. Mono keeps them in
            // ClientConfigurationSystem's Configuration; System.Web, once a SEFAZ client loads
            // it, puts its own configuration system in its place, which is undone here.
            FieldInfo campo = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object sistema = campo.GetValue(null);
            new HAN.Distribuicao.NFeDistribuicaoDFe().Dispose();
            campo.SetValue(null, sistema);
            Configuration config = (Configuration)sistema.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sistema);
            config.AppSettings.Settings.Add("DbArquivo", Path.Combine(Pasta, "Manifesto.db"));
            config.AppSettings.Settings.Add("UnidadeAtual", "7");
            foreach (string chave in new[] { "HNF.AN.RecepcaoEvento", "PNF.AN.RecepcaoEvento", "HAN.Distribuicao", "PAN.Distribuicao" })
            {
                config.AppSettings.Settings.Add(chave, "http://127.0.0.1:" + porta + "/");
            }

            // A certificate the user had already put there stays there after the tests.
            fCertificadoAdicionado = Certificado.BuscaNome(Titular) == null;
            Process certmgr = Process.Start(new ProcessStartInfo("certmgr", "-add -c -p teste My " + Path.Combine(fDados, "teste.pfx")) { UseShellExecute = false, RedirectStandardOutput = true });
            certmgr.StandardOutput.ReadToEnd();
            certmgr.WaitForExit();
        }

        public string Pasta { get; private set; }

        /// <summary>
        /// A Manifesto on a new database file of its own in Pasta.
        /// </summary>
        public Manifesto NovoManifesto()
        {
            Manifesto manifesto = new Manifesto();
            manifesto.Config.DbArquivo = Path.Combine(Pasta, Guid.NewGuid().ToString("N"), "Manifesto.db");
            Directory.CreateDirectory(Path.GetDirectoryName(manifesto.Config.DbArquivo));
            manifesto.LicCNPJ = CNPJ;
            return manifesto;
        }

        public void Dispose()
        {
            fServidor.Dispose();

            if (fCertificadoAdicionado)
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Certificado.BuscaNome(Titular));
                store.Close();
            }

            Directory.Delete(Pasta, true);
        }
    }

    [CollectionDefinition("Ambiente")]
    public class ColecaoAmbiente : ICollectionFixture<Ambiente>
    {
    }

    /// <summary>
    /// Answers the windows that an action opens, as a user would: each step gets the next window
    /// to open (dialog or message box), in order. Returns the caption of each window answered.
    /// </summary>
    public static class Usuario
    {
        public static List<string> Responde(Action acao, params Action<Form>[] passos)
        {
            List<string> titulos = new List<string>();
            List<Form> atendidas = new List<Form>();
            using (Timer relogio = new Timer() { Interval = 100 })
            {
                relogio.Tick += (sender, e) =>
                {
                    Form janela = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (janela == null || !janela.Visible || atendidas.Contains(janela))
                    {
                        return;
                    }
                    atendidas.Add(janela);
                    titulos.Add(janela.Text);
                    if (atendidas.Count > passos.Length)
                    {
                        // A window no step expects fails the test instead of waiting forever.
                        janela.Close();
                        return;
                    }
                    // Posted, so that a window the step opens is answered by a later tick.
                    Action<Form> passo = passos[atendidas.Count - 1];
                    janela.BeginInvoke((Action)(() => passo(janela)));
                };
                relogio.Start();
                acao();
            }
            Assert.Equal(passos.Length, atendidas.Count);
            return titulos;
        }

        /// <summary>
        /// Clicks a message box's first button: Yes of Yes/No, or OK.
        /// </summary>
        public static void PrimeiroBotao(Form janela)
        {
            janela.Controls.OfType<Button>().First().PerformClick();
        }

        public static void Clica(Form janela, string nome)
        {
            ((Button)janela.Controls.Find(nome, true)[0]).PerformClick();
        }
    }
}
