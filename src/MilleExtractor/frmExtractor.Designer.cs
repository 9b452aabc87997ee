namespace MilleExtractor
{
    partial class frmExtractor
    {
        /// <summary>
        /// Variabile di progettazione necessaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // Controlli usati dai plug-in (pubblici).
        public System.Windows.Forms.DataGridView dgvExtractedData;
        public System.Windows.Forms.BindingSource source;
        public System.Windows.Forms.ImageList imageList1;
        public System.Windows.Forms.DateTimePicker dpDataDa;
        public System.Windows.Forms.DateTimePicker dpDataA;
        public System.Windows.Forms.Label lblDataDa;
        public System.Windows.Forms.Label lblDataA;
        public System.Windows.Forms.Label lblVaccino;
        public System.Windows.Forms.Label lblTotali;
        public System.Windows.Forms.Label lblPaz;
        public System.Windows.Forms.CheckBox chkZoster;
        public System.Windows.Forms.CheckBox chkCovid;
        public System.Windows.Forms.CheckBox chkInfluenza;
        public System.Windows.Forms.CheckBox chkPneumo;
        public System.Windows.Forms.CheckBox chkRSV;
        public System.Windows.Forms.CheckBox chkEstrai;
        public System.Windows.Forms.CheckBox chkFiltroCustom1;
        public System.Windows.Forms.CheckBox chkFiltroCustom2;
        public System.Windows.Forms.GroupBox grpFiltriCustom;
        public System.Windows.Forms.GroupBox groupBox2;
        public System.Windows.Forms.Panel pnlVaccini;
        public System.Windows.Forms.Panel panelFiltri;
        public System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        public System.Windows.Forms.Button btnEstrai;
        public System.Windows.Forms.Button btnSend;
        public System.Windows.Forms.Button btnStampa;
        public System.Windows.Forms.RadioButton radioButton1;
        public System.Windows.Forms.RadioButton radioButton2;
        public System.Windows.Forms.RadioButton radioButton3;
        public System.Windows.Forms.ContextMenuStrip mnuGridRow;
        // Controlli interni del form.
        private System.Windows.Forms.Button btnPaziente;
        private System.Windows.Forms.Panel pnlPulsanti;

        /// <summary>
        /// Rilasciare le risorse in uso.
        /// </summary>
        /// <param name="disposing">ha valore true se le risorse gestite devono essere eliminate; false in caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Codice generato da Progettazione Windows Form

        /// <summary>
        /// Metodo necessario per il supporto della finestra di progettazione. Non modificare
        /// il contenuto del metodo con l'editor di codice.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.dgvExtractedData = new System.Windows.Forms.DataGridView();
            this.source = new System.Windows.Forms.BindingSource(this.components);
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.mnuGridRow = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.panelFiltri = new System.Windows.Forms.Panel();
            this.lblDataDa = new System.Windows.Forms.Label();
            this.dpDataDa = new System.Windows.Forms.DateTimePicker();
            this.lblDataA = new System.Windows.Forms.Label();
            this.dpDataA = new System.Windows.Forms.DateTimePicker();
            this.pnlVaccini = new System.Windows.Forms.Panel();
            this.lblVaccino = new System.Windows.Forms.Label();
            this.chkInfluenza = new System.Windows.Forms.CheckBox();
            this.chkPneumo = new System.Windows.Forms.CheckBox();
            this.chkCovid = new System.Windows.Forms.CheckBox();
            this.chkZoster = new System.Windows.Forms.CheckBox();
            this.chkRSV = new System.Windows.Forms.CheckBox();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.chkEstrai = new System.Windows.Forms.CheckBox();
            this.lblPaz = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.btnPaziente = new System.Windows.Forms.Button();
            this.radioButton3 = new System.Windows.Forms.RadioButton();
            this.grpFiltriCustom = new System.Windows.Forms.GroupBox();
            this.chkFiltroCustom1 = new System.Windows.Forms.CheckBox();
            this.chkFiltroCustom2 = new System.Windows.Forms.CheckBox();
            this.pnlPulsanti = new System.Windows.Forms.Panel();
            this.lblTotali = new System.Windows.Forms.Label();
            this.btnEstrai = new System.Windows.Forms.Button();
            this.btnSend = new System.Windows.Forms.Button();
            this.btnStampa = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dgvExtractedData)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.source)).BeginInit();
            this.panelFiltri.SuspendLayout();
            this.pnlVaccini.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.grpFiltriCustom.SuspendLayout();
            this.pnlPulsanti.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            // 17 immagini segnaposto (16x16 trasparenti): i plug-in usano gli indici 0-16.
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            for (int i = 0; i < 17; i++)
                this.imageList1.Images.Add(new System.Drawing.Bitmap(16, 16));
            // 
            // mnuGridRow
            // 
            this.mnuGridRow.Name = "mnuGridRow";
            this.mnuGridRow.Size = new System.Drawing.Size(61, 4);
            // 
            // dgvExtractedData
            // 
            this.dgvExtractedData.AllowUserToAddRows = false;
            this.dgvExtractedData.AllowUserToDeleteRows = false;
            // Le colonne le aggiungono i plug-in.
            this.dgvExtractedData.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dgvExtractedData.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvExtractedData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvExtractedData.Location = new System.Drawing.Point(0, 130);
            this.dgvExtractedData.Name = "dgvExtractedData";
            this.dgvExtractedData.RowHeadersWidth = 24;
            this.dgvExtractedData.Size = new System.Drawing.Size(1280, 550);
            this.dgvExtractedData.TabIndex = 0;
            this.dgvExtractedData.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvExtractedData_CellClick);
            this.dgvExtractedData.CellMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.dgvExtractedData_CellMouseClick);
            // 
            // panelFiltri
            // 
            this.panelFiltri.Controls.Add(this.lblDataDa);
            this.panelFiltri.Controls.Add(this.dpDataDa);
            this.panelFiltri.Controls.Add(this.lblDataA);
            this.panelFiltri.Controls.Add(this.dpDataA);
            this.panelFiltri.Controls.Add(this.pnlVaccini);
            this.panelFiltri.Controls.Add(this.flowLayoutPanel1);
            this.panelFiltri.Controls.Add(this.groupBox2);
            this.panelFiltri.Controls.Add(this.grpFiltriCustom);
            this.panelFiltri.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelFiltri.Location = new System.Drawing.Point(0, 0);
            this.panelFiltri.Name = "panelFiltri";
            this.panelFiltri.Size = new System.Drawing.Size(1280, 130);
            this.panelFiltri.TabIndex = 1;
            // 
            // lblDataDa
            // 
            this.lblDataDa.AutoSize = true;
            this.lblDataDa.Location = new System.Drawing.Point(8, 12);
            this.lblDataDa.Name = "lblDataDa";
            this.lblDataDa.Size = new System.Drawing.Size(26, 13);
            this.lblDataDa.TabIndex = 0;
            this.lblDataDa.Text = "Dal:";
            // 
            // dpDataDa
            // 
            this.dpDataDa.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dpDataDa.Location = new System.Drawing.Point(40, 8);
            this.dpDataDa.Name = "dpDataDa";
            this.dpDataDa.Size = new System.Drawing.Size(100, 20);
            this.dpDataDa.TabIndex = 1;
            // 
            // lblDataA
            // 
            this.lblDataA.AutoSize = true;
            this.lblDataA.Location = new System.Drawing.Point(150, 12);
            this.lblDataA.Name = "lblDataA";
            this.lblDataA.Size = new System.Drawing.Size(19, 13);
            this.lblDataA.TabIndex = 2;
            this.lblDataA.Text = "Al:";
            // 
            // dpDataA
            // 
            this.dpDataA.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dpDataA.Location = new System.Drawing.Point(175, 8);
            this.dpDataA.Name = "dpDataA";
            this.dpDataA.Size = new System.Drawing.Size(100, 20);
            this.dpDataA.TabIndex = 3;
            // 
            // pnlVaccini
            // 
            // Etichetta e vaccini; un plug-in vi aggiunge i propri RadioButton da x=66.
            this.pnlVaccini.Controls.Add(this.lblVaccino);
            this.pnlVaccini.Controls.Add(this.chkInfluenza);
            this.pnlVaccini.Controls.Add(this.chkPneumo);
            this.pnlVaccini.Controls.Add(this.chkCovid);
            this.pnlVaccini.Controls.Add(this.chkZoster);
            this.pnlVaccini.Controls.Add(this.chkRSV);
            this.pnlVaccini.Location = new System.Drawing.Point(290, 2);
            this.pnlVaccini.Name = "pnlVaccini";
            this.pnlVaccini.Size = new System.Drawing.Size(450, 30);
            this.pnlVaccini.TabIndex = 4;
            // 
            // lblVaccino
            // 
            this.lblVaccino.AutoSize = true;
            this.lblVaccino.Location = new System.Drawing.Point(4, 9);
            this.lblVaccino.Name = "lblVaccino";
            this.lblVaccino.Size = new System.Drawing.Size(47, 13);
            this.lblVaccino.TabIndex = 0;
            this.lblVaccino.Text = "Vaccino:";
            // 
            // chkInfluenza
            // 
            this.chkInfluenza.AutoSize = true;
            this.chkInfluenza.Checked = true;
            this.chkInfluenza.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkInfluenza.Location = new System.Drawing.Point(66, 7);
            this.chkInfluenza.Name = "chkInfluenza";
            this.chkInfluenza.Size = new System.Drawing.Size(70, 17);
            this.chkInfluenza.TabIndex = 1;
            this.chkInfluenza.Text = "Influenza";
            this.chkInfluenza.UseVisualStyleBackColor = true;
            // 
            // chkPneumo
            // 
            this.chkPneumo.AutoSize = true;
            this.chkPneumo.Checked = true;
            this.chkPneumo.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkPneumo.Location = new System.Drawing.Point(145, 7);
            this.chkPneumo.Name = "chkPneumo";
            this.chkPneumo.Size = new System.Drawing.Size(90, 17);
            this.chkPneumo.TabIndex = 2;
            this.chkPneumo.Text = "Pneumococco";
            this.chkPneumo.UseVisualStyleBackColor = true;
            // 
            // chkCovid
            // 
            this.chkCovid.AutoSize = true;
            this.chkCovid.Checked = true;
            this.chkCovid.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkCovid.Location = new System.Drawing.Point(245, 7);
            this.chkCovid.Name = "chkCovid";
            this.chkCovid.Size = new System.Drawing.Size(68, 17);
            this.chkCovid.TabIndex = 3;
            this.chkCovid.Text = "Covid-19";
            this.chkCovid.UseVisualStyleBackColor = true;
            // 
            // chkZoster
            // 
            this.chkZoster.AutoSize = true;
            this.chkZoster.Checked = true;
            this.chkZoster.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkZoster.Location = new System.Drawing.Point(322, 7);
            this.chkZoster.Name = "chkZoster";
            this.chkZoster.Size = new System.Drawing.Size(56, 17);
            this.chkZoster.TabIndex = 4;
            this.chkZoster.Text = "Zoster";
            this.chkZoster.UseVisualStyleBackColor = true;
            // 
            // chkRSV
            // 
            this.chkRSV.AutoSize = true;
            this.chkRSV.Checked = true;
            this.chkRSV.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkRSV.Location = new System.Drawing.Point(388, 7);
            this.chkRSV.Name = "chkRSV";
            this.chkRSV.Size = new System.Drawing.Size(48, 17);
            this.chkRSV.TabIndex = 5;
            this.chkRSV.Text = "RSV";
            this.chkRSV.UseVisualStyleBackColor = true;
            this.chkRSV.Visible = false;
            // 
            // flowLayoutPanel1
            // 
            // Opzioni di lettura e paziente corrente.
            this.flowLayoutPanel1.Controls.Add(this.chkEstrai);
            this.flowLayoutPanel1.Controls.Add(this.lblPaz);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(750, 4);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(390, 26);
            this.flowLayoutPanel1.TabIndex = 5;
            this.flowLayoutPanel1.WrapContents = false;
            // 
            // chkEstrai
            // 
            this.chkEstrai.AutoSize = true;
            this.chkEstrai.Location = new System.Drawing.Point(3, 3);
            this.chkEstrai.Name = "chkEstrai";
            this.chkEstrai.Size = new System.Drawing.Size(105, 17);
            this.chkEstrai.TabIndex = 0;
            this.chkEstrai.Text = "Leggi da online";
            this.chkEstrai.UseVisualStyleBackColor = true;
            // 
            // lblPaz
            // 
            this.lblPaz.AutoSize = true;
            this.lblPaz.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblPaz.Location = new System.Drawing.Point(114, 5);
            this.lblPaz.Margin = new System.Windows.Forms.Padding(3, 5, 3, 0);
            this.lblPaz.Name = "lblPaz";
            this.lblPaz.Size = new System.Drawing.Size(0, 13);
            this.lblPaz.TabIndex = 1;
            // 
            // groupBox2
            // 
            // Scelta dei pazienti; un plug-in vi aggiunge un FlowLayoutPanel a (4,60).
            this.groupBox2.Controls.Add(this.radioButton1);
            this.groupBox2.Controls.Add(this.radioButton2);
            this.groupBox2.Controls.Add(this.btnPaziente);
            this.groupBox2.Controls.Add(this.radioButton3);
            this.groupBox2.Location = new System.Drawing.Point(8, 36);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(600, 88);
            this.groupBox2.TabIndex = 6;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Selezione";
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Checked = true;
            this.radioButton1.Location = new System.Drawing.Point(10, 20);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(97, 17);
            this.radioButton1.TabIndex = 0;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "Tutti i pazienti";
            this.radioButton1.UseVisualStyleBackColor = true;
            this.radioButton1.CheckedChanged += new System.EventHandler(this.radioButton1_CheckedChanged);
            // 
            // radioButton2
            // 
            this.radioButton2.AutoEllipsis = true;
            this.radioButton2.Location = new System.Drawing.Point(130, 18);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(250, 20);
            this.radioButton2.TabIndex = 1;
            this.radioButton2.Text = "Singolo paziente";
            this.radioButton2.UseVisualStyleBackColor = true;
            this.radioButton2.Click += new System.EventHandler(this.radioButton2_Click);
            // 
            // btnPaziente
            // 
            this.btnPaziente.Location = new System.Drawing.Point(384, 16);
            this.btnPaziente.Name = "btnPaziente";
            this.btnPaziente.Size = new System.Drawing.Size(30, 23);
            this.btnPaziente.TabIndex = 2;
            this.btnPaziente.Text = "...";
            this.btnPaziente.UseVisualStyleBackColor = true;
            this.btnPaziente.Click += new System.EventHandler(this.btnPaziente_Click);
            // 
            // radioButton3
            // 
            this.radioButton3.AutoSize = true;
            this.radioButton3.Location = new System.Drawing.Point(430, 20);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.Size = new System.Drawing.Size(85, 17);
            this.radioButton3.TabIndex = 3;
            this.radioButton3.Text = "radioButton3";
            this.radioButton3.UseVisualStyleBackColor = true;
            this.radioButton3.Visible = false;
            // 
            // grpFiltriCustom
            // 
            this.grpFiltriCustom.Controls.Add(this.chkFiltroCustom1);
            this.grpFiltriCustom.Controls.Add(this.chkFiltroCustom2);
            this.grpFiltriCustom.Location = new System.Drawing.Point(620, 36);
            this.grpFiltriCustom.Name = "grpFiltriCustom";
            this.grpFiltriCustom.Size = new System.Drawing.Size(280, 50);
            this.grpFiltriCustom.TabIndex = 7;
            this.grpFiltriCustom.TabStop = false;
            this.grpFiltriCustom.Text = "Filtri";
            this.grpFiltriCustom.Visible = false;
            // 
            // chkFiltroCustom1
            // 
            this.chkFiltroCustom1.AutoSize = true;
            this.chkFiltroCustom1.Location = new System.Drawing.Point(10, 20);
            this.chkFiltroCustom1.Name = "chkFiltroCustom1";
            this.chkFiltroCustom1.Size = new System.Drawing.Size(120, 17);
            this.chkFiltroCustom1.TabIndex = 0;
            this.chkFiltroCustom1.Text = "Filtro 1";
            this.chkFiltroCustom1.UseVisualStyleBackColor = true;
            // 
            // chkFiltroCustom2
            // 
            this.chkFiltroCustom2.AutoSize = true;
            this.chkFiltroCustom2.Location = new System.Drawing.Point(145, 20);
            this.chkFiltroCustom2.Name = "chkFiltroCustom2";
            this.chkFiltroCustom2.Size = new System.Drawing.Size(120, 17);
            this.chkFiltroCustom2.TabIndex = 1;
            this.chkFiltroCustom2.Text = "Filtro 2";
            this.chkFiltroCustom2.UseVisualStyleBackColor = true;
            // 
            // pnlPulsanti
            // 
            this.pnlPulsanti.Controls.Add(this.lblTotali);
            this.pnlPulsanti.Controls.Add(this.btnEstrai);
            this.pnlPulsanti.Controls.Add(this.btnSend);
            this.pnlPulsanti.Controls.Add(this.btnStampa);
            this.pnlPulsanti.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlPulsanti.Location = new System.Drawing.Point(0, 680);
            this.pnlPulsanti.Name = "pnlPulsanti";
            this.pnlPulsanti.Size = new System.Drawing.Size(1280, 40);
            this.pnlPulsanti.TabIndex = 2;
            // 
            // lblTotali
            // 
            this.lblTotali.AutoSize = true;
            this.lblTotali.Location = new System.Drawing.Point(8, 14);
            this.lblTotali.Name = "lblTotali";
            this.lblTotali.Size = new System.Drawing.Size(40, 13);
            this.lblTotali.TabIndex = 0;
            this.lblTotali.Text = "Totale:";
            // 
            // btnEstrai
            // 
            this.btnEstrai.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEstrai.Location = new System.Drawing.Point(1004, 6);
            this.btnEstrai.Name = "btnEstrai";
            this.btnEstrai.Size = new System.Drawing.Size(85, 28);
            this.btnEstrai.TabIndex = 1;
            this.btnEstrai.Text = "Estrai";
            this.btnEstrai.UseVisualStyleBackColor = true;
            this.btnEstrai.Click += new System.EventHandler(this.btnEstrai_Click);
            // 
            // btnSend
            // 
            this.btnSend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSend.Enabled = false;
            this.btnSend.Location = new System.Drawing.Point(1095, 6);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(85, 28);
            this.btnSend.TabIndex = 2;
            this.btnSend.Text = "Invia";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnStampa
            // 
            this.btnStampa.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStampa.Enabled = false;
            this.btnStampa.Location = new System.Drawing.Point(1186, 6);
            this.btnStampa.Name = "btnStampa";
            this.btnStampa.Size = new System.Drawing.Size(85, 28);
            this.btnStampa.TabIndex = 3;
            this.btnStampa.Text = "Stampa";
            this.btnStampa.UseVisualStyleBackColor = true;
            this.btnStampa.Click += new System.EventHandler(this.btnStampa_Click);
            // 
            // frmExtractor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1280, 720);
            // La griglia (Fill) va aggiunta per prima: viene disposta per ultima.
            this.Controls.Add(this.dgvExtractedData);
            this.Controls.Add(this.pnlPulsanti);
            this.Controls.Add(this.panelFiltri);
            this.MinimumSize = new System.Drawing.Size(800, 400);
            this.Name = "frmExtractor";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MilleExtractor";
            ((System.ComponentModel.ISupportInitialize)(this.dgvExtractedData)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.source)).EndInit();
            this.panelFiltri.ResumeLayout(false);
            this.panelFiltri.PerformLayout();
            this.pnlVaccini.ResumeLayout(false);
            this.pnlVaccini.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.grpFiltriCustom.ResumeLayout(false);
            this.grpFiltriCustom.PerformLayout();
            this.pnlPulsanti.ResumeLayout(false);
            this.pnlPulsanti.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
