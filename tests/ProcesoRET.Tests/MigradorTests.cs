/*
 * xUnit tests that drive the 002 migrator through its window and through its classes against a
 * substitute SQL Server process. Each test starts its own server loaded with the previous-database
 * script and points the HISTORIAL connection string at it with Apuntar. It then either runs the
 * form on an STA thread through EnVentana, or calls CreadorDbProcesoXml and MigradorProcesoXml
 * directly. Results are checked with the server's Escalar and Version helpers. Parallel runs are
 * turned off because the tests share process-wide state: the current directory and the HISTORIAL
 * configuration entry.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MigradorProcesoXml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProcesoRET.Tests
{
    /// <summary>
    /// Los trabajos de 002, por su ventana y sus clases, contra el sustituto de SQL Server.
    /// </summary>
    public class MigradorTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts in the build output
        /// folder even after the script-splitting test changes the current directory.
        /// </summary>
        public MigradorTests()
        {
            Environment.CurrentDirectory = Rutas.Salida("002_MigradorProcesoXml");
        }

        /// <summary>
        /// Corre la prueba de la ventana en un hilo propio, que procesa sus mensajes.
        /// </summary>
        private static void EnVentana(Action<Form1> Prueba)
        {
            // An exception thrown on the window thread would not reach xUnit, so it is kept here
            // and rethrown, wrapped, once the thread has been joined.
            Exception error = null;
            Thread hilo = new Thread(() =>
            {
                try
                {
                    // Disposing the form when the test body ends lets the next EnVentana call open
                    // a fresh window on a new thread.
                    using (Form1 form = new Form1())
                    {
                        form.Show();
                        Prueba(form);
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            // Windows Forms needs a single-threaded apartment to create and run controls.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            // Blocks the test thread until the window test finishes, so the asserts run in order
            // with the rest of the test.
            hilo.Join();
            if (error != null)
            {
                throw new Exception("Falló la prueba de la ventana", error);
            }
        }

        private static T Control<T>(Form1 form, string Nombre) where T : Control
        {
            // Searches nested containers too; if no control has that name, indexing the empty
            // result throws.
            return (T)form.Controls.Find(Nombre, true)[0];
        }

        private static void EsperarMensaje(Form1 form, string Texto)
        {
            Label mensaje = Control<Label>(form, "mensaje");
            // Polls for up to 60 seconds, pumping this thread's message queue so the form's queued
            // events and label updates can run.
            DateTime limite = DateTime.Now.AddSeconds(60);
            while (mensaje.Text != Texto && DateTime.Now < limite)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // After a timeout this assert reports the text the label actually shows.
            Assert.Equal(Texto, mensaje.Text);
        }

        /// <summary>
        /// Espera el texto del error, cerrando el cuadro de mensaje que lo acompaña.
        /// </summary>
        private static void EsperarError(Form1 form, string Texto)
        {
            // A Windows Forms timer ticks on this same thread while EsperarMensaje pumps messages.
            // Every 100 ms it closes every open form other than the one under test.
            using (System.Windows.Forms.Timer cerrar = new System.Windows.Forms.Timer { Interval = 100 })
            {
                cerrar.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close());
                cerrar.Start();
                EsperarMensaje(form, Texto);
            }
        }

        /// <summary>
        /// Checks whether each of the two buttons is enabled, and checks the caption of the migrate
        /// button.
        /// </summary>
        private static void AssertEstado(Form1 form, bool CrearHabilitado, bool MigrarHabilitado, string TextoMigrar)
        {
            Assert.Equal(CrearHabilitado, Control<Button>(form, "botonCrearDb").Enabled);
            Assert.Equal(MigrarHabilitado, Control<Button>(form, "botonMigrar").Enabled);
            Assert.Equal(TextoMigrar, Control<Button>(form, "botonMigrar").Text);
        }

        [Fact]
        public void CrearNuevaBaseDesdeLaVentanaRenombraLaViejaYCorreLosScripts()
        {
            using (ServidorPrueba servidor = new ServidorPrueba(ServidorPrueba.BaseAnterior))
            {
                servidor.Apuntar();
                EnVentana(form =>
                {
                    // Against a database that has not been migrated, only creation is offered.
                    AssertEstado(form, true, false, "Iniciar Migración");
                    Control<Button>(form, "botonCrearDb").PerformClick();
                    EsperarMensaje(form, "Se terminó la creación de la base de datos exitosamente");
                    // The test expects the progress bar to end at 5 after a successful creation.
                    Assert.Equal(5, Control<ProgressBar>(form, "barraProgreso").Value);
                    AssertEstado(form, false, true, "Iniciar Migración");
                });
                // The new database reports 3.00, while the old one, renamed to PROCESOXML_VIEJO,
                // still reports 2.00.
                Assert.Equal("3.00", servidor.Version());
                Assert.Equal("2.00", servidor.Escalar("EXEC VersionBD", "PROCESOXML_VIEJO"));
                // A fresh window detects that creation is already done and offers only migration.
                EnVentana(form => AssertEstado(form, false, true, "Iniciar Migración"));
            }
        }

        [Fact]
        public void IniciarMigracionDesdeLaVentanaCopiaLasFilasViejasYMarcaLaVersion()
        {
            using (ServidorPrueba servidor = new ServidorPrueba(ServidorPrueba.BaseAnterior))
            {
                servidor.Apuntar();
                // The database is created directly, so only the migration goes through the window.
                new CreadorDbProcesoXml(new ProgressBar(), null).CrearDb();
                EnVentana(form =>
                {
                    Control<Button>(form, "botonMigrar").PerformClick();
                    EsperarMensaje(form, "Se terminó la migración exitosamente");
                    Assert.Equal(6, Control<ListBox>(form, "listaProcedimientos").Items.Count);
                    AssertEstado(form, false, true, "Cerrar");
                });
                // A successful migration moves the version from 3.00 to 3.01.
                Assert.Equal("3.01", servidor.Version());
                Assert.Equal(2, servidor.Escalar("SELECT COUNT(*) FROM CARATULA_CARATULA"));
                Assert.Equal("Exportadora Dos SA", servidor.Escalar("SELECT NOMBRE_IMPO_EXPO FROM CARATULA_CARATULA WHERE DESPACHO = '19001EC01000002B'"));
                Assert.Equal(2, servidor.Escalar("SELECT COUNT(*) FROM ITEMS_ARTICULOS"));
                Assert.Equal("OFIC", servidor.Escalar("SELECT ESTADODJAI FROM MovimientoEstadosDJAI"));
                // A second window starts in the finished state. Clicking "Cerrar" closes it, and
                // DoEvents lets the close be processed before Visible is checked.
                EnVentana(form =>
                {
                    AssertEstado(form, false, true, "Cerrar");
                    Control<Button>(form, "botonMigrar").PerformClick();
                    Application.DoEvents();
                    Assert.False(form.Visible);
                });
            }
        }

        [Fact]
        public void LaBaseViejaYaRenombradaCuentaComoCreada()
        {
            using (ServidorPrueba servidor = new ServidorPrueba(ServidorPrueba.BaseAnterior))
            {
                servidor.Apuntar();
                // An existing PROCESOXML_VIEJO database is enough for the window to treat creation
                // as done.
                servidor.Escalar("CREATE DATABASE PROCESOXML_VIEJO", "master");
                EnVentana(form => AssertEstado(form, false, true, "Iniciar Migración"));
            }
        }

        [Fact]
        public void UnErrorAlCrearLaBaseSeMuestraEnLaVentana()
        {
            using (ServidorPrueba servidor = new ServidorPrueba(ServidorPrueba.BaseAnterior))
            {
                servidor.Apuntar();
                // A PROCESOXML_NUEVO database that already exists makes creation fail, so the
                // buttons stay as they were.
                servidor.Escalar("CREATE DATABASE PROCESOXML_NUEVO", "master");
                EnVentana(form =>
                {
                    Control<Button>(form, "botonCrearDb").PerformClick();
                    EsperarError(form, "Hubo un error al crear la base de datos.");
                    AssertEstado(form, true, false, "Iniciar Migración");
                });
            }
        }

        [Fact]
        public void UnSpMigrarQueFallaDejaLaVersionEn300()
        {
            using (ServidorPrueba servidor = new ServidorPrueba(ServidorPrueba.BaseAnterior))
            {
                servidor.Apuntar();
                new CreadorDbProcesoXml(new ProgressBar(), null).CrearDb();
                // Adds a procedure whose name starts with sp_Migrar and that inserts into a
                // missing table. The test expects the migration to run it and fail.
                servidor.Escalar("CREATE PROCEDURE sp_MigrarZZFalla AS INSERT INTO TablaQueNoExiste (A) VALUES (1)");
                EnVentana(form =>
                {
                    Control<Button>(form, "botonMigrar").PerformClick();
                    EsperarError(form, "Hubo un error al migrar los datos. Los cambios no se aplicaron.");
                    AssertEstado(form, false, true, "Iniciar Migración");
                });
                // Calling Migrar directly shows that the SqlException propagates and that the
                // version stays at 3.00.
                MigradorProcesoXml.MigradorProcesoXml migrador = new MigradorProcesoXml.MigradorProcesoXml(new ListBox(), new ProgressBar(), null);
                Assert.Throws<SqlException>(() => migrador.Migrar());
                Assert.Equal("3.00", servidor.Version());
            }
        }

        [Fact]
        public void LosScriptsSeParteEnCadaLineaGoSinImportarMayusculas()
        {
            using (ServidorPrueba servidor = new ServidorPrueba(ServidorPrueba.BaseAnterior))
            {
                servidor.Apuntar();
                string carpeta = Rutas.CarpetaNueva();
                Directory.CreateDirectory(Path.Combine(carpeta, "Scripts"));
                // Copies the built scripts into a new folder so the appended text does not change
                // the shared output folder.
                foreach (string script in Directory.GetFiles(Path.Combine(Rutas.Salida("002_MigradorProcesoXml"), "Scripts")))
                {
                    File.Copy(script, Path.Combine(carpeta, "Scripts", Path.GetFileName(script)));
                }
                // Appends two procedures separated by a lowercase "go" line.
                File.AppendAllText(Path.Combine(carpeta, "Scripts", "spProcesoXmlNuevo.sql"), "CREATE PROCEDURE sp_Uno AS SELECT 1\ngo\nCREATE PROCEDURE sp_Dos AS SELECT 2\n");
                // CrearDb is expected to read the Scripts folder under the current directory, so
                // the copied scripts are the ones it runs.
                Environment.CurrentDirectory = carpeta;
                new CreadorDbProcesoXml(new ProgressBar(), null).CrearDb();
                // Both procedures exist only if the script was split at the lowercase "go".
                Assert.Equal(2, servidor.Escalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_NAME IN ('sp_Uno', 'sp_Dos')"));
            }
        }
    }
}
