using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MilleExtractor
{
    partial class FindPatient
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        private Label lbl_cognome;
        private Label lbl_nome;
        private TextBox txt_cognome;
        private TextBox txt_nome;
        private TextBox txt_codiceFiscale;
        private Label lbl_codiceFiscale;
        private Button btn_find;
        ListView lvwPazienti;
        private ColumnHeader cognome;
        private ColumnHeader Nome;
        ColumnHeader codice_fiscale;
        private Button button1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbl_cognome = new System.Windows.Forms.Label();
            this.lbl_nome = new System.Windows.Forms.Label();
            this.txt_cognome = new System.Windows.Forms.TextBox();
            this.txt_nome = new System.Windows.Forms.TextBox();
            this.txt_codiceFiscale = new System.Windows.Forms.TextBox();
            this.lbl_codiceFiscale = new System.Windows.Forms.Label();
            this.btn_find = new System.Windows.Forms.Button();
            this.lvwPazienti = new System.Windows.Forms.ListView();
            this.cognome = new System.Windows.Forms.ColumnHeader();
            this.Nome = new System.Windows.Forms.ColumnHeader();
            this.codice_fiscale = new System.Windows.Forms.ColumnHeader();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbl_cognome
            // 
            this.lbl_cognome.AutoSize = true;
            this.lbl_cognome.Location = new System.Drawing.Point(24, 23);
            this.lbl_cognome.Name = "lbl_cognome";
            this.lbl_cognome.Size = new System.Drawing.Size(52, 13);
            this.lbl_cognome.TabIndex = 0;
            this.lbl_cognome.Text = "Cognome";
            // 
            // lbl_nome
            // 
            this.lbl_nome.AutoSize = true;
            this.lbl_nome.Location = new System.Drawing.Point(341, 23);
            this.lbl_nome.Name = "lbl_nome";
            this.lbl_nome.Size = new System.Drawing.Size(35, 13);
            this.lbl_nome.TabIndex = 1;
            this.lbl_nome.Text = "Nome";
            // 
            // txt_cognome
            // 
            this.txt_cognome.Location = new System.Drawing.Point(82, 20);
            this.txt_cognome.Name = "txt_cognome";
            this.txt_cognome.Size = new System.Drawing.Size(219, 20);
            this.txt_cognome.TabIndex = 2;
            this.txt_cognome.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txt_cognome_KeyDown);
            // 
            // txt_nome
            // 
            this.txt_nome.Location = new System.Drawing.Point(382, 20);
            this.txt_nome.Name = "txt_nome";
            this.txt_nome.Size = new System.Drawing.Size(219, 20);
            this.txt_nome.TabIndex = 3;
            this.txt_nome.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txt_nome_KeyDown);
            // 
            // txt_codiceFiscale
            // 
            this.txt_codiceFiscale.Location = new System.Drawing.Point(82, 56);
            this.txt_codiceFiscale.MaxLength = 16;
            this.txt_codiceFiscale.Name = "txt_codiceFiscale";
            this.txt_codiceFiscale.Size = new System.Drawing.Size(219, 20);
            this.txt_codiceFiscale.TabIndex = 5;
            this.txt_codiceFiscale.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txt_codiceFiscale_KeyDown);
            // 
            // lbl_codiceFiscale
            // 
            this.lbl_codiceFiscale.AutoSize = true;
            this.lbl_codiceFiscale.Location = new System.Drawing.Point(24, 59);
            this.lbl_codiceFiscale.Name = "lbl_codiceFiscale";
            this.lbl_codiceFiscale.Size = new System.Drawing.Size(49, 13);
            this.lbl_codiceFiscale.TabIndex = 4;
            this.lbl_codiceFiscale.Text = "Codice F";
            // 
            // btn_find
            // 
            this.btn_find.Location = new System.Drawing.Point(493, 56);
            this.btn_find.Name = "btn_find";
            this.btn_find.Size = new System.Drawing.Size(108, 23);
            this.btn_find.TabIndex = 9;
            this.btn_find.Text = "Trova";
            this.btn_find.UseVisualStyleBackColor = true;
            this.btn_find.Click += new System.EventHandler(this.btn_find_Click);
            // 
            // lvwPazienti
            // 
            this.lvwPazienti.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lvwPazienti.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.cognome,
            this.Nome,
            this.codice_fiscale});
            this.lvwPazienti.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lvwPazienti.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lvwPazienti.FullRowSelect = true;
            this.lvwPazienti.GridLines = true;
            this.lvwPazienti.Location = new System.Drawing.Point(0, 94);
            this.lvwPazienti.MultiSelect = false;
            this.lvwPazienti.Name = "lvwPazienti";
            this.lvwPazienti.ShowItemToolTips = true;
            this.lvwPazienti.Size = new System.Drawing.Size(612, 198);
            this.lvwPazienti.TabIndex = 10;
            this.lvwPazienti.UseCompatibleStateImageBehavior = false;
            this.lvwPazienti.View = System.Windows.Forms.View.Details;
            this.lvwPazienti.SelectedIndexChanged += new System.EventHandler(this.lvwPazienti_SelectedIndexChanged);
            this.lvwPazienti.DoubleClick += new System.EventHandler(this.lvwPazienti_DoubleClick);
            // 
            // cognome
            // 
            this.cognome.Text = "Cognome";
            this.cognome.Width = 210;
            // 
            // Nome
            // 
            this.Nome.Text = "Nome";
            this.Nome.Width = 210;
            // 
            // codice_fiscale
            // 
            this.codice_fiscale.Text = "Codice Fiscale";
            this.codice_fiscale.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.codice_fiscale.Width = 160;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(382, 56);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(105, 23);
            this.button1.TabIndex = 11;
            this.button1.Text = "Annulla filtro";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // FindPatient
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(612, 292);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.lvwPazienti);
            this.Controls.Add(this.btn_find);
            this.Controls.Add(this.txt_codiceFiscale);
            this.Controls.Add(this.lbl_codiceFiscale);
            this.Controls.Add(this.txt_nome);
            this.Controls.Add(this.txt_cognome);
            this.Controls.Add(this.lbl_nome);
            this.Controls.Add(this.lbl_cognome);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FindPatient";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Cerca Paziente";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FindPatient_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
