using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Garlavel
{
    /// <summary>
    /// Busca do certificado digital no repositório MY do usuário atual.
    /// </summary>
    public static class Certificado
    {
        /// <summary>
        /// Certificado cujo nome do titular ou thumbprint é o nome informado; null quando não há.
        /// </summary>
        public static X509Certificate2 BuscaNome(string nome)
        {
            if (string.IsNullOrEmpty(nome))
            {
                return null;
            }

            return certificados().Cast<X509Certificate2>().FirstOrDefault(
                item => string.Compare(item.SubjectName.Name, nome, true) == 0 ||
                        string.Compare(item.Thumbprint, nome, true) == 0);
        }

        /// <summary>
        /// Como BuscaNome(nome), mas sem nome ou sem certificado com esse nome o usuário escolhe
        /// um na caixa de diálogo; Cancelar devolve null com cancelado true.
        /// </summary>
        public static X509Certificate2 BuscaNome(string nome, out bool cancelado)
        {
            cancelado = false;

            X509Certificate2 certificado = BuscaNome(nome);
            if (certificado != null)
            {
                return certificado;
            }

            // Mono does not implement X509Certificate2UI, so the choice is made in a form of our own.
            X509Certificate2[] lista = certificados().Cast<X509Certificate2>().ToArray();

            using (Form form = new Form())
            using (ListBox listaCertificados = new ListBox())
            using (Button botaoOK = new Button())
            using (Button botaoCancelar = new Button())
            {
                form.Text = "Selecione o certificado digital";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = new System.Drawing.Size(500, 200);

                listaCertificados.SetBounds(8, 8, 484, 150);
                listaCertificados.Items.AddRange(lista.Select(item => (object)item.SubjectName.Name).ToArray());

                botaoOK.Text = "OK";
                botaoOK.DialogResult = DialogResult.OK;
                botaoOK.SetBounds(336, 166, 75, 25);

                botaoCancelar.Text = "Cancelar";
                botaoCancelar.DialogResult = DialogResult.Cancel;
                botaoCancelar.SetBounds(417, 166, 75, 25);

                form.Controls.AddRange(new Control[] { listaCertificados, botaoOK, botaoCancelar });
                form.AcceptButton = botaoOK;
                form.CancelButton = botaoCancelar;

                if (form.ShowDialog() == DialogResult.OK && listaCertificados.SelectedIndex >= 0)
                {
                    return lista[listaCertificados.SelectedIndex];
                }
            }

            cancelado = true;
            return null;
        }

        private static X509Certificate2Collection certificados()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // A copy: closing the store empties the collection it gave.
                return new X509Certificate2Collection(store.Certificates);
            }
            finally
            {
                store.Close();
            }
        }
    }
}
