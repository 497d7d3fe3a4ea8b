using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Garlavel.Testes
{
    /// <summary>
    /// Certificate lookup, and the checks that EnviaManDest and consChNFe make before and
    /// after they call SEFAZ.
    /// </summary>
    [Collection("Ambiente")]
    public class UtilTestes
    {
        /// <summary>
        /// The fixture is taken only as a parameter and kept nowhere. These tests rely on the
        /// server, settings and certificate it set up.
        /// </summary>
        public UtilTestes(Ambiente ambiente)
        {
        }

        [Fact]
        public void PegaNomeCertificadoPeloNomeOuNaSelecao()
        {
            string nome = Ambiente.Titular.ToLower();
            string msg;
            // The name is given in lower case and still matches the installed certificate, giving
            // 5401 with no window.
            Assert.Equal(5401, new Util().PegaNomeCertificado(ref nome, out msg));

            nome = "CN=Outro Titular";
            int cStat = 0;
            // A name no certificate has opens the selection window. The step picks the test
            // certificate in its list and accepts, and the chosen name comes back through the ref
            // parameter with code 5402.
            Usuario.Responde(() => cStat = new Util().PegaNomeCertificado(ref nome, out msg), janela =>
            {
                ListBox lista = janela.Controls.OfType<ListBox>().Single();
                lista.SelectedIndex = lista.Items.IndexOf(Ambiente.Titular);
                janela.AcceptButton.PerformClick();
            });

            Assert.Equal(5402, cStat);
            Assert.Equal(Ambiente.Titular, nome);
            Assert.StartsWith("5402 - Foi Selecionado o certificado de [" + Ambiente.Titular + "]", msg);
        }

        /// <summary>
        /// Each row gets one thing wrong: no certificate, no CNPJ, a five-letter justification for
        /// event 3, event 7, a 10-digit key, or an unknown certificate. Each one expects its own
        /// code.
        /// </summary>
        [Theory]
        [InlineData(1, "", Ambiente.CNPJ, Ambiente.ChaveNFe, "", 6110)]
        [InlineData(1, Ambiente.Titular, "", Ambiente.ChaveNFe, "", 6156)]
        [InlineData(3, Ambiente.Titular, Ambiente.CNPJ, Ambiente.ChaveNFe, "curta", 6143)]
        [InlineData(7, Ambiente.Titular, Ambiente.CNPJ, Ambiente.ChaveNFe, "", 6154)]
        [InlineData(1, Ambiente.Titular, Ambiente.CNPJ, "4324051122", "", 999)]
        [InlineData(1, "CN=Ninguem", Ambiente.CNPJ, Ambiente.ChaveNFe, "", 5405)]
        public void EnviaManDestRecusaAntesDeEnviar(int evento, string certificado, string cnpj, string chave, string justificativa, int esperado)
        {
            string dados, retWS, msg, protocolo, dhProtocolo;
            int cStat;

            string xml = new Util().EnviaManDest("AN", 2, certificado, "1.00", out dados, out retWS, out cStat, out msg, chave, cnpj, null,
                                                  evento, justificativa, out protocolo, out dhProtocolo, "", "", "", "");

            Assert.Equal(esperado, cStat);
            // A refusal before sending leaves both the request XML and the service answer empty.
            Assert.Equal("", xml);
            Assert.Equal("", retWS);
        }

        [Fact]
        public void ConsChNFeDevolveONFeSoQuandoOServicoATem()
        {
            string dados, retWS, msg, verAplic, nsu, schema;
            int cStat;
            Util util = new Util();

            string xml = util.consChNFe("AN", 2, Ambiente.Titular, "1.00", out dados, out retWS, out cStat, out msg, Ambiente.CNPJ, Ambiente.ChaveNFe,
                                        out verAplic, out nsu, out schema, "", "", "", "");
            Assert.Equal("138 - Documento localizado", msg);
            Assert.Contains("<infNFe Id=\"NFe" + Ambiente.ChaveNFe + "\"", xml);
            Assert.Equal("procNFe_v4.00.xsd", schema);

            xml = util.consChNFe("AN", 2, Ambiente.Titular, "1.00", out dados, out retWS, out cStat, out msg, Ambiente.CNPJ, "43240511222333000181550010000099991123456785",
                                 out verAplic, out nsu, out schema, "", "", "", "");
            Assert.Equal(137, cStat);
            Assert.Equal("", xml);
        }
    }
}
