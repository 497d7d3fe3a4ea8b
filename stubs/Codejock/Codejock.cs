// Stand-in for the Codejock ActiveX controls (Xtreme Suite Controls and Xtreme Command Bars),
// commercial controls that Mono cannot host. These are plain WinForms controls with only the
// members that FormManifestacao and TemaUtil call; they read nothing from OcxState.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AxXtremeSuiteControls
{
    /// <summary>
    /// Botão no lugar do PushButton da Codejock; o clique gera ClickEvent.
    /// </summary>
    public class AxPushButton : Button, ISupportInitialize
    {
        public AxHost.State OcxState { get; set; }

        public event EventHandler ClickEvent;

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (ClickEvent != null)
            {
                ClickEvent(this, e);
            }
        }

        public void BeginInit() { }

        public void EndInit() { }
    }

    /// <summary>
    /// Moldura no lugar do GroupBox da Codejock.
    /// </summary>
    public class AxGroupBox : GroupBox, ISupportInitialize
    {
        public AxHost.State OcxState { get; set; }

        public void BeginInit() { }

        public void EndInit() { }
    }
}

namespace AxXtremeCommandBars
{
    /// <summary>
    /// Área vazia no lugar das CommandBars da Codejock; recebe as cores do tema.
    /// </summary>
    public class AxCommandBars : Control, ISupportInitialize
    {
        public AxHost.State OcxState { get; set; }

        public void BeginInit() { }

        public void EndInit() { }
    }
}
