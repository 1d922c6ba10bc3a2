namespace MigradorProcesoXml
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.panelPrincipal = new System.Windows.Forms.Panel();
            this.botonCrearDb = new System.Windows.Forms.Button();
            this.barraProgreso = new System.Windows.Forms.ProgressBar();
            this.mensaje = new System.Windows.Forms.Label();
            this.titulo = new System.Windows.Forms.Label();
            this.botonMigrar = new System.Windows.Forms.Button();
            this.listaProcedimientos = new System.Windows.Forms.ListBox();
            this.panelPrincipal.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelPrincipal
            // 
            this.panelPrincipal.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelPrincipal.Controls.Add(this.botonCrearDb);
            this.panelPrincipal.Controls.Add(this.barraProgreso);
            this.panelPrincipal.Controls.Add(this.mensaje);
            this.panelPrincipal.Controls.Add(this.titulo);
            this.panelPrincipal.Controls.Add(this.botonMigrar);
            this.panelPrincipal.Controls.Add(this.listaProcedimientos);
            this.panelPrincipal.Location = new System.Drawing.Point(15, 15);
            this.panelPrincipal.Name = "panelPrincipal";
            this.panelPrincipal.Size = new System.Drawing.Size(330, 340);
            this.panelPrincipal.TabIndex = 0;
            // 
            // botonCrearDb
            // 
            this.botonCrearDb.Location = new System.Drawing.Point(63, 265);
            this.botonCrearDb.Name = "botonCrearDb";
            this.botonCrearDb.Size = new System.Drawing.Size(202, 30);
            this.botonCrearDb.TabIndex = 5;
            this.botonCrearDb.Text = "Crear nueva Base de datos";
            this.botonCrearDb.UseVisualStyleBackColor = true;
            this.botonCrearDb.Click += new System.EventHandler(this.botonCrearDb_Click);
            // 
            // barraProgreso
            // 
            this.barraProgreso.Location = new System.Drawing.Point(3, 229);
            this.barraProgreso.Name = "barraProgreso";
            this.barraProgreso.Size = new System.Drawing.Size(321, 30);
            this.barraProgreso.TabIndex = 4;
            // 
            // mensaje
            // 
            this.mensaje.Location = new System.Drawing.Point(6, 189);
            this.mensaje.Name = "mensaje";
            this.mensaje.Size = new System.Drawing.Size(318, 37);
            this.mensaje.TabIndex = 3;
            this.mensaje.Text = "Haga click en el botón para migrar";
            this.mensaje.Visible = false;
            // 
            // titulo
            // 
            this.titulo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.titulo.AutoSize = true;
            this.titulo.Font = new System.Drawing.Font("Tahoma", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.titulo.Location = new System.Drawing.Point(40, 0);
            this.titulo.Name = "titulo";
            this.titulo.Size = new System.Drawing.Size(247, 25);
            this.titulo.TabIndex = 2;
            this.titulo.Text = "Migrador Proceso XML";
            // 
            // botonMigrar
            // 
            this.botonMigrar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.botonMigrar.Location = new System.Drawing.Point(104, 301);
            this.botonMigrar.Name = "botonMigrar";
            this.botonMigrar.Size = new System.Drawing.Size(123, 28);
            this.botonMigrar.TabIndex = 1;
            this.botonMigrar.Text = "Iniciar Migración";
            this.botonMigrar.UseVisualStyleBackColor = true;
            this.botonMigrar.Click += new System.EventHandler(this.botonMigrar_Click);
            // 
            // listaProcedimientos
            // 
            this.listaProcedimientos.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listaProcedimientos.FormattingEnabled = true;
            this.listaProcedimientos.ItemHeight = 15;
            this.listaProcedimientos.Location = new System.Drawing.Point(2, 37);
            this.listaProcedimientos.Name = "listaProcedimientos";
            this.listaProcedimientos.Size = new System.Drawing.Size(322, 139);
            this.listaProcedimientos.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(359, 367);
            this.Controls.Add(this.panelPrincipal);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Migrar Proceso Xml";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.panelPrincipal.ResumeLayout(false);
            this.panelPrincipal.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panelPrincipal;
        private System.Windows.Forms.ListBox listaProcedimientos;
        private System.Windows.Forms.Button botonMigrar;
        private System.Windows.Forms.Label titulo;
        private System.Windows.Forms.Label mensaje;
        private System.Windows.Forms.ProgressBar barraProgreso;
        private System.Windows.Forms.Button botonCrearDb;
    }
}
