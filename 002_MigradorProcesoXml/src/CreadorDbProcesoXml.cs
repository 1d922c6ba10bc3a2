/*
 * Replaces the PROCESOXML database on the HISTORIAL connection with one built from SQL script
 * files. CrearDb renames the existing PROCESOXML to PROCESOXML_VIEJO, then runs five scripts in a
 * fixed order through EjecutarScript on one shared open connection, and finally renames
 * PROCESOXML_NUEVO to PROCESOXML. The progress bar is sized to the script count and stepped once
 * per finished script, with UI work queued through BeginInvoke when called from a worker thread.
 * Exceptions reach the caller, and only a full run calls back the form's TerminaProcesoCreacion.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using Alpha.DamNet;
using System.Transactions;
using System.IO;
using System.Text.RegularExpressions;

namespace MigradorProcesoXml
{
    public class CreadorDbProcesoXml
    {
        public Form1 form { get; private set; }

        public ProgressBar progressBar { get; private set; }

        public CreadorDbProcesoXml(ProgressBar progressBar, Form1 form)
        {
            this.progressBar = progressBar;
            this.form = form;
        }

        public void CrearDb()
        {
            DamNetMain svcConexion = new DamNetMain();
            var datosConexion = svcConexion.getDatosConexion("HISTORIAL");

            // Order matters: scripts run in array order, and the rename at the end expects them to
            // have left a database named PROCESOXML_NUEVO. Each name maps to Scripts\<name>.sql.
            string[] nombreArchivos = new []
                                          {
                                              "crearDbProcesoXmlNuevo",
                                              "tablasProcesoXmlNuevo",
                                              "funcUsuariosProcesoXmlNuevo",
                                              "vistasProcesoXmlNuevo",
                                              "spProcesoXmlNuevo"
                                          };

            int cantidadArchivos = nombreArchivos.Length;

            // Queued with BeginInvoke, this setup runs on the UI thread ahead of the PerformStep
            // calls that EjecutarScript queues later, so the bar is sized before it is stepped;
            // with five scripts, Maximum is 5.
            if (progressBar.InvokeRequired)
            {
                progressBar.BeginInvoke((Action)(() =>
                                                     {
                                                         progressBar.Minimum = 0;
                                                         progressBar.Maximum = cantidadArchivos;
                                                         progressBar.Step = 1;
                                                     }));
            }
            else
            {
                progressBar.Minimum = 0;
                progressBar.Maximum = cantidadArchivos;
                progressBar.Step = 1;
            }


            using (SqlConnection conexion = new SqlConnection(datosConexion.ConnectionStringNet))
            {
                conexion.Open();

                // The rename fails when no PROCESOXML database exists, and that failure is
                // swallowed so the scripts still run. Any other failure here, such as open
                // connections to PROCESOXML, stops the creation.
                try
                {
                    using (SqlCommand command = conexion.CreateCommand())
                    {
                        command.CommandText = @"ALTER DATABASE PROCESOXML MODIFY NAME = PROCESOXML_VIEJO";

                        command.CommandType = System.Data.CommandType.Text;
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                {
                    // Si llamaron a este método asumimos que no se hizo backup del procesoxml y eliminaron la base de datos.
                    using (SqlCommand command = conexion.CreateCommand())
                    {
                        command.CommandText = "select DB_ID('PROCESOXML')";
                        // DB_ID yields NULL, which arrives as DBNull, when no database has that
                        // name; only then is the rename failure ignored, otherwise throw rethrows
                        // the original error.
                        if (command.ExecuteScalar() != DBNull.Value)
                        {
                            throw;
                        }
                    }
                }

                // No transaction wraps these steps here, so a script that throws stops the loop
                // and leaves the earlier scripts' changes and any completed rename in place.
                foreach (var nombreArchivo in nombreArchivos)
                {
                    EjecutarScript(nombreArchivo, conexion);
                }

                using (SqlCommand command = conexion.CreateCommand())
                {
                    command.CommandText = @"ALTER DATABASE PROCESOXML_NUEVO MODIFY NAME = PROCESOXML";
                    command.ExecuteNonQuery();
                }
            } // using SqlConnection conexion

            // A null form is allowed and simply gets no callback.
            if (form != null)
            {
                if (form.InvokeRequired)
                {
                    form.BeginInvoke((Action) (() => form.TerminaProcesoCreacion()));
                }
                else
                {
                    form.TerminaProcesoCreacion();
                }
            }

        } // CrearDb()

        /// <summary>
        /// Runs one script file as a sequence of batches. GO is a batch separator for client tools
        /// rather than T-SQL, so the text is split wherever a line begins with GO in any case, and
        /// each piece is sent on its own; a script that starts with GO yields an empty first piece,
        /// which is skipped.
        /// </summary>
        private void EjecutarScript(string nombreArchivo, SqlConnection conexion)
        {
            var textoScript = "";

            // The relative path resolves against the process's current directory.
            using (FileStream file = System.IO.File.OpenRead(@"Scripts\" + nombreArchivo + ".sql"))
            {
                StreamReader reader = new StreamReader(file);
                textoScript = reader.ReadToEnd();
            }

            Regex regex = new Regex("^GO", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            string[] subComandos = regex.Split(textoScript);

            using (SqlCommand comando = conexion.CreateCommand())
            {
                comando.Connection = conexion;
                foreach (var subComando in subComandos)
                {
                    if (subComando.Length > 0)
                    {
                        comando.CommandText = subComando;
                        comando.CommandType = System.Data.CommandType.Text;
                        comando.ExecuteNonQuery();
                    }
                }
            }

            // Stepped only after every batch of the file has succeeded.
            if (progressBar.InvokeRequired)
            {
                progressBar.BeginInvoke((Action)(() => progressBar.PerformStep()));

            }
            else
            {
                progressBar.PerformStep();
            }
        }
    }
}
