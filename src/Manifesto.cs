/*
 * Exposes NF-e recipient manifestation through text commands parsed by Executar, and runs it
 * either through FormManifestacao or directly through Util. Public properties act as shared state:
 * Manifestar stores certificate, environment, key and download flag before the dialog or
 * DownloadXml read them, and the dialog writes the Res_* results back for Manifestar to return.
 * LicCNPJ must already be set, for example by an earlier "LicCNPJ:=" command, because sending,
 * recording and downloading all use it. Gravar records each event once per key in
 * Tabela_Manif_Notas, and DownloadXml saves the note under an XML\Recebidas folder next to the
 * database file.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Garlavel
{
    [ToolboxItem(false)]
    public class Manifesto : ExBase
    {
        /// <summary>
        /// Set only by Manifestar; while false, DownloadXml does nothing, so downloads stay off for
        /// any instance that never ran Manifestar.
        /// </summary>
        private bool DownloadXmlStatus;

        private System.ComponentModel.IContainer components = null;

        #region Inicialização

        public Manifesto()
            : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passed to EnviaManDest and consChNFe as given, and stored digits-only by Gravar.
        /// </summary>
        public string LicCNPJ { get; set; }

        public int Ambiente { get; set; }

        public int Evento { get; set; }

        public string Certificado { get; set; }

        public string Justiticativa { get; set; }

        public string ChaveNFe { get; set; }

        /// <summary>
        /// Filled by FormManifestacao during the dialog path and copied into Manifestar's return
        /// string afterwards.
        /// </summary>
        public int Res_cStat { get; set; }

        public string Res_msgResultado { get; set; }

        public string Res_msgDados { get; set; }

        public string Res_msgRetWS { get; set; }

        protected override void OnInitInterface()
        {
            // Theme files are resolved relative to the database file's folder.
            TemaUtil.BasePath = Path.GetDirectoryName(Config.DbArquivo);

            // The theme is applied only once per process; later instances reuse TemaUtil.Atual,
            // and null is passed because this component has no command bars.
            if (TemaUtil.Atual == null)
            {
                TemaUtil.SetTema(TemaUtil.Lista.Where(item => item.ID == Config.TemaAtual).FirstOrDefault(), null);
            }

            TemaUtil.UpdateControlsLayout(this);
        }

        protected override void OnInicializar()
        {
            base.OnInicializar();
            OnInitInterface();
        }

        #endregion

        #region InicializacaoDoControl
        /// <summary>
        /// Processa a requisição com os dados passados no método Executar.
        /// </summary>
        /// <param name="parametros"></param>
        /// <returns></returns>
        public string Executar(string parametros)
        {
            // Every call refreshes the manifestation data through DbManifestoWeb.Atualizar before
            // parsing, even when the command turns out to be empty; the using block releases the
            // connection afterwards.
            using (DbSql cBase = new DbSql(Config))
            {

                DbManifestoWeb cBaseWeb = new DbManifestoWeb(cBase);
                cBaseWeb.Atualizar();
            }


            string retorno = string.Empty;

            // Null is treated like an empty command: no branch matches and an empty string is
            // returned.
            if (parametros == null) { parametros = string.Empty; }

            string[] separadorParametros = null;

            // Checked before the ":" branch because ":=" also contains ":". The split keeps at
            // most two parts, so "LicCNPJ:=12.345.678/0001-90" sets LicCNPJ to everything after
            // the first ":=", and the key matches case-insensitively.
            if (parametros.Contains(":="))      // LicCNPJ:=CnpjEmpresa
            {
                separadorParametros = parametros.Split(new string[] { ":=" }, 2, StringSplitOptions.None);

                switch (separadorParametros[0].ToUpper())
                {
                    case "LICCNPJ": this.LicCNPJ = separadorParametros[1]; break;
                }

            }
            else if (parametros.Trim().ToUpper().EndsWith(".GET"))
            {
                separadorParametros = parametros.Split(new char[] { '.' });

            }
            else if (parametros.Contains(":"))      // Function:Parametros
            {
                // Splits once into command name and a comma list, e.g.
                // "Manifestar:2,1,texto,cert,chave,TRUE" gives six values. Commas inside the
                // justification or certificate must be sent as '#', which Manifestar turns back
                // into ','.
                separadorParametros = parametros.Split(new string[] { ":" }, 2, StringSplitOptions.None);
                string[] valoresSeparados = separadorParametros[1].Split(',');

                switch (separadorParametros[0].ToUpper())
                {

                    //  #Manifestar:Ambiente,Evento,Justificativa,Certificado,ChaveNFe,MostrarTela(TRUE/FALSE),DownloadXml(TRUE/FALSE)
                    case "MANIFESTAR":
                        // Six values mean no download flag, so downloadXml is false; otherwise the
                        // seventh value decides it, compared case-insensitively against "TRUE".
                        if (valoresSeparados.Length == 6)
                        {
                            retorno = this.Manifestar(Convert.ToInt32(valoresSeparados[0]),
                                                      Convert.ToInt32(valoresSeparados[1]),
                                                      valoresSeparados[2],
                                                      valoresSeparados[3],
                                                      valoresSeparados[4],
                                                      valoresSeparados[5].ToUpper() == "TRUE",
                                                      false);
                        }
                        else
                        {
                            retorno = this.Manifestar(Convert.ToInt32(valoresSeparados[0]),
                                                      Convert.ToInt32(valoresSeparados[1]),
                                                      valoresSeparados[2],
                                                      valoresSeparados[3],
                                                      valoresSeparados[4],
                                                      valoresSeparados[5].ToUpper() == "TRUE",
                                                      valoresSeparados[6].ToUpper() == "TRUE");

                        }
                        break;
                }

            }

            // Stays empty unless the Manifestar command ran.
            return retorno;
        }


        /// <summary>
        /// Grava Nota na Manifesto e Greva na tabela de Tabela_Manif_Notas.
        /// </summary>
        /// <param name="chNFe"></param>
        /// <param name="tpEvento"></param>
        public void Gravar(string chNFe, int tpEvento)
        {

            // Not wrapped in using; the connection is released by the explicit Dispose at the end.
            DbSql cBase = new DbSql(Config);

            //
            // INSERT Tabela_Manif_Notas
            //

            // 000 -> Confirmacao da Operacao
            // 001 -> Ciencia da Operacao
            // 002 -> Desconhecimento da Operacao
            // 003 -> Operacao Nao Realizada
            string sTipoEvento = "210200";
            // Maps combo index 0–3 to the event code; any other index keeps 210200 with an empty
            // description.
            string sDescEvento = "";

            if (tpEvento == 0)
            {

                sTipoEvento = "210200";
                sDescEvento = "Confirmacao da Operacao";

            }
            else if (tpEvento == 1)
            {

                sTipoEvento = "210210";
                sDescEvento = "Ciencia da Operacao";

            }
            else if (tpEvento == 2)
            {

                sTipoEvento = "210220";
                sDescEvento = "Desconhecimento da Operacao";

            }
            else if (tpEvento == 3)
            {

                sTipoEvento = "210240";
                sDescEvento = "Operacao nao Realizada";

            }


            // Looks for an existing row for this key and event so each pair is inserted at most
            // once; if the query fails, Sucesso is false and nothing is inserted.
            string sSql = "SELECT 1 FROM Tabela_Manif_Notas WHERE chNFe = " + cBase.Con_Texto(chNFe) + " AND tpEvento = " + cBase.Con_Texto(sTipoEvento);


            using (ItemResult<DataTable> cDadosDb = cBase.FillResult(sSql, null))
            {
                if (cDadosDb.Sucesso && cDadosDb.Dados.Rows.Count == 0)
                {
                    // Stores only the digits of the CNPJ, e.g. "12.345.678/0001-90" becomes
                    // "12345678000190".
                    string sLic_CNPJ = StringUtil.SomenteNumeros(LicCNPJ);

                    sSql = "INSERT INTO Tabela_Manif_Notas (TipoNota, NSU, chNFe, CNPJ, tpNF, cSitNFe, cSitConf, dhEvento, tpEvento, descEvento, Unidade_Negocio) VALUES (";
                    sSql += cBase.Con_Texto("[PROCEV]") + ", ";
                    // The NSU comes from proximoNSU on the same connection, one above the current
                    // maximum.
                    sSql += cBase.Con_Texto(this.proximoNSU(cBase)) + ", ";
                    sSql += cBase.Con_Texto(chNFe) + ", ";
                    sSql += cBase.Con_Texto(sLic_CNPJ) + ", ";
                    sSql += "0, ";
                    sSql += "1, ";
                    sSql += "0, ";
                    // Only the date is stored, with no time of day.
                    sSql += cBase.Con_Texto(DateTime.Today.ToString("yyyy-MM-dd")) + ", ";
                    sSql += cBase.Con_Texto(sTipoEvento) + ", ";
                    sSql += cBase.Con_Texto(sDescEvento) + ", ";
                    sSql += cBase.IdUnidadeAtual + ")"; // Unidade de Negócio

                    cBase.ExecuteNonQuery(sSql);
                }

            }

            cBase.Dispose();
        }

        private string proximoNSU(DbSql cBase)
        {

            // Only NSU values up to six characters take part; Con_Val converts the column for
            // arithmetic. If the largest such NSU is 41, "42" is returned.
            string sSql = "SELECT MAX(" + cBase.Con_Val("NSU") + ") + 1 as Total  From Tabela_Manif_Notas Where len(NSU) <= 6";

            object resultado = cBase.ExecuteScalar(sSql);

            // An empty table or no matching row gives NULL from MAX, so numbering starts at "1".
            if (resultado == null || resultado == DBNull.Value || resultado.ToString() == "")
            {

                resultado = "1";

            }

            return resultado.ToString();

        }


        /// <summary>
        /// Manifestar: Ambiente(1-Produção 2-Homologação), Evento, Justificativa, Certificado, ChaveNFE, MostrarTela(TRUE ou FALSE)
        /// </summary>
        public string Manifestar(int ambiente, int evento, string justificativa, string certificado, string chaveNFe, bool mostrarTela, bool downloadXml)
        {

            Util util = new Util();

            string sDados = null;
            string sRetWS = null;
            int cStat = 0;
            string sMsg = null;
            string sDhResp = null;
            string sProt = null;
            string sId = null;

            // '#' stands in for ',' because Executar splits its arguments on commas.
            certificado = certificado.Replace("#", ",");
            justificativa = justificativa.Replace("#", ",");

            // Stored on the instance so the dialog and DownloadXml read the same values.
            this.Certificado = certificado;
            this.Justiticativa = justificativa;
            this.Ambiente = ambiente;
            this.ChaveNFe = chaveNFe;
            this.DownloadXmlStatus = downloadXml;

            string sRetorno = null;

            if (mostrarTela)
            {

                using (FormManifestacao formManifesto = new FormManifestacao(this))
                {

                    // A dialog closed with OK is still checked against Res_cStat; Cancel or
                    // closing the window gives "Erro".
                    if (formManifesto.ShowDialog() == DialogResult.OK)
                    {
                        if (this.Res_cStat == 135)
                        {
                            sRetorno = "Sucesso";
                        }
                        else if (this.Res_cStat == 136)
                        {
                            sRetorno = "Sucesso";
                        }
                        else if (this.Res_cStat == 573)
                        {
                            sRetorno = "Sucesso";
                        }
                        else
                        {
                            sRetorno = "Erro";
                        }
                    }
                    else
                    {

                        sRetorno = "Erro";

                    }

                }

                // Copies the dialog's results so both paths build the same return string.
                cStat = Res_cStat;
                sMsg = Res_msgResultado;
                sDados = Res_msgDados;
                sRetWS = Res_msgRetWS;


            }
            else
            {

                // The ref argument may be replaced with the resolved certificate name used for
                // sending.
                cStat = util.PegaNomeCertificado(ref certificado, out sMsg);

                // A 5404 status is retried with an empty name and a cleared message, and the
                // retry's status replaces the first.
                if (cStat == 5404)  // Cerificado Nullo
                {
                    // Forçar execução do formulário
                    certificado = "";
                    sMsg = "";
                    cStat = util.PegaNomeCertificado(ref certificado, out sMsg);
                }

                // Any other certificate status gives "Erro" with that status and message in the
                // returned string.
                if (cStat == 5401 || cStat == 5402)
                {
                    util.EnviaManDest("AN",
                                       ambiente,       // ambiente: 1-produção 2-homologação
                                       certificado,    // Caminho/Nome do Certificado Digital ou Thumbprint do Certificado
                                       "1.00",         // Versão do XML
                                       out sDados,     // Dados de retornoo contido no Bloco string 
                                       out sRetWS,     // Resposta -> cStat + xMotivo
                                       out cStat,      // cStat
                                       out sMsg,       // Dados de retorno
                                       chaveNFe,       // Chave Nota para Evento
                                       LicCNPJ,        // CNPJ da Empresa atual (Verificação Tributo)
                                       sProt,          // Numero do Protocolo de Autorização
                                       evento,         // Id do Evento:   0-Confirmação  1-Ciência  2-Desconhecimento  3-Operação não Realizada
                                       justificativa,  // Campo de Texto Informativo do Evento [Texto a partir de 15 até 1000 Caracteres]
                                       out sDhResp,    // Data e Hora da Resposta
                                       out sId,        // Id do Evento
                                       "", "", "", "");

                    // Statuses 135, 136 and 573 all count as success here.
                    if (cStat == 135)
                    {
                        sRetorno = "Sucesso";
                    }
                    else if (cStat == 136)
                    {
                        sRetorno = "Sucesso";
                    }
                    else if (cStat == 573)
                    {
                        sRetorno = "Sucesso";
                    }
                    else
                    {
                        sRetorno = "Erro";
                    }


                }
                else
                {

                    sRetorno = "Erro";

                }

                // Every success status reaches DownloadXml, which still returns at once unless
                // downloadXml was TRUE.
                if (sRetorno == "Sucesso")
                {

                    // Descarregar XML
                    this.DownloadXml();

                }

            }

            // Pipe-separated result, e.g. "Sucesso|135|message|response"; null fields become empty
            // text.
            return String.Format("{0}|{1}|{2}|{3}", sRetorno, cStat, sMsg, sRetWS);

        }

        /// <summary>
        /// Fazer Download do XML
        /// </summary>
        internal void DownloadXml()
        {

            // Gate set by Manifestar from the caller's download flag.
            if (!DownloadXmlStatus) { return; }

            string sFile = this.ChaveNFe + "-NFe.XML";

            // The file ends up as <database folder>\XML\Recebidas\<ChaveNFe>-NFe.XML, creating the
            // folder if needed.
            string sDir = new FileInfo(new DbSql(Config).DbArquivo).DirectoryName;

            sDir = Path.Combine(sDir, "XML");

            sDir = Path.Combine(sDir, "Recebidas");

            if (!System.IO.Directory.Exists(sDir))
            {

                System.IO.Directory.CreateDirectory(sDir);

            }

            sDir = Path.Combine(sDir, sFile);

            // The user is asked every time, including on the path without the dialog.
            if (MessageBox.Show("Você gostaria de fazer o Download desta Nota?",
                                "Garlavel NF-e",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {

                // An existing file is reported as downloaded without contacting the service again.
                if (System.IO.File.Exists(sDir))
                {

                    MessageBox.Show("O download da NF-e " + this.ChaveNFe + " foi realizado com sucesso.", "Garlavel NF-e", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                }
                else
                {

                    string sRetWS = null;
                    string sMsg = null;
                    int cStat = 0;
                    string sDados = null;

                    string sDhResp = null;
                    string sProt = null;
                    string sDhRecbto = null;

                    Util util = new Util();

                    // consChNFe returns the note XML, and the out values report the query status.
                    string xml = util.consChNFe(
                       "AN",
                        this.Ambiente, // ambiente: 1-produção 2-homologação
                        this.Certificado,// Caminho/Nome do Certificado Digital
                        "1.00", //Versão do XML
                        out sDados, // Dados de retornoo contido no Bloco string 
                        out sRetWS, // Resposta -> cStat + xMotivo
                        out cStat, // cStat
                        out sMsg, // Dados de retorno
                        this.LicCNPJ, // CNPJ da Empresa atual
                        this.ChaveNFe, // Chave Nota
                        out sDhResp,
                        out sDhRecbto,
                        out sProt,
                        "", "", "", "");

                    try
                    {

                        // The XML is written only for status 138; any other status ends without a
                        // message.
                        if (cStat == 138)
                        {

                            // Overwrites any file of that name; write errors are caught below and
                            // shown instead of propagating.
                            File.WriteAllText(sDir, xml);
                            MessageBox.Show("O download da NF-e " + this.ChaveNFe + " foi realizado com sucesso.", "Garlavel NF-e", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                        }

                    }
                    catch (Exception ex)
                    {

                        MessageBox.Show("Ocorreu o erro [" + ex.Message + "] ao fazer download do xml da NF-e " + this.ChaveNFe,
                                        "Garlavel NF-e",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);

                    }
                }

            }

        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "Manifesto";
            this.ResumeLayout(false);
        }

    }
}
