using System.Windows.Forms;

namespace Garlavel
{
    /// <summary>
    /// Base dos controles do ERP: carrega a configuração e inicializa o controle uma vez, ao ser criado.
    /// </summary>
    public class ExBase : UserControl
    {
        public ExBase()
        {
            Config = new Config();
            OnInicializar();
        }

        public Config Config { get; private set; }

        protected virtual void OnInicializar()
        {
        }

        protected virtual void OnInitInterface()
        {
        }
    }
}
