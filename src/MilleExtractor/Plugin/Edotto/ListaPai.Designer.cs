namespace MilleExtractor.Plugin.Edotto
{
    partial class ListaPai
    {
        /// <summary>
        /// Variabile di progettazione necessaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ListaPai));
            this.dataGridViewPAI = new System.Windows.Forms.DataGridView();
            this.CodiceFiscale = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnCognome = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnNome = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataInizio = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.DataFine = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.panelIntestazione = new System.Windows.Forms.Panel();
            this.labelTitolo = new System.Windows.Forms.Label();
            this.checkBoxSoloPersonali = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPAI)).BeginInit();
            this.panelIntestazione.SuspendLayout();
            this.SuspendLayout();
            // 
            // dataGridViewPAI
            // 
            this.dataGridViewPAI.AllowUserToAddRows = false;
            this.dataGridViewPAI.AllowUserToDeleteRows = false;
            this.dataGridViewPAI.BackgroundColor = System.Drawing.SystemColors.ButtonHighlight;
            this.dataGridViewPAI.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewPAI.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.CodiceFiscale,
            this.ColumnId,
            this.ColumnCognome,
            this.ColumnNome,
            this.dataInizio,
            this.DataFine});
            this.dataGridViewPAI.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewPAI.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dataGridViewPAI.Location = new System.Drawing.Point(0, 39);
            this.dataGridViewPAI.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.dataGridViewPAI.Name = "dataGridViewPAI";
            this.dataGridViewPAI.ReadOnly = true;
            this.dataGridViewPAI.RowHeadersVisible = false;
            this.dataGridViewPAI.Size = new System.Drawing.Size(800, 411);
            this.dataGridViewPAI.TabIndex = 3;
            // 
            // CodiceFiscale
            // 
            this.CodiceFiscale.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.CodiceFiscale.DataPropertyName = "codiceFiscale";
            this.CodiceFiscale.HeaderText = "Codice Fiscale";
            this.CodiceFiscale.Name = "CodiceFiscale";
            this.CodiceFiscale.ReadOnly = true;
            this.CodiceFiscale.Width = 101;
            // 
            // ColumnId
            // 
            this.ColumnId.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ColumnId.DefaultCellStyle = dataGridViewCellStyle1;
            this.ColumnId.HeaderText = "PAI";
            this.ColumnId.Name = "ColumnId";
            this.ColumnId.ReadOnly = true;
            this.ColumnId.Width = 49;
            // 
            // ColumnCognome
            // 
            this.ColumnCognome.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ColumnCognome.DefaultCellStyle = dataGridViewCellStyle2;
            this.ColumnCognome.HeaderText = "Cognome";
            this.ColumnCognome.Name = "ColumnCognome";
            this.ColumnCognome.ReadOnly = true;
            // 
            // ColumnNome
            // 
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ColumnNome.DefaultCellStyle = dataGridViewCellStyle3;
            this.ColumnNome.HeaderText = "Nome";
            this.ColumnNome.Name = "ColumnNome";
            this.ColumnNome.ReadOnly = true;
            // 
            // dataInizio
            // 
            this.dataInizio.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.dataInizio.DataPropertyName = "dataInizioRiferimento";
            this.dataInizio.HeaderText = "Data Inizio";
            this.dataInizio.Name = "dataInizio";
            this.dataInizio.ReadOnly = true;
            this.dataInizio.Width = 82;
            // 
            // DataFine
            // 
            this.DataFine.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.DataFine.DataPropertyName = "dataFineRiferimento";
            this.DataFine.HeaderText = "Data Fine";
            this.DataFine.Name = "DataFine";
            this.DataFine.ReadOnly = true;
            this.DataFine.Width = 78;
            // 
            // panelIntestazione
            // 
            this.panelIntestazione.Controls.Add(this.labelTitolo);
            this.panelIntestazione.Controls.Add(this.checkBoxSoloPersonali);
            this.panelIntestazione.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelIntestazione.Location = new System.Drawing.Point(0, 0);
            this.panelIntestazione.Name = "panelIntestazione";
            this.panelIntestazione.Size = new System.Drawing.Size(800, 39);
            this.panelIntestazione.TabIndex = 4;
            // 
            // labelTitolo
            // 
            this.labelTitolo.AutoSize = true;
            this.labelTitolo.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitolo.Location = new System.Drawing.Point(3, 11);
            this.labelTitolo.Name = "labelTitolo";
            this.labelTitolo.Size = new System.Drawing.Size(198, 16);
            this.labelTitolo.TabIndex = 2;
            this.labelTitolo.Text = "Visualizzazione: PAI del distretto";
            // 
            // checkBoxSoloPersonali
            // 
            this.checkBoxSoloPersonali.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.checkBoxSoloPersonali.AutoSize = true;
            this.checkBoxSoloPersonali.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxSoloPersonali.Location = new System.Drawing.Point(508, 6);
            this.checkBoxSoloPersonali.Name = "checkBoxSoloPersonali";
            this.checkBoxSoloPersonali.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.checkBoxSoloPersonali.Size = new System.Drawing.Size(198, 24);
            this.checkBoxSoloPersonali.TabIndex = 1;
            this.checkBoxSoloPersonali.Text = "Visualizza solo PAI personali";
            this.checkBoxSoloPersonali.UseVisualStyleBackColor = true;
            this.checkBoxSoloPersonali.CheckedChanged += new System.EventHandler(this.checkBoxSoloPersonali_CheckedChanged);
            // 
            // ListaPai
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.dataGridViewPAI);
            this.Controls.Add(this.panelIntestazione);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ListaPai";
            this.Text = "Lista Piani Assistenziali";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPAI)).EndInit();
            this.panelIntestazione.ResumeLayout(false);
            this.panelIntestazione.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.DataGridView dataGridViewPAI;
        private System.Windows.Forms.DataGridViewTextBoxColumn CodiceFiscale;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnId;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnCognome;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnNome;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataInizio;
        private System.Windows.Forms.DataGridViewTextBoxColumn DataFine;
        private System.Windows.Forms.Panel panelIntestazione;
        private System.Windows.Forms.Label labelTitolo;
        private System.Windows.Forms.CheckBox checkBoxSoloPersonali;
    }
}
