using System.Windows.Forms;

namespace Garlavel.Controls
{
    /// <summary>
    /// Caixa de combinação do ERP; DataField nomeia o campo do banco ligado a ela.
    /// </summary>
    public class ComboEdit : ComboBox
    {
        public string DataField { get; set; }
    }

    /// <summary>
    /// Caixa de texto do ERP; DataField nomeia o campo do banco ligado a ela.
    /// </summary>
    public class TextoEdit : TextBox
    {
        public string DataField { get; set; }
    }

    /// <summary>
    /// Rótulo do ERP.
    /// </summary>
    public class LabelEdit : Label
    {
    }
}
