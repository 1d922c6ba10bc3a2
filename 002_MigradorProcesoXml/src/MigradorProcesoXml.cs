/*
 * Runs every migration stored procedure found in PROCESOXML and then rewrites VersionBD to report
 * 3.01, all inside one TransactionScope, so the procedures and the version change commit together
 * or not at all. Migrar first reads the procedure names into sps, then sizes the list box and
 * progress bar to that count, and runs each procedure, listing its name before it runs and
 * stepping the bar after. UI updates are queued with BeginInvoke when Migrar runs off the UI
 * thread. Exceptions reach the caller, and only a committed run calls back the form's
 * TerminaProcesoMigracion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using Alpha.DamNet;
using System.Transactions;

namespace MigradorProcesoXml
{
    public class MigradorProcesoXml
    {
        public ListBox listBox { get; private set; }

        public ProgressBar progressBar { get; private set; }

        public Form1 form { get; private set; }

        /// <summary>
        /// Filled by Migrar and never cleared; the form builds a new migrator per click, so each
        /// run starts with an empty list.
        /// </summary>
        private List<String> sps = new List<String>();

        public MigradorProcesoXml(ListBox listBox, ProgressBar progressBar, Form1 form)
        {
            this.listBox = listBox;
            this.progressBar = progressBar;
            this.form = form;
        }

        public void Migrar()
        {
            DamNetMain svcConexion = new DamNetMain();
            var datosConexion = svcConexion.getDatosConexion("HISTORIAL");

            // Creo una transacción abarcadora
            TransactionOptions opcionesTransaccion = new TransactionOptions();
            opcionesTransaccion.IsolationLevel = IsolationLevel.ReadCommitted;
            // Required joins an ambient transaction if one exists or starts a new one; the
            // connection opened inside it enlists unless its connection string turns enlistment
            // off.
            using (TransactionScope transaccion = new TransactionScope(TransactionScopeOption.Required, opcionesTransaccion))
            {

                using (SqlConnection conexion = new SqlConnection(datosConexion.ConnectionStringNet))
                using (SqlCommand command = new SqlCommand())
                {
                    conexion.Open();
                    command.Connection = conexion;

                    // Tomo la lista de todos los stored procedure de migración
                    command.CommandText =
                        "SELECT ROUTINE_NAME FROM PROCESOXML.INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_NAME LIKE 'sp_Migrar%'";
                    // All names are read and the reader closed before any procedure runs, because
                    // the same command and connection are reused for the calls.
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (reader["ROUTINE_NAME"] != DBNull.Value)
                            {
                                sps.Add(reader["ROUTINE_NAME"].ToString());
                            }
                        }
                    }

                    // Called once the names are known so the bar can be sized: with 4 procedures
                    // Maximum is 4 and each step adds 1.
                    InicializarUI();

                    foreach (var sp in sps)
                    {
                        ActualizarListBox(sp);
                        command.CommandText = sp;
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        // Each procedure gets 60 seconds; a timeout throws, and leaving the scope
                        // without Complete rolls back every earlier procedure.
                        command.CommandTimeout = 60;
                        command.ExecuteNonQuery();

                        ActualizarProgreso();
                    }


                    // Inside the same transaction, so the version becomes '3.01', which Form1
                    // treats as migrated, only if every procedure succeeded.
                    command.CommandText = @"ALTER PROCEDURE [dbo].[VersionBD] @Version Varchar(25)  = '' Output As Set @Version='3.01' Select @Version as Version";
                    command.CommandType = System.Data.CommandType.Text;
                    command.ExecuteNonQuery();

                    // siempre confirmo la transacción porque puedo deshacerla sin saberlo, tirandome una excepción
                    transaccion.Complete();
                }
            } // using TransactionScope transactionScope

            // The form is told only on success; an exception thrown earlier goes to the caller,
            // which in the form is the worker thread's handler.
            if (form != null)
            {
                // Runs after the scope has been disposed and its commit done, so the form hears of
                // success only once the changes are stored.
                if (form.InvokeRequired)
                {
                    form.BeginInvoke((Action)(() => form.TerminaProcesoMigracion()));
                }
                else
                {
                    form.TerminaProcesoMigracion();
                }
            } // if form != null

        } // Migrar()

        /// <summary>
        /// Adds the name and sets TopIndex to the last item so the list scrolls to the procedure
        /// now running.
        /// </summary>
        private void ActualizarListBox(string sp)
        {

            if (listBox.InvokeRequired)
            {
                listBox.BeginInvoke((Action)(() =>
                                                 {
                                                     listBox.Items.Add(sp);
                                                     listBox.TopIndex = listBox.Items.Count - 1;
                                                 }));
            }
            else
            {
                listBox.Items.Add(sp);
                listBox.TopIndex = listBox.Items.Count - 1;
            }
        }

        /// <summary>
        /// Clears names from a previous run and resets the bar's Value to 0 along with its range.
        /// </summary>
        private void InicializarUI()
        {
            if (listBox.InvokeRequired)
            {
                listBox.BeginInvoke((Action)(() => listBox.Items.Clear()));
            }
            else
            {
                listBox.Items.Clear();
            }

            int numSps = sps.Count();

            if (progressBar.InvokeRequired)
            {
                progressBar.BeginInvoke((Action)(() =>
                                                     {
                                                         progressBar.Minimum = 0;
                                                         progressBar.Maximum = numSps;
                                                         progressBar.Step = 1;
                                                         progressBar.Value = 0;
                                                     }));
            }
            else
            {
                progressBar.Minimum = 0;
                progressBar.Maximum = numSps;
                progressBar.Step = 1;
                progressBar.Value = 0;
            }
        }

        /// <summary>
        /// Called once per finished procedure, so the bar reaches Maximum after the last one.
        /// </summary>
        private void ActualizarProgreso()
        {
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
