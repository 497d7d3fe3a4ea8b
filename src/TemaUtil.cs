using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AxXtremeCommandBars;

namespace Garlavel
{
    /// <summary>
    /// Um tema visual: o arquivo &lt;ID&gt;.tema em TemaUtil.BasePath, com as linhas
    /// "Fundo=#RRGGBB" e "Texto=#RRGGBB".
    /// </summary>
    public class Tema
    {
        public string ID { get; set; }

        public Color Fundo { get; set; }

        public Color Texto { get; set; }
    }

    /// <summary>
    /// Temas do ERP. Sem tema atual os controles ficam com a aparência padrão.
    /// </summary>
    public static class TemaUtil
    {
        public static string BasePath { get; set; }

        public static Tema Atual { get; private set; }

        public static IEnumerable<Tema> Lista
        {
            get
            {
                // An empty BasePath (a database file named without a folder) is the current folder.
                string pasta = BasePath == "" ? "." : BasePath;
                if (!Directory.Exists(pasta))
                {
                    return Enumerable.Empty<Tema>();
                }

                return Directory.GetFiles(pasta, "*.tema").Select(arquivo => carregaTema(arquivo)).ToList();
            }
        }

        public static void SetTema(Tema tema, AxCommandBars barras)
        {
            Atual = tema;

            if (barras != null)
            {
                UpdateControlsLayout(barras);
            }
        }

        public static void Configurar(AxCommandBars barras)
        {
            // The command bars hold no fields, so they take no focus from the dialog.
            barras.TabStop = false;
        }

        public static void UpdateControlsLayout(Control controle)
        {
            if (Atual == null)
            {
                return;
            }

            controle.BackColor = Atual.Fundo;
            controle.ForeColor = Atual.Texto;

            foreach (Control filho in controle.Controls)
            {
                UpdateControlsLayout(filho);
            }
        }

        private static Tema carregaTema(string arquivo)
        {
            Dictionary<string, string> valores = File.ReadAllLines(arquivo)
                .Select(linha => linha.Split(new char[] { '=' }, 2))
                .Where(partes => partes.Length == 2)
                .ToDictionary(partes => partes[0].Trim(), partes => partes[1].Trim());

            return new Tema()
            {
                ID = Path.GetFileNameWithoutExtension(arquivo),
                Fundo = ColorTranslator.FromHtml(valores["Fundo"]),
                Texto = ColorTranslator.FromHtml(valores["Texto"])
            };
        }
    }
}
