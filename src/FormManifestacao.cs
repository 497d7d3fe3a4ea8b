/*
 * Shows a modal dialog where the user confirms a manifestation event for the NF-e key held by a
 * shared Manifesto instance, sends it through Util.EnviaManDest and writes every status and
 * message back onto that instance. The event combo drives whether a justification is required, and
 * validarCampos checks it before anything is sent. On a success status the event is recorded
 * through Manifesto.Gravar and an XML download may be offered. The DialogResult set before closing
 * is what Manifesto.Manifestar reads after ShowDialog to pick "Sucesso" or "Erro".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Garlavel
{
    public class FormManifestacao : Form
    {
        private System.ComponentModel.IContainer components = null;
        private AxXtremeSuiteControls.AxPushButton botaoCancelar;
        private AxXtremeSuiteControls.AxPushButton botaoManifestar;
        private Garlavel.Controls.ComboEdit comboEvento;
        private Garlavel.Controls.TextoEdit textoJustificativa;
        private Garlavel.Controls.TextoEdit textoChaveNFe;
        private Garlavel.Controls.LabelEdit labelJustificar;
        private Garlavel.Controls.LabelEdit labelEdit2;
        private Garlavel.Controls.LabelEdit labelEdit1;
        private AxXtremeSuiteControls.AxGroupBox axGroupBox1;
        private Garlavel.Controls.LabelEdit labelEdit4;
        private AxXtremeCommandBars.AxCommandBars axCommandBars;

        /// <summary>
        /// Replaced by the constructor overload; the Res_* properties written on it during sending
        /// are how the caller learns the outcome.
        /// </summary>
        private Manifesto fManifesto = new Manifesto();

        public FormManifestacao()
        {
            InitializeComponent();
        }

        public FormManifestacao(Manifesto manifesto)
            : this()
        {
            fManifesto = manifesto;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            textoChaveNFe.Text = fManifesto.ChaveNFe;

            TemaUtil.Configurar(axCommandBars);
            // FirstOrDefault yields null when no theme has the configured ID, and that null is
            // passed straight to SetTema.
            TemaUtil.SetTema(TemaUtil.Lista.Where(item => item.ID == fManifesto.Config.TemaAtual).FirstOrDefault(), axCommandBars);
            TemaUtil.UpdateControlsLayout(this);

            this.Text = "Manifestação de Destinatário";

            if (fManifesto.Ambiente == 2) // 1 = Produção  2 = Homologação
            {

                this.Text = this.Text + " - AMBIENTE DE HOMOLOGAÇÃO";

            }

        }

        private void comboTipo_SelectedIndexChanged(object sender, EventArgs e)
        {

            // Only index 3 enables the justification; validarCampos uses this Enabled state to
            // decide whether the text is mandatory. Resetting the combo to -1 disables both
            // controls again.
            labelJustificar.Enabled = textoJustificativa.Enabled = (comboEvento.SelectedIndex == 3); // 3 - Operação não Realizada

        }

        private void botaoManifestar_ClickEvent(object sender, EventArgs e)
        {

            Util util = new Util();

            string sRetWS = null;
            string sMsg = null;
            string sDados = null;
            string sNSNRec = null;
            string sDhResp = null;
            string sId = null;
            int cStat = 0;

            if (!validarCampos())
            {
                return;
            }

            string sCertificado = fManifesto.Certificado;

            // The ref argument may be rewritten with the resolved certificate name, and that value
            // is what gets sent. The status is stored at once so the error branch can show the
            // certificate message even when nothing was sent.
            cStat = util.PegaNomeCertificado(ref sCertificado, out sMsg);

            fManifesto.Res_msgResultado = sMsg;
            fManifesto.Res_cStat = cStat;

            // Only statuses 5401 and 5402 lead to sending; any other certificate status skips
            // straight to the final check and normally ends in the error message.
            if (cStat == 5401 || cStat == 5402)
            {

                cStat = 0;

                // The combo's SelectedIndex is passed as the event id, so item order 0–3 must keep
                // matching the numbering EnviaManDest and Gravar use.
                util.EnviaManDest("AN",
                                   fManifesto.Ambiente,
                                   sCertificado,
                                   "1.00",
                                   out sDados,
                                   out sRetWS,
                                   out cStat,
                                   out sMsg,
                                   fManifesto.ChaveNFe,
                                   fManifesto.LicCNPJ,
                                   sNSNRec,
                                   comboEvento.SelectedIndex,
                                   textoJustificativa.Text,
                                   out sDhResp,
                                   out sId,
                                   "", "", "", "");

                fManifesto.Res_msgResultado = sMsg;
                fManifesto.Res_msgDados = sDados;
                fManifesto.Res_msgRetWS = sRetWS;
                fManifesto.Res_cStat = cStat;

                if (cStat == 135 || cStat == 136 || cStat == 573)
                {

                    // Gravar maps the same index to the event code and skips the insert if that
                    // key and event are already recorded.
                    fManifesto.Gravar(fManifesto.ChaveNFe, comboEvento.SelectedIndex);

                    if (cStat == 135 || cStat == 573)
                    {
                        // DownloadXml returns immediately unless Manifestar enabled downloading
                        // for this call.
                        fManifesto.DownloadXml();
                    }

                    if (cStat == 135)
                    {
                        MessageBox.Show("NF-e Manifestada", "Garlavel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    else
                    {
                        // Statuses 136 and 573 land here: the dialog stays open with no
                        // DialogResult set, inputs are cleared, and if the user then cancels,
                        // Manifestar reports "Erro" even though Res_cStat already holds a success
                        // code.
                        MessageBox.Show(sMsg, "Garlavel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        textoJustificativa.ResetText();
                        // Setting -1 fires SelectedIndexChanged, which disables the justification
                        // again.
                        comboEvento.SelectedIndex = -1;
                        return;
                    }
                }

            }

            // Reached after status 135, or when sending was skipped and cStat still holds the
            // certificate status.
            if (cStat == 135 || cStat == 136 || cStat == 573)
            {

                DialogResult = DialogResult.OK;

            }
            else
            {
                // Res_msgResultado holds either the certificate lookup message or the send
                // message, whichever ran last.
                MessageBox.Show("Erro ao tentar registrar o evento [" + comboEvento.Text + "]: \n" + fManifesto.Res_msgResultado, "Garlavel", MessageBoxButtons.OK);
                DialogResult = DialogResult.Cancel;
            }

            this.Close();

        }

        private bool validarCampos()
        {

            // Length is measured after Trim, so "  abc  " counts as 3 and leading or trailing
            // spaces cannot pad a short justification.
            if ((textoJustificativa.Enabled == true) && (textoJustificativa.Text.Trim().Length < 15))
            {
                MessageBox.Show("A justificativa deve ter pelo menos 15 posições.", "Garlavel", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            return true;
        }

        private void botaoCancelar_ClickEvent(object sender, EventArgs e)
        {

            DialogResult = DialogResult.Cancel;
            this.Close();

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código gerado pelo Designer

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormManifestacao));
            this.axCommandBars = new AxXtremeCommandBars.AxCommandBars();
            this.labelEdit4 = new Garlavel.Controls.LabelEdit();
            this.botaoCancelar = new AxXtremeSuiteControls.AxPushButton();
            this.botaoManifestar = new AxXtremeSuiteControls.AxPushButton();
            this.comboEvento = new Garlavel.Controls.ComboEdit();
            this.textoJustificativa = new Garlavel.Controls.TextoEdit();
            this.textoChaveNFe = new Garlavel.Controls.TextoEdit();
            this.labelJustificar = new Garlavel.Controls.LabelEdit();
            this.labelEdit2 = new Garlavel.Controls.LabelEdit();
            this.labelEdit1 = new Garlavel.Controls.LabelEdit();
            this.axGroupBox1 = new AxXtremeSuiteControls.AxGroupBox();
            ((System.ComponentModel.ISupportInitialize)(this.axCommandBars)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.botaoCancelar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.botaoManifestar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.axGroupBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // axCommandBars
            // 
            this.axCommandBars.Enabled = true;
            this.axCommandBars.Location = new System.Drawing.Point(434, 0);
            this.axCommandBars.Name = "axCommandBars";
            this.axCommandBars.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axCommandBars.OcxState")));
            this.axCommandBars.Size = new System.Drawing.Size(24, 24);
            this.axCommandBars.TabIndex = 18;
            // 
            // labelEdit4
            // 
            this.labelEdit4.AutoSize = true;
            this.labelEdit4.Location = new System.Drawing.Point(9, 1);
            this.labelEdit4.Name = "labelEdit4";
            this.labelEdit4.Size = new System.Drawing.Size(56, 13);
            this.labelEdit4.TabIndex = 17;
            this.labelEdit4.Text = "Manifestar";
            // 
            // botaoCancelar
            // 
            this.botaoCancelar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.botaoCancelar.Location = new System.Drawing.Point(588, 87);
            this.botaoCancelar.Name = "botaoCancelar";
            this.botaoCancelar.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("botaoCancelar.OcxState")));
            this.botaoCancelar.Size = new System.Drawing.Size(103, 21);
            this.botaoCancelar.TabIndex = 4;
            this.botaoCancelar.Text = "Cancelar";
            this.botaoCancelar.ClickEvent += new System.EventHandler(this.botaoCancelar_ClickEvent);
            // 
            // botaoManifestar
            // 
            this.botaoManifestar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.botaoManifestar.Location = new System.Drawing.Point(588, 60);
            this.botaoManifestar.Name = "botaoManifestar";
            this.botaoManifestar.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("botaoManifestar.OcxState")));
            this.botaoManifestar.Size = new System.Drawing.Size(103, 21);
            this.botaoManifestar.TabIndex = 3;
            this.botaoManifestar.Text = "Manifestar";
            this.botaoManifestar.ClickEvent += new System.EventHandler(this.botaoManifestar_ClickEvent);
            // 
            // comboEvento
            // 
            this.comboEvento.DataField = null;
            this.comboEvento.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboEvento.FormattingEnabled = true;
            this.comboEvento.Items.AddRange(new object[] {
            "0 - Confirmação da Operação",
            "1 - Ciência da Operação",
            "2 - Desconhecimento da Operação",
            "3 - Operação não Realizada"});
            this.comboEvento.Location = new System.Drawing.Point(111, 36);
            this.comboEvento.Name = "comboEvento";
            this.comboEvento.Size = new System.Drawing.Size(380, 21);
            this.comboEvento.TabIndex = 1;
            this.comboEvento.SelectedIndexChanged += new System.EventHandler(this.comboTipo_SelectedIndexChanged);
            // 
            // textoJustificativa
            // 
            this.textoJustificativa.AcceptsReturn = true;
            this.textoJustificativa.AcceptsTab = true;
            this.textoJustificativa.DataField = null;
            this.textoJustificativa.Location = new System.Drawing.Point(111, 60);
            this.textoJustificativa.Multiline = true;
            this.textoJustificativa.Name = "textoJustificativa";
            this.textoJustificativa.Size = new System.Drawing.Size(380, 48);
            this.textoJustificativa.TabIndex = 2;
            // 
            // textoChaveNFe
            // 
            this.textoChaveNFe.DataField = null;
            this.textoChaveNFe.Enabled = false;
            this.textoChaveNFe.Location = new System.Drawing.Point(111, 12);
            this.textoChaveNFe.Name = "textoChaveNFe";
            this.textoChaveNFe.Size = new System.Drawing.Size(276, 20);
            this.textoChaveNFe.TabIndex = 0;
            // 
            // labelJustificar
            // 
            this.labelJustificar.AutoSize = true;
            this.labelJustificar.Enabled = false;
            this.labelJustificar.Location = new System.Drawing.Point(13, 66);
            this.labelJustificar.Name = "labelJustificar";
            this.labelJustificar.Size = new System.Drawing.Size(65, 13);
            this.labelJustificar.TabIndex = 10;
            this.labelJustificar.Text = "Justificativa:";
            // 
            // labelEdit2
            // 
            this.labelEdit2.AutoSize = true;
            this.labelEdit2.Location = new System.Drawing.Point(13, 40);
            this.labelEdit2.Name = "labelEdit2";
            this.labelEdit2.Size = new System.Drawing.Size(98, 13);
            this.labelEdit2.TabIndex = 9;
            this.labelEdit2.Text = "Tipo Manifestação:";
            // 
            // labelEdit1
            // 
            this.labelEdit1.AutoSize = true;
            this.labelEdit1.Location = new System.Drawing.Point(13, 17);
            this.labelEdit1.Name = "labelEdit1";
            this.labelEdit1.Size = new System.Drawing.Size(67, 13);
            this.labelEdit1.TabIndex = 8;
            this.labelEdit1.Text = "Chave NF-e:";
            // 
            // axGroupBox1
            // 
            this.axGroupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.axGroupBox1.Location = new System.Drawing.Point(-2, 1);
            this.axGroupBox1.Name = "axGroupBox1";
            this.axGroupBox1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axGroupBox1.OcxState")));
            this.axGroupBox1.Size = new System.Drawing.Size(709, 120);
            this.axGroupBox1.TabIndex = 16;
            this.axGroupBox1.TabStop = false;
            // 
            // FormManifestacao
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(705, 118);
            this.Controls.Add(this.axCommandBars);
            this.Controls.Add(this.labelEdit4);
            this.Controls.Add(this.botaoCancelar);
            this.Controls.Add(this.botaoManifestar);
            this.Controls.Add(this.comboEvento);
            this.Controls.Add(this.textoJustificativa);
            this.Controls.Add(this.textoChaveNFe);
            this.Controls.Add(this.labelJustificar);
            this.Controls.Add(this.labelEdit2);
            this.Controls.Add(this.labelEdit1);
            this.Controls.Add(this.axGroupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormManifestacao";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Manifestação de Destinatário";
            ((System.ComponentModel.ISupportInitialize)(this.axCommandBars)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.botaoCancelar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.botaoManifestar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.axGroupBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
