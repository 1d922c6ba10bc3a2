/*
 * Main window that drives two phases on the HISTORIAL database: creating the new database and
 * migrating data into it. Each phase runs CreadorDbProcesoXml or MigradorProcesoXml on a new
 * thread, and the estado field, set only by CambiarEstado, records the phase and decides which
 * buttons are enabled and whether closing is allowed. On load, the VersionBD result and the
 * presence of PROCESOXML_VIEJO pick the starting state. Workers report success through
 * TerminaProcesoCreacion or TerminaProcesoMigracion and failure through CambiarEstadoError, both
 * run on the UI thread via BeginInvoke.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Alpha.DamNet;
using System.Data.SqlClient;
using System.Threading;

namespace MigradorProcesoXml
{
    public partial class Form1 : Form
    {
        #region Enumerados

        /// <summary>
        /// Phases of the tool; NoIniciado, the first member, is also the field's default value
        /// before Form1_Load sets a state.
        /// </summary>
        private  enum Estado
        {
            NoIniciado,
            CreacionEnProgreso,
            MigracionEnProgreso,
            CreacionTerminada,
            MigracionTerminada,
        }

        #endregion

        #region Atributos

        private Estado estado;
        /// <summary>
        /// Designer font and colour of mensaje, kept so the in-progress states can undo the red
        /// bold styling that CambiarEstadoError applies.
        /// </summary>
        private Font fuenteMensaje;
        private Color colorMensaje;

        #endregion

        public Form1()
        {
            InitializeComponent();
            this.FormClosing += new FormClosingEventHandler(Form1_FormClosing);
            // Captured after InitializeComponent so the designer's values are the ones saved.
            fuenteMensaje = mensaje.Font;
            colorMensaje = mensaje.ForeColor;
        }

        void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused while a worker thread runs a phase; the state stays in progress
            // until the worker's success or error callback changes it.
            if (estado == Estado.MigracionEnProgreso || estado == Estado.CreacionEnProgreso)
            {
                e.Cancel = true;
            }
        }

        private void botonMigrar_Click(object sender, EventArgs e)
        {
            // In this state the button reads Cerrar, so a click ends the application instead of
            // migrating again.
            if (estado == Estado.MigracionTerminada)
            {
                Application.Exit();
                return;
            }

            if (estado == Estado.CreacionEnProgreso 
                || estado == Estado.MigracionEnProgreso)
            {
                return;
            }

            // Kept so a failure can return the form to where it was, for example CreacionTerminada
            // with the migrate button enabled again.
            Estado estadoAnterior = estado;

            this.CambiarEstado(Estado.MigracionEnProgreso);
            
            MigradorProcesoXml migrador = new MigradorProcesoXml(listaProcedimientos, barraProgreso, this);

            // Exceptions thrown while starting the thread are caught here; those thrown later inside
            // Migrar are caught on the worker thread and handed to the UI thread.
            try
            {
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        migrador.Migrar();
                    }
                    catch (Exception exMigrar)
                    {
                        // CambiarEstadoError touches controls, so it is queued to the UI thread
                        // instead of being called from the worker.
                        this.BeginInvoke((Action)(() => this.CambiarEstadoError(estadoAnterior, exMigrar)));
                    }
                });
                thread.Start();
            }
            catch (Exception ex)
            {
                this.CambiarEstadoError(estadoAnterior, ex);
            }
        }

        /// <summary>
        /// Called by CreadorDbProcesoXml after a full run; the text set here replaces the one
        /// CambiarEstado writes.
        /// </summary>
        public void TerminaProcesoCreacion()
        {
            this.CambiarEstado(Estado.CreacionTerminada);
            mensaje.Text = "Se terminó la creación de la base de datos exitosamente";
        }

        public void TerminaProcesoMigracion()
        {
            this.CambiarEstado(Estado.MigracionTerminada);
            mensaje.Text = "Se terminó la migración exitosamente";
        }

        private void botonCrearDb_Click(object sender, EventArgs e)
        {
            if (estado == Estado.CreacionEnProgreso
                || estado == Estado.MigracionEnProgreso)
            {
                return;
            }

            this.CambiarEstado(Estado.CreacionEnProgreso);

            var creador = new CreadorDbProcesoXml(barraProgreso, this);

            try
            {
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        creador.CrearDb();
                    }
                    catch (Exception exCrear)
                    {
                        // A failed creation always returns to NoIniciado, which re-enables the
                        // create button.
                        this.BeginInvoke((Action)(() => CambiarEstadoError(Estado.NoIniciado, exCrear)));
                    }
                });
                thread.Start();
            }
            catch (Exception ex)
            {
                CambiarEstadoError(Estado.NoIniciado, ex);
            }
        }

        /// <summary>
        /// Reports creation as done when a database named PROCESOXML_VIEJO exists, which the
        /// creation step leaves by renaming the old database, or when the major part of the
        /// VersionBD result is at least 3: "3.00" gives "3" before the dot and returns true, "2.10"
        /// gives 2 and returns false.
        /// </summary>
        private bool ProcesoXmlYaFueCreado()
        {
            DamNetMain svcConexion = new DamNetMain();
            var datosConexion = svcConexion.getDatosConexion("HISTORIAL");

            using (SqlConnection conexion = new SqlConnection(datosConexion.ConnectionStringNet))
            using (SqlCommand comando = conexion.CreateCommand())
            {
                conexion.Open();
                comando.CommandText = "select valor=(DB_ID('PROCESOXML_VIEJO'))";
                using (SqlDataReader reader = comando.ExecuteReader())
                {
                    reader.Read();
                    if (reader["valor"] != DBNull.Value)
                    {
                        return true;
                    }
                }

                // The same command is reused as a stored procedure call; VersionBD runs in the
                // connection's default database.
                comando.CommandText = "VersionBD";
                comando.CommandType = System.Data.CommandType.StoredProcedure;
                using (SqlDataReader reader = comando.ExecuteReader())
                {
                    reader.Read();
                    string version = reader["Version"].ToString();
                    int versionMayor = int.Parse(version.Substring(0, version.IndexOf('.')));

                    return versionMayor >= 3;
                }
            }
        }

        /// <summary>
        /// Treats migration as done from version 3.01 on. "3.01" and "4.00" pass, and "3.00" fails
        /// because its minor part is 0.
        /// </summary>
        private bool ProcesoXmlYaFueMigrado()
        {
            DamNetMain svcConexion = new DamNetMain();
            var datosConexion = svcConexion.getDatosConexion("HISTORIAL");

            using (SqlConnection conexion = new SqlConnection(datosConexion.ConnectionStringNet))
            using (SqlCommand comando = conexion.CreateCommand())
            {
                conexion.Open();
                comando.CommandText = "VersionBD";
                comando.CommandType = System.Data.CommandType.StoredProcedure;
                using (SqlDataReader reader = comando.ExecuteReader())
                {
                    reader.Read();
                    string version = reader["Version"].ToString();
                    int versionMayor = int.Parse(version.Substring(0, version.IndexOf('.')));
                    // The minor part is everything after the dot parsed as an integer, so "3.1"
                    // and "3.01" both give 1.
                    int versionMenor = int.Parse(version.Substring(version.IndexOf('.') + 1));

                    return versionMayor > 3 || (versionMayor == 3 && versionMenor >= 1);
                }
            }

        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Checked before creation because a migrated database also has major version 3 and
            // would otherwise show as only created.
            if (this.ProcesoXmlYaFueMigrado())
            {
                CambiarEstado(Estado.MigracionTerminada);
            }
            else if (this.ProcesoXmlYaFueCreado())
            {
                CambiarEstado(Estado.CreacionTerminada);
            }
            else
            {
                CambiarEstado(Estado.NoIniciado);
            }
        }

        /// <summary>
        /// Sets the field before updating the controls. Only the in-progress states restore the
        /// saved font and colour; NoIniciado leaves mensaje's text and visibility as they were.
        /// </summary>
        private void CambiarEstado(Estado estado)
        {
            this.estado = estado;
            switch (estado)
            {
                case Estado.NoIniciado:
                    botonCrearDb.Enabled = true;
                    botonMigrar.Enabled = false;
                    break;
                case Estado.CreacionEnProgreso:
                    botonCrearDb.Enabled = false;
                    botonMigrar.Enabled = false;
                    mensaje.ForeColor = colorMensaje;
                    mensaje.Font = fuenteMensaje;
                    mensaje.Visible = true;
                    mensaje.Text = "Se está creando la base de datos...";
                    break;
                case Estado.CreacionTerminada:
                    botonCrearDb.Enabled = false;
                    botonMigrar.Enabled = true;
                    mensaje.Visible = true;
                    mensaje.Text = "La nueva base de datos ya fue creada.";
                    break;
                case Estado.MigracionEnProgreso:
                    mensaje.Visible = true;
                    mensaje.ForeColor = colorMensaje;
                    mensaje.Font = fuenteMensaje;
                    mensaje.Text = "Ejecutando migración...";
                    botonCrearDb.Enabled = false;
                    botonMigrar.Enabled = false;
                    break;
                case Estado.MigracionTerminada:
                    botonCrearDb.Enabled = false;
                    botonMigrar.Enabled = true;
                    mensaje.Visible = true;
                    mensaje.Text = "La base de datos ya fue migrada";
                    // Paired with the check at the start of botonMigrar_Click, which exits the
                    // application in this state.
                    botonMigrar.Text = "Cerrar";
                    break;
                default:
                    break;
            }
        }

        private void CambiarEstadoError(Estado estadoAnterior, Exception ex)
        {
            // Read before CambiarEstado overwrites the field, because the phase that failed
            // chooses the message below.
            Estado estadoDondeSeOriginoError = estado;

            this.CambiarEstado(estadoAnterior);

            // Clears the partial progress of the failed run.
            barraProgreso.Value = 0;
            mensaje.Visible = true;
            mensaje.ForeColor = Color.Red;
            mensaje.Font = new Font(mensaje.Font, FontStyle.Bold);

            switch (estadoDondeSeOriginoError)
            {
                case Estado.CreacionEnProgreso:
                    mensaje.Text = "Hubo un error al crear la base de datos.";
                    MessageBox.Show("Error al ejecutar la transacción: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                case Estado.MigracionEnProgreso:
                    mensaje.Text = "Hubo un error al migrar los datos. Los cambios no se aplicaron.";
                    MessageBox.Show("Error al ejecutar la transacción: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                default:
                    // Reached only when called while no phase was in progress.
                    throw new Exception("Esto no debería pasar.");
            }
        }
    }
}
