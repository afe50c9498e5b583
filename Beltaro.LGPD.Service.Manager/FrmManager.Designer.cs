namespace Beltaro.LGPD.Service.Manager
{
    partial class FrmManager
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
            this.grpConexao = new System.Windows.Forms.GroupBox();
            this.lblServidor = new System.Windows.Forms.Label();
            this.cmbServidor = new System.Windows.Forms.ComboBox();
            this.chkAutenticacaoWindows = new System.Windows.Forms.CheckBox();
            this.lblUsuario = new System.Windows.Forms.Label();
            this.txtUsuario = new System.Windows.Forms.TextBox();
            this.lblSenha = new System.Windows.Forms.Label();
            this.txtSenha = new System.Windows.Forms.TextBox();
            this.lblBanco = new System.Windows.Forms.Label();
            this.cmbBanco = new System.Windows.Forms.ComboBox();
            this.btnListarBancos = new System.Windows.Forms.Button();
            this.btnSalvar = new System.Windows.Forms.Button();
            this.grpServico = new System.Windows.Forms.GroupBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblStatusServico = new System.Windows.Forms.Label();
            this.btnInstalar = new System.Windows.Forms.Button();
            this.btnDesinstalar = new System.Windows.Forms.Button();
            this.btnIniciar = new System.Windows.Forms.Button();
            this.btnParar = new System.Windows.Forms.Button();
            this.grpConexao.SuspendLayout();
            this.grpServico.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpConexao
            // 
            this.grpConexao.Controls.Add(this.lblServidor);
            this.grpConexao.Controls.Add(this.cmbServidor);
            this.grpConexao.Controls.Add(this.chkAutenticacaoWindows);
            this.grpConexao.Controls.Add(this.lblUsuario);
            this.grpConexao.Controls.Add(this.txtUsuario);
            this.grpConexao.Controls.Add(this.lblSenha);
            this.grpConexao.Controls.Add(this.txtSenha);
            this.grpConexao.Controls.Add(this.lblBanco);
            this.grpConexao.Controls.Add(this.cmbBanco);
            this.grpConexao.Controls.Add(this.btnListarBancos);
            this.grpConexao.Controls.Add(this.btnSalvar);
            this.grpConexao.Location = new System.Drawing.Point(12, 12);
            this.grpConexao.Name = "grpConexao";
            this.grpConexao.Size = new System.Drawing.Size(420, 215);
            this.grpConexao.TabIndex = 0;
            this.grpConexao.TabStop = false;
            this.grpConexao.Text = "Banco de dados";
            // 
            // lblServidor
            // 
            this.lblServidor.AutoSize = true;
            this.lblServidor.Location = new System.Drawing.Point(10, 25);
            this.lblServidor.Name = "lblServidor";
            this.lblServidor.Text = "Servidor:";
            // 
            // cmbServidor
            // 
            this.cmbServidor.Location = new System.Drawing.Point(120, 22);
            this.cmbServidor.Name = "cmbServidor";
            this.cmbServidor.Size = new System.Drawing.Size(285, 21);
            this.cmbServidor.TabIndex = 1;
            // 
            // chkAutenticacaoWindows
            // 
            this.chkAutenticacaoWindows.AutoSize = true;
            this.chkAutenticacaoWindows.Location = new System.Drawing.Point(120, 52);
            this.chkAutenticacaoWindows.Name = "chkAutenticacaoWindows";
            this.chkAutenticacaoWindows.TabIndex = 2;
            this.chkAutenticacaoWindows.Text = "Autenticação do Windows";
            // 
            // lblUsuario
            // 
            this.lblUsuario.AutoSize = true;
            this.lblUsuario.Location = new System.Drawing.Point(10, 83);
            this.lblUsuario.Name = "lblUsuario";
            this.lblUsuario.Text = "Usuário:";
            // 
            // txtUsuario
            // 
            this.txtUsuario.Location = new System.Drawing.Point(120, 80);
            this.txtUsuario.Name = "txtUsuario";
            this.txtUsuario.Size = new System.Drawing.Size(285, 20);
            this.txtUsuario.TabIndex = 3;
            // 
            // lblSenha
            // 
            this.lblSenha.AutoSize = true;
            this.lblSenha.Location = new System.Drawing.Point(10, 113);
            this.lblSenha.Name = "lblSenha";
            this.lblSenha.Text = "Senha:";
            // 
            // txtSenha
            // 
            this.txtSenha.Location = new System.Drawing.Point(120, 110);
            this.txtSenha.Name = "txtSenha";
            this.txtSenha.Size = new System.Drawing.Size(285, 20);
            this.txtSenha.TabIndex = 4;
            this.txtSenha.UseSystemPasswordChar = true;
            // 
            // lblBanco
            // 
            this.lblBanco.AutoSize = true;
            this.lblBanco.Location = new System.Drawing.Point(10, 143);
            this.lblBanco.Name = "lblBanco";
            this.lblBanco.Text = "Banco de dados:";
            // 
            // cmbBanco
            // 
            this.cmbBanco.Location = new System.Drawing.Point(120, 140);
            this.cmbBanco.Name = "cmbBanco";
            this.cmbBanco.Size = new System.Drawing.Size(185, 21);
            this.cmbBanco.TabIndex = 5;
            // 
            // btnListarBancos
            // 
            this.btnListarBancos.Location = new System.Drawing.Point(310, 138);
            this.btnListarBancos.Name = "btnListarBancos";
            this.btnListarBancos.Size = new System.Drawing.Size(95, 25);
            this.btnListarBancos.TabIndex = 6;
            this.btnListarBancos.Text = "Listar bancos";
            this.btnListarBancos.Click += new System.EventHandler(this.btnListarBancos_Click);
            // 
            // btnSalvar
            // 
            this.btnSalvar.Location = new System.Drawing.Point(310, 177);
            this.btnSalvar.Name = "btnSalvar";
            this.btnSalvar.Size = new System.Drawing.Size(95, 25);
            this.btnSalvar.TabIndex = 7;
            this.btnSalvar.Text = "Salvar";
            this.btnSalvar.Click += new System.EventHandler(this.btnSalvar_Click);
            // 
            // grpServico
            // 
            this.grpServico.Controls.Add(this.lblStatus);
            this.grpServico.Controls.Add(this.lblStatusServico);
            this.grpServico.Controls.Add(this.btnInstalar);
            this.grpServico.Controls.Add(this.btnDesinstalar);
            this.grpServico.Controls.Add(this.btnIniciar);
            this.grpServico.Controls.Add(this.btnParar);
            this.grpServico.Location = new System.Drawing.Point(12, 235);
            this.grpServico.Name = "grpServico";
            this.grpServico.Size = new System.Drawing.Size(420, 95);
            this.grpServico.TabIndex = 1;
            this.grpServico.TabStop = false;
            this.grpServico.Text = "Serviço";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(10, 25);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Text = "Status:";
            // 
            // lblStatusServico
            // 
            this.lblStatusServico.Location = new System.Drawing.Point(120, 25);
            this.lblStatusServico.Name = "lblStatusServico";
            this.lblStatusServico.Size = new System.Drawing.Size(285, 26);
            // 
            // btnInstalar
            // 
            this.btnInstalar.Location = new System.Drawing.Point(10, 58);
            this.btnInstalar.Name = "btnInstalar";
            this.btnInstalar.Size = new System.Drawing.Size(95, 25);
            this.btnInstalar.TabIndex = 8;
            this.btnInstalar.Text = "Instalar";
            this.btnInstalar.Click += new System.EventHandler(this.btnInstalar_Click);
            // 
            // btnDesinstalar
            // 
            this.btnDesinstalar.Location = new System.Drawing.Point(110, 58);
            this.btnDesinstalar.Name = "btnDesinstalar";
            this.btnDesinstalar.Size = new System.Drawing.Size(95, 25);
            this.btnDesinstalar.TabIndex = 9;
            this.btnDesinstalar.Text = "Desinstalar";
            this.btnDesinstalar.Click += new System.EventHandler(this.btnDesinstalar_Click);
            // 
            // btnIniciar
            // 
            this.btnIniciar.Location = new System.Drawing.Point(210, 58);
            this.btnIniciar.Name = "btnIniciar";
            this.btnIniciar.Size = new System.Drawing.Size(95, 25);
            this.btnIniciar.TabIndex = 10;
            this.btnIniciar.Text = "Iniciar";
            this.btnIniciar.Click += new System.EventHandler(this.btnIniciar_Click);
            // 
            // btnParar
            // 
            this.btnParar.Location = new System.Drawing.Point(310, 58);
            this.btnParar.Name = "btnParar";
            this.btnParar.Size = new System.Drawing.Size(95, 25);
            this.btnParar.TabIndex = 11;
            this.btnParar.Text = "Parar";
            this.btnParar.Click += new System.EventHandler(this.btnParar_Click);
            // 
            // FrmManager
            // 
            this.ClientSize = new System.Drawing.Size(444, 342);
            this.Controls.Add(this.grpConexao);
            this.Controls.Add(this.grpServico);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FrmManager";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Beltaro LGPD - Gerenciador do serviço";
            this.Load += new System.EventHandler(this.FrmManager_Load);
            this.grpConexao.ResumeLayout(false);
            this.grpConexao.PerformLayout();
            this.grpServico.ResumeLayout(false);
            this.grpServico.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.GroupBox grpConexao;
        private System.Windows.Forms.Label lblServidor;
        private System.Windows.Forms.ComboBox cmbServidor;
        private System.Windows.Forms.CheckBox chkAutenticacaoWindows;
        private System.Windows.Forms.Label lblUsuario;
        private System.Windows.Forms.TextBox txtUsuario;
        private System.Windows.Forms.Label lblSenha;
        private System.Windows.Forms.TextBox txtSenha;
        private System.Windows.Forms.Label lblBanco;
        private System.Windows.Forms.ComboBox cmbBanco;
        private System.Windows.Forms.Button btnListarBancos;
        private System.Windows.Forms.Button btnSalvar;
        private System.Windows.Forms.GroupBox grpServico;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblStatusServico;
        private System.Windows.Forms.Button btnInstalar;
        private System.Windows.Forms.Button btnDesinstalar;
        private System.Windows.Forms.Button btnIniciar;
        private System.Windows.Forms.Button btnParar;
    }
}
