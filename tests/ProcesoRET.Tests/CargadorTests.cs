/*
 * Runs 004 end to end against the SQL Server substitute. Each test builds a CargadorPrueba, seeds
 * rows with Escalar, drops files in the watched folder with Archivo, calls Correr for one pass,
 * then checks tables, the subfolders of Entrada and the console output. Archivo backdates each
 * file by five minutes, so a pass picks it up unless the test resets that time. The last test
 * calls the library classes Persistencia, CaratulaXML and SqlManager directly against the same
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ProcesoRETCargador;
using ProcesoRETCargador.Lectura;
using Xunit;

namespace ProcesoRET.Tests
{
    /// <summary>
    /// Las pasadas de 004 por la carpeta monitoreada, con 003 y el sustituto de SQL Server.
    /// </summary>
    public class CargadorTests
    {
        /// <summary>
        /// Shared despacho number: it names the dropped files and is the DESPACHO or IDN_DESPACHO
        /// value the queries filter on.
        /// </summary>
        private const string Despacho = "21001IC04000123K";

        /// <summary>
        /// Builds the lines of a caratula .RET. Amounts use a comma as the decimal separator
        /// ("1500,50", "100,25") and the date is day first ("05/03/2021"). The XML comment inside
        /// LIQUIDACIONES sits beside two LIQUIDACION elements, and the replace test expects exactly
        /// 2 rows, so a comment node must not become a liquidation.
        /// </summary>
        private static string[] Caratula(string Numero, string Nombre)
        {
            return new[]
            {
                "<DESPACHO_CARATULA>",
                "  <CARATULA DESPACHO=\"" + Numero + "\" CUIT_IMPO_EXPO=\"30222222223\" TIPO_IMPO_EXPO=\"I\" NOMBRE_IMPO_EXPO=\"" + Nombre + "\" FECHA_OFICIALIZACION=\"05/03/2021\" MONTO_FOB=\"1500,50\">",
                "    <LIQUIDACIONES>",
                "      <!-- conceptos liquidados -->",
                "      <LIQUIDACION NRO_LINEA=\"1\" CONCEPTO=\"DI\" MONTO_CONCEPTO=\"100,25\"/>",
                "      <LIQUIDACION NRO_LINEA=\"2\" CONCEPTO=\"TE\" MONTO_CONCEPTO=\"20\"/>",
                "    </LIQUIDACIONES>",
                "    <TRANSPORTE NRO_LINEA=\"1\" MEDIO=\"4\"/>",
                "  </CARATULA>",
                "</DESPACHO_CARATULA>"
            };
        }

        /// <summary>
        /// Seeds a minimal caratula row with only DESPACHO and NOMBRE_IMPO_EXPO, so tests for
        /// items, SIMUP, USUARIO and replacement start with that despacho already loaded.
        /// </summary>
        private static void InsertarCaratula(CargadorPrueba cargador, string Numero, string Nombre)
        {
            cargador.Escalar("INSERT INTO CARATULA_CARATULA (DESPACHO, NOMBRE_IMPO_EXPO) VALUES ('" + Numero + "', '" + Nombre + "')");
        }

        [Fact]
        public void NoArrancaConLaBaseSinMigrarNiConOtroProcesoRETCorriendo()
        {
            // With CrearBaseNueva false, Apuntar and CreadorDbProcesoXml are skipped, so the
            // database stays as ServidorPrueba.BaseAnterior leaves it, without migration.
            using (CargadorPrueba cargador = new CargadorPrueba(CrearBaseNueva: false))
            {
                string archivo = cargador.Archivo(Despacho + ".USUARIO", "PC01");
                Assert.Contains("Se debe migrar la base de datos", cargador.Correr());
                // Refusing to start must leave the dropped file untouched in Entrada.
                Assert.True(File.Exists(archivo));
            }
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                string archivo = cargador.Archivo(Despacho + ".USUARIO", "PC01");
                string otro = Path.Combine(cargador.Servidor.Carpeta, "ProcesoRET");
                // A copy of /bin/sleep named ProcesoRET gives a process of that name that lives
                // for 60 seconds while 004 starts; the expected message names ProcesoRET.exe.
                File.Copy("/bin/sleep", otro);
                using (Process proceso = Process.Start(otro, "60"))
                {
                    try
                    {
                        Assert.Contains("proceso incompatible con este servicio: ProcesoRET.exe", cargador.Correr());
                    }
                    finally
                    {
                        // Killed in finally so the sleep process does not outlive a failed
                        // assertion.
                        proceso.Kill();
                    }
                }
                Assert.True(File.Exists(archivo));
            }
        }

        [Fact]
        public void InicializarRegistraBorraIndicesCambiaTiposConComaDecimalYRehaceLasVistas()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                // Both columns hold text, and the amount uses a decimal comma, so Inicializar has
                // to convert types with that separator.
                cargador.Escalar("CREATE TABLE CARATULA_VIEJA ([ID] int NOT NULL IDENTITY(1,1), [NRO_LINEA] nvarchar(200), [MONTO] nvarchar(200))");
                cargador.Escalar("INSERT INTO CARATULA_VIEJA (NRO_LINEA, MONTO) VALUES ('1', '12,5')");
                // An extra index and a dropped view give Inicializar something to remove and
                // something to rebuild.
                cargador.Escalar("CREATE NONCLUSTERED INDEX [IX_DESPACHO] ON [CARATULA_CARATULA] ([DESPACHO])");
                cargador.Escalar("DROP VIEW VistaItems");

                cargador.Correr();

                // Assert.Equal with a boxed int also compares the type, so a count only matches if
                // it comes back as int.
                Assert.Equal(1, cargador.Escalar("SELECT COUNT(*) FROM ProcesoRET_Log WHERE Log = 'Inicializar - Fin Inicializar'"));
                Assert.Equal(0, cargador.Escalar("SELECT COUNT(*) FROM sys.indexes WHERE name = 'IX_DESPACHO'"));
                // "12,5" must come back as decimal 12.5, so the comma is read as the decimal
                // point; the next line expects NRO_LINEA "1" as int 1.
                Assert.Equal(12.5m, cargador.Escalar("SELECT MONTO FROM CARATULA_VIEJA"));
                Assert.Equal(1, cargador.Escalar("SELECT NRO_LINEA FROM CARATULA_VIEJA"));
                // The pass must also add an IDN_DESPACHO column to the table.
                Assert.Equal(1, cargador.Escalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CARATULA_VIEJA' AND COLUMN_NAME = 'IDN_DESPACHO'"));
                Assert.Equal(1, cargador.Escalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'VistaItems' AND TABLE_TYPE = 'VIEW'"));
            }
        }

        [Fact]
        public void CadaTipoDeTablaTomaSuClavePrimaria()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                // Both tables are created without a primary key, so the pass has to add one.
                cargador.Escalar("CREATE TABLE CARATULA_LINEAS ([ID] int NOT NULL IDENTITY(1,1), [IDN_DESPACHO] nvarchar(200), [NRO_LINEA] int)");
                cargador.Escalar("CREATE TABLE ITEMS_LINEAS ([ID] int NOT NULL IDENTITY(1,1), [IDN_DESPACHO] nvarchar(200), [IDN_ITEM] nvarchar(20), [NRO_LINEA] int)");

                cargador.Correr();

                // Each of the five tables must end with a primary key named PK_ plus the table
                // name.
                foreach (string tabla in new[] { "CARATULA_CARATULA", "CARATULA_LINEAS", "ITEMS_ARTICULOS", "ITEMS_LINEAS", "ITEMS_SUBITEMS" })
                {
                    Assert.Equal("PK_" + tabla, cargador.Escalar("SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'PRIMARY KEY' AND TABLE_NAME = '" + tabla + "'"));
                }
                Assert.Equal(1, cargador.Escalar("SELECT COUNT(*) FROM sys.indexes WHERE name = 'IX_IDN_ITEM' AND object_id = OBJECT_ID('ITEMS_SUBITEMS')"));
                // Worked example of the keys: ITEMS_SUBITEMS takes (D,1,1) and (D,1,2) because
                // NRO_SUBITEM differs, and ITEMS_LINEAS takes (D,1,1) and (D,2,1) because IDN_ITEM
                // differs. Repeating (D,1,2) and (D,2,1) must throw, so each key spans these three
                // columns.
                cargador.Escalar("INSERT INTO ITEMS_SUBITEMS (IDN_DESPACHO, IDN_ITEM, NRO_SUBITEM) VALUES ('D', '1', '1')");
                cargador.Escalar("INSERT INTO ITEMS_SUBITEMS (IDN_DESPACHO, IDN_ITEM, NRO_SUBITEM) VALUES ('D', '1', '2')");
                cargador.Escalar("INSERT INTO ITEMS_LINEAS (IDN_DESPACHO, IDN_ITEM, NRO_LINEA) VALUES ('D', '1', 1)");
                cargador.Escalar("INSERT INTO ITEMS_LINEAS (IDN_DESPACHO, IDN_ITEM, NRO_LINEA) VALUES ('D', '2', 1)");
                Assert.Throws<SqlException>(() => cargador.Escalar("INSERT INTO ITEMS_SUBITEMS (IDN_DESPACHO, IDN_ITEM, NRO_SUBITEM) VALUES ('D', '1', '2')"));
                Assert.Throws<SqlException>(() => cargador.Escalar("INSERT INTO ITEMS_LINEAS (IDN_DESPACHO, IDN_ITEM, NRO_LINEA) VALUES ('D', '2', 1)"));
            }
        }

        [Fact]
        public void CaratulaRetCargaSusTablasCopiaElSimupYEntregaElPdf()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                // The SIMUP row exists before the pass, so its data must win over the names in the
                // file.
                cargador.Escalar("INSERT INTO SIMUP_CUIT (CuitDespachante, CuitImpoExpo, NombreImpoExpo, Despacho) VALUES ('20111111112', '30222222223', 'Del Simup SA', '" + Despacho + "')");
                cargador.Archivo("C" + Despacho + ".RET", Caratula(Despacho, "Del Archivo SA"));

                string salida = cargador.Correr();

                // The file says "Del Archivo SA", but the name and the despachante CUIT come from
                // the SIMUP_CUIT row.
                Assert.Equal("Del Simup SA", cargador.Escalar("SELECT NOMBRE_IMPO_EXPO FROM CARATULA_CARATULA WHERE DESPACHO = '" + Despacho + "'"));
                Assert.Equal("20111111112", cargador.Escalar("SELECT CUIT_DESPACHANTE FROM CARATULA_CARATULA WHERE DESPACHO = '" + Despacho + "'"));
                // "1500,50" is stored as decimal 1500.5.
                Assert.Equal(1500.5m, cargador.Escalar("SELECT MONTO_FOB FROM CARATULA_CARATULA WHERE DESPACHO = '" + Despacho + "'"));
                // "05/03/2021" is read day first as 5 March 2021 and stored at 09:00.
                Assert.Equal(new DateTime(2021, 3, 5, 9, 0, 0), cargador.Escalar("SELECT FECHA_OFICIALIZACION FROM CARATULA_CARATULA"));
                // 100.25 + 20 = 120.25. The sum is expected as a double; any other type becomes 0m
                // and fails the check.
                Assert.Equal(120.25m, cargador.Escalar("SELECT SUM(MONTO_CONCEPTO) FROM CARATULA_LIQUIDACIONES WHERE IDN_DESPACHO = '" + Despacho + "'") is double suma ? (decimal)suma : 0m);
                // MEDIO is kept as the text "4".
                Assert.Equal("4", cargador.Escalar("SELECT MEDIO FROM CARATULA_TRANSPORTE WHERE IDN_DESPACHO = '" + Despacho + "'"));
                // CargadorPrueba sets HabilitarEnvioMailPdf to "S" and PathPdf to "/pdf", so the
                // console line names the PDF as /pdf/ plus the importer CUIT plus the despacho
                // plus ".pdf".
                Assert.Contains("Mail a Importadores CUIT 30222222223, despacho " + Despacho + ", adjunto /pdf/30222222223/" + Despacho + ".pdf", salida);
            }
        }

        [Fact]
        public void ItemsRetCargaArticulosYSubitemsYCompletaLaCaratula()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                InsertarCaratula(cargador, Despacho, "Uno");
                cargador.Archivo("I" + Despacho + ".RET",
                    "<DESPACHO_ITEMS>",
                    "  <ITEM NRO_ITEM=\"1\" POSICION=\"8471.30.00\" CANTIDAD_DECLARADA=\"10\">",
                    "    <SUBITEMS><!-- un subitem --><SUBITEM NRO_SUBITEM=\"1\" PRECIO_UNITARIO=\"12,5\"/></SUBITEMS>",
                    "  </ITEM>",
                    "  <ITEM NRO_ITEM=\"2\" POSICION=\"8471.41.00\" CANTIDAD_DECLARADA=\"3\"/>",
                    "</DESPACHO_ITEMS>");
                // Items for a despacho that has no caratula row.
                string sinCaratula = cargador.Archivo("I21001IC04000999X.RET", "<DESPACHO_ITEMS><ITEM NRO_ITEM=\"1\"/></DESPACHO_ITEMS>");

                cargador.Correr();

                // Without a caratula the items file stays in Entrada for a later pass.
                Assert.True(File.Exists(sinCaratula));
                // Both ITEM elements count as articles, including the second one, which has no
                // SUBITEMS.
                Assert.Equal(2, cargador.Escalar("SELECT COUNT(*) FROM ITEMS_ARTICULOS WHERE IDN_DESPACHO = '" + Despacho + "'"));
                // The single subitem is tied to item "1"; the comment beside it inside SUBITEMS is
                // not loaded.
                Assert.Equal("1", cargador.Escalar("SELECT IDN_ITEM FROM ITEMS_SUBITEMS WHERE IDN_DESPACHO = '" + Despacho + "'"));
                Assert.Equal(12.5m, cargador.Escalar("SELECT PRECIO_UNITARIO FROM ITEMS_SUBITEMS"));
                // Loading the items marks the existing caratula as "Completo".
                Assert.Equal("Completo", cargador.Escalar("SELECT Estado FROM CARATULA_CARATULA WHERE DESPACHO = '" + Despacho + "'"));
            }
        }

        [Fact]
        public void SimupGuardaLosCuitYLosPoneEnLaCaratula()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                InsertarCaratula(cargador, Despacho, "Sin Simup");
                // The SIMUP lines are, in order, the despachante CUIT, the importer CUIT and the
                // importer name.
                cargador.Archivo(Despacho + ".SIMUP", "20111111112", "30222222223", "Importadora SA");

                cargador.Correr();

                Assert.Equal("Importadora SA", cargador.Escalar("SELECT NombreImpoExpo FROM SIMUP_CUIT WHERE Despacho = '" + Despacho + "'"));
                Assert.Equal("Importadora SA", cargador.Escalar("SELECT NOMBRE_IMPO_EXPO FROM CARATULA_CARATULA WHERE DESPACHO = '" + Despacho + "'"));
                Assert.Equal("30222222223", cargador.Escalar("SELECT CUIT_IMPO_EXPO FROM CARATULA_CARATULA WHERE DESPACHO = '" + Despacho + "'"));
            }
        }

        [Fact]
        public void EstadoVencimientoYTercerosGuardanUnaFilaPorLineaYSeProcesanLosEstados()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                // The state is written " ofic " with spaces and "canc" in lower case, to test how
                // the pass normalizes it.
                cargador.Archivo("100.ESTADO",
                    Despacho + "\t ofic \tR\t05/03/2021\tM1\t30222222223\t20111111112\t05/03/2021",
                    Despacho + "\tcanc\tV\t06/03/2021\tM2\t30222222223\t20111111112\t06/03/2021");
                cargador.Archivo("200.VENCIMIENTO", Despacho + "\t05/03/2021\t05/09/2021");
                cargador.Archivo("300.TERCEROS", string.Join("\t", new[] { "D1", "30222222223", "20111111112", "E1", "Estado", "", "05/03/2021", "05/09/2021", "", "", "B1", "Bloqueo", "EI", "Interno", "06/03/2021", "S", "parcial", "rechazo", "AFIP" }));

                cargador.Correr();

                // "canc" is stored upper case as "CANC".
                Assert.Equal("CANC", cargador.Escalar("SELECT ESTADODJAI FROM MovimientoEstadosDJAI WHERE MANIFIESTO = 'M2'"));
                // The oficialization date is stored as ISO text at 09:00.
                Assert.Equal("2021-03-05T09:00:00", cargador.Escalar("SELECT fechaoficializado FROM MovimientoEstadosDJAI WHERE MANIFIESTO = 'M1'"));
                // The due date "05/09/2021" becomes "20210905", and IdArchivoOrigen is "200", the
                // file name without its extension.
                Assert.Equal("20210905", cargador.Escalar("SELECT FECHAVENCIMIENTO FROM MovimientoVencimientosDJAI WHERE IdArchivoOrigen = '200'"));
                // The nineteenth field, "AFIP", lands in entidadbloq.
                Assert.Equal("AFIP", cargador.Escalar("SELECT entidadbloq FROM MovimientoTerceros WHERE idDecla = 'D1'"));
            }
        }

        [Fact]
        public void UsuarioPoneLaPrimeraLineaEnLaCaratula()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                InsertarCaratula(cargador, Despacho, "Uno");
                // The file name is lower case while the stored DESPACHO is upper case, and the
                // file has two lines.
                cargador.Archivo(Despacho.ToLower() + ".USUARIO", "PC01\\operador", "otra linea");

                cargador.Correr();

                // Only the first line is stored, and the name match ignores case.
                Assert.Equal("PC01\\operador", cargador.Escalar("SELECT HostNameUserName FROM CARATULA_CARATULA WHERE DESPACHO = '" + Despacho + "'"));
            }
        }

        [Fact]
        public void CadaArchivoTerminaEnProcesadosDescartadosOErrores()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                string bueno = cargador.Archivo("200.VENCIMIENTO", Despacho + "\t05/03/2021\t05/09/2021");
                // The hash is computed from the file's path in Entrada before the pass; the
                // processed copy is then named with "-" plus that hash.
                string hash = Alpha.Util.Cryptography.getHashCodeSHA1FromFullPath(bueno);
                // A name that is not a despacho number is discarded.
                cargador.Archivo("NOESNUMERO.USUARIO", "PC01");
                // A state line with only three fields is an error.
                cargador.Archivo("400.ESTADO", Despacho + "\tofic\tR");
                // A backup with the same name, left from an earlier pass, must not stop the new
                // file from being processed.
                File.WriteAllText(Path.Combine(cargador.Backup, "200.VENCIMIENTO"), "de una pasada anterior");

                // The console output of the pass must not contain this text.
                Assert.DoesNotContain("Password=prueba", cargador.Correr());

                Assert.True(File.Exists(Path.Combine(cargador.Backup, "200.VENCIMIENTO")));
                // The processed file moves to Procesados under its hashed name, and the log stores
                // the same hash.
                Assert.True(File.Exists(Path.Combine(cargador.Entrada, "Procesados", "200.VENCIMIENTO-" + hash)));
                Assert.Equal(hash, cargador.Escalar("SELECT Hash FROM ProcesoRET_ArchivosLog WHERE NombreArchivo = '200.VENCIMIENTO-" + hash + "'"));
                Assert.True(File.Exists(Path.Combine(cargador.Entrada, "Descartados", "NOESNUMERO.USUARIO")));
                Assert.True(File.Exists(Path.Combine(cargador.Entrada, "Errores", "400.ESTADO")));
                Assert.Equal("Faltan datos en el archivo de estado 400.ESTADO", cargador.Escalar("SELECT Error FROM ProcesoRET_ArchivosError WHERE Nombre = '400.ESTADO'"));
                // The pass also leaves a status file in the watched folder.
                Assert.True(File.Exists(Path.Combine(cargador.Entrada, "estadoprocesoret.info")));
            }
        }

        [Fact]
        public void UnaCaratulaYaCargadaSeReemplazaSoloConRegimenECoEG()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                // This number differs from Despacho in the two letters after the first five
                // characters ("EC" instead of "IC"); only this one is replaced.
                const string exportacion = "21001EC04000124L";
                InsertarCaratula(cargador, Despacho, "Vieja");
                InsertarCaratula(cargador, exportacion, "Vieja");
                cargador.Archivo("C" + Despacho + ".RET", Caratula(Despacho, "Nueva"));
                cargador.Archivo("C" + exportacion + ".RET", Caratula(exportacion, "Nueva"));

                cargador.Correr();

                // The caratula that was already loaded for Despacho keeps its old name and gets no
                // liquidations; the other is replaced, and its two liquidations are loaded.
                Assert.Equal("Vieja", cargador.Escalar("SELECT NOMBRE_IMPO_EXPO FROM CARATULA_CARATULA WHERE DESPACHO = '" + Despacho + "'"));
                Assert.Equal("Nueva", cargador.Escalar("SELECT NOMBRE_IMPO_EXPO FROM CARATULA_CARATULA WHERE DESPACHO = '" + exportacion + "'"));
                Assert.Equal(0, cargador.Escalar("SELECT COUNT(*) FROM CARATULA_LIQUIDACIONES WHERE IDN_DESPACHO = '" + Despacho + "'"));
                Assert.Equal(2, cargador.Escalar("SELECT COUNT(*) FROM CARATULA_LIQUIDACIONES WHERE IDN_DESPACHO = '" + exportacion + "'"));
            }
        }

        [Fact]
        public void UnArchivoEscritoHaceMenosDeUnMinutoQuedaParaLaProximaPasada()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                string archivo = cargador.Archivo("100.ESTADO", Despacho + "\tofic\tR\t05/03/2021\tM1\t30222222223\t20111111112\t05/03/2021");
                // Resetting the write time to now undoes the five-minute backdate from Archivo.
                File.SetLastWriteTime(archivo, DateTime.Now);

                cargador.Correr();

                // The fresh file stays in Entrada, and none of its rows are loaded.
                Assert.True(File.Exists(archivo));
                Assert.Equal(0, cargador.Escalar("SELECT COUNT(*) FROM MovimientoEstadosDJAI"));
            }
        }

        [Fact]
        public void LlamadasDeLaLibreriaQue004NoHace()
        {
            using (CargadorPrueba cargador = new CargadorPrueba())
            {
                string conexion = cargador.Servidor.CadenaConexion();
                Persistencia persistencia = Persistencia.getInstancia;

                string copia = Path.Combine(cargador.Servidor.Carpeta, "PROCESOXML.bak");
                persistencia.HacerBackup(conexion, "PROCESOXML", copia);
                Assert.True(new FileInfo(copia).Length > 0);

                // Calling twice must leave a single control row, and that row reflects the last
                // call as Licencia "1".
                persistencia.ActualizarControl(conexion, false);
                persistencia.ActualizarControl(conexion, true);
                Assert.Equal("1", cargador.Escalar("SELECT Licencia FROM ProcesoRET_Control"));
                Assert.Equal(1, cargador.Escalar("SELECT COUNT(*) FROM ProcesoRET_Control"));

                persistencia.InsertarError("Falla de prueba", "7", conexion);
                // The line number passed as "7" is stored as text.
                Assert.Equal("7", cargador.Escalar("SELECT Linea FROM ProcesoRET_Errores WHERE Error = 'Falla de prueba'"));

                DateTime primera = persistencia.InsertarItemPendiente("I1.RET", "H1", "/entrada", conexion);
                // The pause is longer than one second, the resolution of the "s" format. Equal
                // timestamps show that the second insert returned the stored time instead of a new
                // one.
                System.Threading.Thread.Sleep(1100);
                Assert.Equal(primera.ToString("s"), persistencia.InsertarItemPendiente("I1.RET", "H1", "/entrada", conexion).ToString("s"));
                persistencia.EliminarItemPendiente("I1.RET", "H1", "/entrada", conexion);
                // Deleting with the same name, hash and folder removes the pending row.
                Assert.Equal(0, cargador.Escalar("SELECT COUNT(*) FROM ProcesoRET_ItemsPendientes"));

                string ret = Rutas.ArchivoNuevo(cargador.Servidor.Carpeta, "C" + Despacho + ".RET", Caratula(Despacho, "Uno"));
                // Obtener returns the CARATULA attributes in document order; the child elements
                // are not included.
                Assert.Equal(new[] { "DESPACHO", "CUIT_IMPO_EXPO", "TIPO_IMPO_EXPO", "NOMBRE_IMPO_EXPO", "FECHA_OFICIALIZACION", "MONTO_FOB" }, CaratulaXML.getInstancia.Obtener(ret).Select(a => a.Name));

                // Con la tabla de control, Inicializar ya no borra los índices.
                cargador.Escalar("CREATE NONCLUSTERED INDEX [IX_DESPACHO] ON [CARATULA_CARATULA] ([DESPACHO])");
                cargador.Correr();
                Assert.Equal(1, cargador.Escalar("SELECT COUNT(*) FROM sys.indexes WHERE name = 'IX_DESPACHO'"));

                // La salida del procedimiento se pide dos veces con el mismo comando, y puede volver nula.
                using (SqlManager sql = new SqlManager(conexion))
                {
                    sql.CommandText = "VersionBD";
                    sql.CommandType = System.Data.CommandType.StoredProcedure;
                    // The first result is discarded. The next call on the same command must still
                    // return "3.00".
                    sql.EjecutarNonQueryConOutput<string>("Version", System.Data.SqlDbType.VarChar, 25);
                    Assert.Equal("3.00", sql.EjecutarNonQueryConOutput<string>("Version", System.Data.SqlDbType.VarChar, 25));
                    // After the procedure sets its output to NULL, the call returns null instead
                    // of throwing.
                    cargador.Escalar("ALTER PROCEDURE [dbo].[VersionBD] @Version Varchar(25) = '' Output As Set @Version = NULL");
                    Assert.Null(sql.EjecutarNonQueryConOutput<string>("Version", System.Data.SqlDbType.VarChar, 25));
                }
            }
        }
    }
}
