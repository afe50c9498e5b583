/*
 * Lets an operator set the database connection the service uses and control the service from a
 * window. On load it fills the server list, reads the saved values from the executable's config
 * into the fields and shows the service status. Salvar writes the fields back, and Listar bancos
 * queries with the typed, unsaved values. The four service buttons go through ExecutarNoServico,
 * which refreshes the status after each one. Errors appear in a message box and leave the form
 * open.
 */
using System;
using System.Windows.Forms;
using Beltaro.LGPD.Service.DataAccess;
using Beltaro.LGPD.Service.Model;
using Beltaro.LGPD.Service.Manager.Utils;

namespace Beltaro.LGPD.Service.Manager
{
    /// <summary>
    /// Janela do gerenciador: configura a conexão do serviço com o banco e instala, inicia e para
    /// o serviço. Este executável é o próprio serviço, por isso as configurações vão para o config
    /// dele.
    /// </summary>
    public partial class FrmManager : Form
    {
        /// <summary>
        /// Carries the values between the controls and the config: it is read in FrmManager_Load
        /// and written back in btnSalvar_Click.
        /// </summary>
        private readonly ManagerConfig _managerConfig = new ManagerConfig();
        private readonly Utils.Util _util = new Utils.Util();

        public FrmManager()
        {
            InitializeComponent();
            // The install, uninstall, start, stop and status calls act on this name and path, so
            // both must be set before any handler runs.
            _util.serviceName = BeltaroLgpdService.Name;
            _util.servicePath = Application.ExecutablePath;
        }

        #region Eventos

        private void FrmManager_Load(object sender, EventArgs e)
        {
            cmbServidor.Items.AddRange(_managerConfig.GetListServerDB().ToArray());

            try
            {
                _managerConfig.LoadParametersSetting(Application.ExecutablePath);
                cmbServidor.Text = _managerConfig._ServerDb;
                chkAutenticacaoWindows.Checked = _managerConfig._WindowsAuthentication;
                txtUsuario.Text = _managerConfig._UserDb;
                txtSenha.Text = _managerConfig._PwdUserDb;
                cmbBanco.Text = _managerConfig._DatabaseName;
            }
            catch (Exception ex)
            {
                // Fields assigned before the failure keep their new values, and the status below
                // is still refreshed.
                MostrarErro(ex);
            }

            AtualizarStatus();
        }

        private void btnListarBancos_Click(object sender, EventArgs e)
        {
            // Built from what is typed on screen rather than the saved config, so databases can be
            // listed before saving.
            var conexao = new ConexaoBancoModel
            {
                server = cmbServidor.Text,
                windowsAuthentication = chkAutenticacaoWindows.Checked,
                user = txtUsuario.Text,
                password = txtSenha.Text
            };

            try
            {
                // Passes the combo box to the call and closes the second item of the returned
                // tuple at once.
                new SqlUtil().EnumDatabases(cmbBanco, conexao).Item2.Close();
            }
            catch (Exception ex)
            {
                MostrarErro(ex);
            }
        }

        private void btnSalvar_Click(object sender, EventArgs e)
        {
            try
            {
                _managerConfig._ServiceName = BeltaroLgpdService.Name;
                _managerConfig._ServerDb = cmbServidor.Text;
                _managerConfig._WindowsAuthentication = chkAutenticacaoWindows.Checked;
                _managerConfig._UserDb = txtUsuario.Text;
                _managerConfig._PwdUserDb = txtSenha.Text;
                _managerConfig._DatabaseName = cmbBanco.Text;

                // Settings are written before the connection. If the connection write throws, the
                // settings stay saved and the confirmation below is not shown.
                _managerConfig.SetParametersSettings(Application.ExecutablePath);
                _managerConfig.SetParametersConnection(Application.ExecutablePath);

                MessageBox.Show("Configurações salvas.", "Beltaro LGPD", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MostrarErro(ex);
            }
        }

        private void btnInstalar_Click(object sender, EventArgs e)
        {
            ExecutarNoServico(() => _util.InstallService(true));
        }

        private void btnDesinstalar_Click(object sender, EventArgs e)
        {
            ExecutarNoServico(() => _util.InstallService(false));
        }

        private void btnIniciar_Click(object sender, EventArgs e)
        {
            ExecutarNoServico(_util.StartService);
        }

        private void btnParar_Click(object sender, EventArgs e)
        {
            ExecutarNoServico(_util.StopService);
        }

        #endregion

        #region Métodos

        /// <summary>
        /// The wait cursor is restored in finally even when the action throws. The status is
        /// refreshed whether or not the action succeeded.
        /// </summary>
        private void ExecutarNoServico(Action acao)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                acao();
            }
            catch (Exception ex)
            {
                MostrarErro(ex);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            AtualizarStatus();
        }

        private void AtualizarStatus()
        {
            try
            {
                // Any value other than running or stopped is shown as not installed, including a
                // number the enum does not name.
                switch ((ServiceStatus)_util.GetStatusService())
                {
                    case ServiceStatus._ServiceRunning:
                        lblStatusServico.Text = "Em execução";
                        break;
                    case ServiceStatus._ServiceStopped:
                        lblStatusServico.Text = "Parado";
                        break;
                    default:
                        lblStatusServico.Text = "Não instalado";
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failed status query puts its message in the label instead of a dialog, so it
                // adds no second message box after MostrarErro.
                lblStatusServico.Text = ex.Message;
            }
        }

        private static void MostrarErro(Exception ex)
        {
            MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        #endregion
    }
}
