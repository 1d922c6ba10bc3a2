/*
 * Writes loaded records and run bookkeeping into SQL Server through one shared Persistencia
 * instance. Before data is written, it asks Estructura to check or create the tables, columns and
 * keys it needs. Each record arrives as a list of Campo and becomes an INSERT. For the caratula
 * table, a DESPACHO that already exists becomes an UPDATE instead, and a new caratula is then
 * filled in from SIMUP_CUIT. Log, error, file, pending-item and control rows each call an
 * Estructura Crear method before their parameterized insert. Inicializar runs once per instance to
 * drop indexes, check the whole structure and run the view scripts; other methods delete, re-check
 * or load data by despacho number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using BaseDatos;
using System.Security.Cryptography;
using ProcesoRETCargador.Lectura;
using System.Globalization;
using System.Reflection;

namespace ProcesoRETCargador
{
    /// <summary>
    /// Clase que contiene la lógica referente a la persistencia de los datos.
    /// </summary>
    public class Persistencia
    {
        /// <summary>
        /// SeHaMigrado compares this against the integer part of the version that the database
        /// reports.
        /// </summary>
        private const int versionMinima = 3;

        /// <summary>
        /// Backing field for getInstancia. It stays null until the getter first reads it.
        /// </summary>
        private static Persistencia Instancia;

        /// <summary>
        /// Constructor Privado
        /// </summary>
        private Persistencia() {
            // Inicio starts true so that the first Inicializar call does its work and later calls
            // do nothing.
            Inicio = true;
        }

        /// <summary>
        /// Indica si es la primera vez que se pregunta por la tabla.
        /// </summary>
        public bool Inicio { get; set; }

        /// <summary>
        /// Obtiene la unica instancia de la clase.
        /// </summary>
        public static Persistencia getInstancia {
            get
            {
                // The instance is created on the first read and reused on every later read, so
                // Inicio and any other state is shared by all callers.
                if (Instancia == null) {
                    Instancia = new Persistencia();
                }
                return Instancia;
            }
        }
        
        /// <summary>
        /// Indica si la base de datos tiene actualizada la estructura de las tablas en la version minima esperada.
        /// </summary>
        /// <returns></returns>
        public bool SeHaMigrado(String ConnectionString) {
            // Receives the output parameter "Version" (VarChar, 25) of the VersionBD stored
            // procedure.
            String Version;
            using (SqlManager objSql = new SqlManager(ConnectionString)) {
                objSql.CommandText = "VersionBD";
                objSql.CommandType = CommandType.StoredProcedure;
                Version = objSql.EjecutarNonQueryConOutput<String>("Version", SqlDbType.VarChar, 25);
            }

            // Takes only the text before the first dot: "3.7" gives 3, and 3 >= versionMinima (3)
            // returns true. If the version has no dot, IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException. Text before the dot that is not numeric makes int.Parse
            // throw FormatException.
            int numeroVersion = int.Parse(Version.Substring(0,Version.IndexOf('.')));

            return (numeroVersion >= versionMinima);            
        }

        public bool ChequearLicencia() {
            // Looks up a COM class by ProgID and creates it. If the ProgID is not registered,
            // GetTypeFromProgID returns null and CreateInstance throws.
            Type objetoCom = Type.GetTypeFromProgID("alphadll2.cls_main");
            object instanciaObjetoCom = Activator.CreateInstance(objetoCom);
            // Late-binds the COM method with two arguments and casts its result to bool. The cast
            // throws if the method returns anything other than a boolean.
            return (bool)objetoCom.InvokeMember("csys_validate",
                    BindingFlags.InvokeMethod,
                    null,
                    instanciaObjetoCom,
                    new object[] { "11", true });

        }


        /// <summary>
        /// Chequea si existe una tabla, si no existe la crea.
        /// Luego chequea si existe la clave primaria, si no existe la crea.
        /// </summary>
        /// <param name="NombreTabla">Nombre de la tabla a verificar la existencia.</param>
        public void ChequearExistenciaTabla(String NombreTabla,String ConnectionString) {
            // A missing table is created whole by AgregarTabla. Only an existing table is checked
            // for the ID column, because a newly added table is left to AgregarTabla's own layout.
            if (!Estructura.getInstancia.ExisteTabla(NombreTabla,ConnectionString)) {
                Estructura.getInstancia.AgregarTabla(NombreTabla,ConnectionString);
            }
            else {//Si la tabla ya existía, comprobar que contenga las columnas que tienen que existir.
                if (!Estructura.getInstancia.ExisteColumna(NombreTabla, "ID",ConnectionString)) {
                   Estructura.getInstancia.AgregarColumna(NombreTabla,"ID",ConnectionString);           
                }
            }

            //Comprueba que exista las columnas comunes de todas las tablas. Fecha de carga y estado
            if(!Estructura.getInstancia.ExisteColumna(NombreTabla, "FechaCarga",ConnectionString))
                   Estructura.getInstancia.AgregarColumna(NombreTabla, "FechaCarga", ConnectionString);
                        
            // Only the caratula table gets the Estado column. ActualizarEstadoCompletoCaratula
            // later sets this column to 'Completo'.
            if (NombreTabla == Estructura.getInstancia.TablaCaratula && !Estructura.getInstancia.ExisteColumna(NombreTabla, "Estado", ConnectionString))
                   Estructura.getInstancia.AgregarColumna(NombreTabla,"Estado",ConnectionString);
                        
            // The primary key is checked last, after the ID column is guaranteed on existing
            // tables, so CrearClavePrimaria can rely on the columns added above.
            if (!Estructura.getInstancia.TieneClavePrimaria(NombreTabla,ConnectionString)) {
                Estructura.getInstancia.CrearClavePrimaria(NombreTabla, ConnectionString);        
            }
        }

        /// <summary>
        /// Crea el campo si no existe y cambia el tipo de ser necesario.
        /// </summary>
        /// <param name="NombreTabla"></param>
        /// <param name="NombreColumna"></param>
        public void ChequearExistenciaCampo(String NombreTabla, String NombreColumna,String ConnectionString) {
            // A column added here is also logged in the added-columns table through
            // InsertarRegistroCampoNuevo. An existing column only goes through the TipoCambiado
            // check.
            if (!Estructura.getInstancia.ExisteColumna(NombreTabla, NombreColumna,ConnectionString)) {
                    Estructura.getInstancia.AgregarColumna(NombreTabla, NombreColumna,ConnectionString);
                    InsertarRegistroCampoNuevo(NombreTabla, NombreColumna,ConnectionString);
            }
            else {
                // When TipoCambiado reports false for an existing column, AgregarTipoCambiado is
                // called for that table and column.
                if (!Estructura.getInstancia.TipoCambiado(NombreTabla, NombreColumna,ConnectionString))
                   Estructura.getInstancia.AgregarTipoCambiado(NombreTabla, NombreColumna,ConnectionString);
            }
        }


        /// <summary>
        /// Entry point for one record. Non-caratula tables are always inserted. For the caratula
        /// table, DESPACHO decides between update and insert. Any exception is logged rather than
        /// rethrown.
        /// </summary>
        public void InsertarRegistro(String NombreTabla, List<Campo> Campos, String ConnectionString) {
            try
            {
                // If the caratula record has no DESPACHO field, campoDespacho is null and nothing
                // is written.
                if (NombreTabla == Estructura.getInstancia.TablaCaratula)
                {
                    // SingleOrDefault throws InvalidOperationException if the list holds DESPACHO
                    // twice. The catch below then logs that message.
                    Campo campoDespacho = Campos.SingleOrDefault(c => c.Nombre == "DESPACHO");
                    if (campoDespacho != null)
                    {
                        // An existing caratula with the same DESPACHO is overwritten in place. A
                        // new one is inserted and then filled in with CUIT data from SIMUP_CUIT,
                        // which needs the row to exist first.
                        if (Estructura.getInstancia.ExisteCaratula(campoDespacho.Valor, ConnectionString))
                        {
                            ActualizarCaratula(NombreTabla, Campos, ConnectionString);
                        }
                        else
                        {
                            Insertar(NombreTabla, Campos, ConnectionString);
                            CargarDatosSimup(campoDespacho.Valor, ConnectionString);
                        }
                    }
                }
                else
                {
                    Insertar(NombreTabla, Campos, ConnectionString);
                }
            }
            catch (Exception e) {
                // Runs Estructura's LimpiarMemoria and CrearTablaErrores before the error row is
                // written. An exception thrown while logging here is not caught and reaches the
                // caller.
                Estructura.getInstancia.LimpiarMemoria();
                Estructura.getInstancia.CrearTablaErrores(ConnectionString);
                
                using (SqlManager objSql = new SqlManager(ConnectionString))
                {
                    // This insert fills only Error and FechaCarga, with the exception message and
                    // the current DateTime. It writes to a fixed table name instead of
                    // TablaErrores.
                    objSql.CommandText = "Insert into ProcesoRET_Errores (Error,FechaCarga) values (@Mensaje,@Fecha)";
                    objSql.AgregarParametro("Mensaje", e.Message);
                    objSql.AgregarParametro("Fecha", DateTime.Now);
                    objSql.EjecutarQuery();
                }
            }
        }

        /// <summary>
        /// Se carga la informacion extra de la caratula.
        /// </summary>
        /// <param name="despacho"></param>
        private void CargarDatosSimup(String despacho,String ConnectionString) {
            DataSet dsCampos;
            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                // Reads the CUIT data for the despacho. Only the first returned row is used, and
                // nothing changes when no row matches.
                objSql.CommandText = "SELECT * FROM SIMUP_CUIT WHERE Despacho=@Despacho";
                objSql.AgregarParametro("Despacho", despacho);
                dsCampos = objSql.EjecutarQuery();
            }

            if(dsCampos.Tables[0].Rows.Count >0){
                DataRow dr = dsCampos.Tables[0].Rows[0];
                // The values are taken as text through ToString, so a DBNull column becomes an
                // empty string in the update.
                string cuitDespachante = dr["CuitDespachante"].ToString();
                string cuitImpoExpo = dr["CuitImpoExpo"].ToString();
                string nombreImpoExpo = dr["NombreImpoExpo"].ToString();
                using (SqlManager objSql = new SqlManager(ConnectionString))
                {
                    // Copies the three SIMUP values onto the caratula row with the same DESPACHO.
                    // InsertarRegistro calls this only after Insertar has created that row.
                    objSql.CommandText = "UPDATE " + Estructura.getInstancia.TablaCaratula + " SET CUIT_DESPACHANTE=@CuitDespachante,CUIT_IMPO_EXPO=@CuitImpoExpo,NOMBRE_IMPO_EXPO=@NombreImpoExpo WHERE DESPACHO=@Despacho";
                    objSql.AgregarParametro("CuitDespachante", cuitDespachante);
                    objSql.AgregarParametro("CuitImpoExpo", cuitImpoExpo);
                    objSql.AgregarParametro("NombreImpoExpo", nombreImpoExpo);
                    objSql.AgregarParametro("Despacho", despacho);
                    objSql.EjecutarNonQuery();
                }
                
            }
        }
        /// <summary>
        /// Inserta un registro en la tabla indicada.
        /// </summary>
        /// <param name="NombreTabla"></param>
        /// <param name="Campos"> Lista de clave valor con Nombre y Valores los campos a insertar.</param>
        private void Insertar(String NombreTabla, List<Campo> Campos,String ConnectionString){
            // The FechaCarga field is appended to the caller's own list, so the list passed in
            // grows by one entry on every call.
            DateTime Ahora = DateTime.Now;
            Campo CampoFechaCarga = new Campo();
            CampoFechaCarga.Nombre = "FechaCarga";
            // Format "s" gives the sortable pattern yyyy-MM-ddTHH:mm:ss with invariant culture,
            // regardless of the machine's locale.
            CampoFechaCarga.Valor = Ahora.ToString("s",CultureInfo.InvariantCulture);
            Campos.Add(CampoFechaCarga);

            
            clsSQL BasedeDatos = new clsSQL(ConnectionString);

            String cNombreCampos = "(";
            String cValorCampos = "(";
            Boolean primerCampo = true;
            // Builds the column list and the values list in step. For fields A and B the columns
            // become ([A],[B],[FechaCarga]), and each value is whatever TiposDato returns for that
            // column name and raw value.
            foreach (Campo camp in Campos) {
                if (primerCampo) {
                    cNombreCampos += DelimitarNombre(camp.Nombre);                                                          
                    // The values are spliced into the SQL text as literals produced by
                    // getValorSegunTipo, not sent as parameters.
                    cValorCampos += TiposDato.getInstancia.getValorSegunTipo(camp.Nombre, camp.Valor);                   
                    primerCampo = false;
                }
                else{
                    cNombreCampos += "," + DelimitarNombre(camp.Nombre);
                    cValorCampos += "," + TiposDato.getInstancia.getValorSegunTipo(camp.Nombre, camp.Valor);
                }
            }

            cNombreCampos += ")";
            cValorCampos += ")";
            // The strings are joined with no spaces, e.g. Insert into T([A])values(...). SQL
            // Server accepts this because the parentheses separate the tokens.
            BasedeDatos.EjecutarQuerySinTimeout("Insert into " + NombreTabla + cNombreCampos + "values" + cValorCampos);
        }

        /// <summary>
        /// Rebuilds every column of an existing caratula, including DESPACHO and a fresh
        /// FechaCarga, as one UPDATE keyed on DESPACHO.
        /// </summary>
        private void ActualizarCaratula(String NombreTabla, List<Campo> Campos,String ConnectionString) { 
            DateTime Ahora = DateTime.Now;
            Campo CampoFechaCarga = new Campo();
            CampoFechaCarga.Nombre = "FechaCarga";
            CampoFechaCarga.Valor = Ahora.ToString("s",CultureInfo.InvariantCulture);
            // As in Insertar, the caller's list gains a FechaCarga entry.
            Campos.Add(CampoFechaCarga);

            clsSQL BasedeDatos = new clsSQL(ConnectionString);

            String Despacho = "";
            string campos = "";
            Boolean primerCampo = true;
            foreach(Campo camp in Campos){
                // If DESPACHO appears more than once, the last value wins for the WHERE clause.
                // Every occurrence still goes into the SET list.
                if (camp.Nombre == "DESPACHO") {
                    Despacho = camp.Valor;
                }

                // The primerCampo flag puts a comma before every entry except the first: A = 1,B =
                // 'x'.
                if (primerCampo)
                {
                    primerCampo = false;
                }
                else {
                    campos += ",";

                }
                campos += DelimitarNombre(camp.Nombre) + " = " + TiposDato.getInstancia.getValorSegunTipo(camp.Nombre,camp.Valor);;
            }
            
            // Single quotes in the despacho are doubled, so O'B becomes 'O''B'. If no DESPACHO
            // field was found, the WHERE compares against an empty string.
            BasedeDatos.EjecutarQuerySinTimeout("Update " + NombreTabla + " set " + campos + " where DESPACHO = '" + (Despacho ?? "").Replace("'", "''") + "'");       
           
        }

        /// <summary>
        /// Delimita un nombre de columna para usarlo dentro de una sentencia SQL.
        /// </summary>
        /// <param name="nombre"></param>
        /// <returns></returns>
        private static String DelimitarNombre(String nombre) {
            // Wraps the name in square brackets and doubles any closing bracket inside it, so a]b
            // becomes [a]]b], and null becomes [].
            return "[" + (nombre ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Agrega un log a la tabla de archivos
        /// </summary>
        /// <param name="NombreArchivo">Nombre del archivo</param>
        /// <param name="Hash">Hash del archivo</param>
        /// <param name="TamañoArchivoMB">Tamaño del archivo en MB</param>
        /// <param name="TamañoArchivoKB">Tamaño del archivo en KB</param>
        /// <param name="CantidadMinutosProcesamiento">Cantidad de Minutos que tardo en proc el archivo</param>
        /// <param name="CantidadSegundosProcesamiento">Cantidad de Segundos que tardo en proc el archivo</param>
        public void InsertarLogArchivos(String NombreArchivo, String Hash, Double TamañoArchivoMB, Double TamañoArchivoKB, Double CantidadMinutosProcesamiento,Double CantidadSegundosProcesamiento, String ConnectionString)
        {
            // Calls CrearTablaLogArchivos before every insert, so callers need no setup step.
            Estructura.getInstancia.CrearTablaLogArchivos(ConnectionString);
            String tabla = Estructura.getInstancia.TablaArchivosLog;

            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                // Sizes and durations are passed as Double parameters. This insert sends no
                // FechaCarga.
                objSql.CommandText = "Insert into " + tabla + " (NombreArchivo,Hash,TamañoArchivoMB,TamañoArchivoKB,CantidadMinutosProcesamiento,CantidadSegundosProcesamiento) values (@NombreArchivo,@Hash ,@MB,@KB,@Minutos,@Segundos)";
                objSql.AgregarParametro("NombreArchivo", NombreArchivo);
                objSql.AgregarParametro("Hash", Hash);
                objSql.AgregarParametro("MB", TamañoArchivoMB);
                objSql.AgregarParametro("KB", TamañoArchivoKB);
                objSql.AgregarParametro("Minutos", CantidadMinutosProcesamiento);
                objSql.AgregarParametro("Segundos", CantidadSegundosProcesamiento);

                objSql.EjecutarNonQuery();
            }

        }

        /// <summary>
        /// Agrega un log a la tabla y le pone la fecha de carga a la que se ejecuta el metodo.
        /// </summary>
        /// <param name="Log"></param>
        public void InsertarLog(String Log,String ConnectionString) {
            // Same pattern as the other log methods: the Crear call first, then a parameterized
            // insert with FechaCarga as "s"-formatted text.
            Estructura.getInstancia.CrearTablaLog(ConnectionString);
            DateTime Ahora = DateTime.Now;
            String Fecha = Ahora.ToString("s", CultureInfo.InvariantCulture);
            String tabla = Estructura.getInstancia.TablaLog;

            using (SqlManager objSql = new SqlManager(ConnectionString)){
                objSql.CommandText = "Insert into " + tabla + " (Log,FechaCarga) values (@Log,@Fecha)";
                objSql.AgregarParametro("Log", Log);
                objSql.AgregarParametro("Fecha", Fecha);

                objSql.EjecutarNonQuery();
            }
        }

        /// <summary>
        /// Agregar una linea a la tabla de Errores y le pone la feccha de carga a la que se ejecuta el metodo
        /// </summary>
        /// <param name="Error"></param>
        /// <param name="Linea"></param>
        public void InsertarError(String Error, String Linea,String ConnectionString) {
            // The error line text is stored next to the message, and the date is sent as "s" text
            // rather than as a DateTime.
            Estructura.getInstancia.CrearTablaErrores(ConnectionString);
            DateTime Ahora = DateTime.Now;
            String Fecha = Ahora.ToString("s", CultureInfo.InvariantCulture);
            String tabla = Estructura.getInstancia.TablaErrores;

            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "Insert into " + tabla + " (Error,Linea,FechaCarga) values (@Error,@Linea,@F)";
                objSql.AgregarParametro("Error", Error);
                objSql.AgregarParametro("Linea", Linea);
                objSql.AgregarParametro("F", Fecha);

                objSql.EjecutarNonQuery();
            }

        }

        /// <summary>
        /// Agregar un archivo a la tabla de Errores
        /// </summary>
        /// <param name="Archivo">Nombre del Archivo que dió error</param>
        /// <param name="Hash">Hash del archivo que dió error</param>
        /// <param name="Error">Mensaje de error</param>
        /// <param name="Linea">Linea que produjo el error</param>
        public void InsertarArchivoError(String Archivo, String Hash, String Error, String Linea, String RutaArchivo,String ConnectionString)
        {
            // Records a failed file by name, hash, error message, failing line and path, calling
            // CrearTablaArchivosError first.
            Estructura.getInstancia.CrearTablaArchivosError(ConnectionString);
            DateTime Ahora = DateTime.Now;
            String Fecha = Ahora.ToString("s", CultureInfo.InvariantCulture);
            String tabla = Estructura.getInstancia.TablaArchivosError;

            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "Insert into " + tabla + " (Nombre,Hash,Error,Linea,Ruta,FechaCarga) values (@Archivo,@Hash,@Error,@Linea,@RutaArchivo,@F)";
                objSql.AgregarParametro("Archivo", Archivo);
                objSql.AgregarParametro("Hash", Hash);
                objSql.AgregarParametro("Error", Error);
                objSql.AgregarParametro("Linea", Linea);
                objSql.AgregarParametro("RutaArchivo", RutaArchivo);
                objSql.AgregarParametro("F", Fecha);

                objSql.EjecutarNonQuery();
            }

        }


        /// <summary>
        /// Registers a file as pending if it is not there yet and returns its load time. A file
        /// counts as the same only when Nombre, Hash and Ruta all match.
        /// </summary>
        public DateTime InsertarItemPendiente(String Nombre, String Hash,String Ruta,String ConnectionString)
        {
            Estructura.getInstancia.CrearTablaItemsPendientes(ConnectionString);
            
            // One SqlManager runs both the lookup and the insert. The insert adds its parameters
            // under the same names used by the lookup.
            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "Select * from " + Estructura.getInstancia.TablaItemsPendientes + " where Nombre = @Nombre and Hash = @Hash and Ruta = @Ruta";
                objSql.AgregarParametro("Nombre", Nombre);
                objSql.AgregarParametro("Hash", Hash);
                objSql.AgregarParametro("Ruta", Ruta);
                DataSet ds = objSql.EjecutarQuery();

                // On first registration the method returns the in-memory DateTime.Now, while the
                // stored text keeps only whole seconds. Later calls return the stored value.
                if (ds.Tables[0].Rows.Count == 0)
                {
                    DateTime Ahora = DateTime.Now;
                    String Fecha = Ahora.ToString("s", CultureInfo.InvariantCulture);
                    objSql.CommandText = "Insert into " + Estructura.getInstancia.TablaItemsPendientes + " (Nombre,Hash,Ruta,FechaCarga) values (@Nombre,@Hash,@Ruta,@F)";
                    objSql.AgregarParametro("Nombre", Nombre);
                    objSql.AgregarParametro("Hash", Hash);
                    objSql.AgregarParametro("Ruta", Ruta);
                    objSql.AgregarParametro("F", Fecha);
                    objSql.EjecutarNonQuery();
                    return Ahora;
                }
                else {
                    // Takes FechaCarga from the first matching row and casts it to DateTime. The
                    // cast throws unless the column comes back as a DateTime.
                    return (DateTime)ds.Tables[0].Rows[0]["FechaCarga"]; 
                }
            }
            
        }

        public void EliminarItemPendiente(String Nombre, String Hash, String Ruta, String ConnectionString) {
            // Checks that the table exists without creating it, so a database with no pending
            // table is left unchanged.
            if (Estructura.getInstancia.ExisteTabla(Estructura.getInstancia.TablaItemsPendientes, ConnectionString)){
                using (SqlManager objSql = new SqlManager(ConnectionString))
                {
                    objSql.CommandText = "Select * from " + Estructura.getInstancia.TablaItemsPendientes + " where Nombre = @Nombre and Hash = @Hash and Ruta = @Ruta";
                    objSql.AgregarParametro("Nombre", Nombre);
                    objSql.AgregarParametro("Hash", Hash);
                    objSql.AgregarParametro("Ruta", Ruta);
                    DataSet ds = objSql.EjecutarQuery();
                    // The delete runs only when the select found a match. It uses the same
                    // three-column key as InsertarItemPendiente.
                    if (ds.Tables[0].Rows.Count > 0) {
                        objSql.CommandText = "Delete from " + Estructura.getInstancia.TablaItemsPendientes + " where Nombre = @Nombre and Hash = @Hash and Ruta = @Ruta";
                        objSql.AgregarParametro("Nombre", Nombre);
                        objSql.AgregarParametro("Hash", Hash);
                        objSql.AgregarParametro("Ruta", Ruta);
                        objSql.EjecutarNonQuery();
                    }

                }
            }
        }
        /// <summary>
        /// Inserta en la tabla de registro de columnas que tuvieron algun cambio.
        /// </summary>
        /// <param name="Tabla"></param>
        /// <param name="ColumnaAgregada"></param>
        public void InsertarRegistroCampoNuevo(String Tabla, String ColumnaAgregada, String ConnectionString) {
            // Writes one row per column that ChequearExistenciaCampo had to add, with the table,
            // the column and the current DateTime.
            Estructura.getInstancia.CrearTablaNuevosCampos(ConnectionString);            
            String tabla = Estructura.getInstancia.TablaColumnasAgregadas;
            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "Insert into " + tabla + " (Tabla,Columna,FechaCarga) values (@Tabla,@ColumnaAgregada,@Fecha)";
                objSql.AgregarParametro("Tabla", Tabla);
                objSql.AgregarParametro("ColumnaAgregada", ColumnaAgregada);
                objSql.AgregarParametro("Fecha", DateTime.Now);
                
                objSql.EjecutarNonQuery();
            }
            
        }

        /// <summary>
        /// Actualiza la tabla control con la fecha y hora a la que se ejecuto el conector.
        /// </summary>
        public void ActualizarControl(String ConnectionString,Boolean Licencia) {
            String lic = "";
            // The flag is stored as the text "1" or "0".
            if (Licencia)
            {
                lic = "1";
            }
            else {
                lic = "0";
            }
            // CrearTablaControl is called here. BorrarIndicesExistentes uses whether the control
            // table exists to decide if indexes are dropped.
            Estructura.getInstancia.CrearTablaControl(ConnectionString);
            String tabla = Estructura.getInstancia.TablaControl;
            DateTime ahora = DateTime.Now;
            String fecha = ahora.ToString("s", CultureInfo.InvariantCulture);
            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "Select * from " + tabla;
                DataSet ds = objSql.EjecutarQuery();
                // Inserts only when the table is empty. Otherwise the UPDATE has no WHERE, so
                // every row in the table gets the same Fecha and Licencia.
                if (ds.Tables[0].Rows.Count == 0)
                {
                    objSql.CommandText = "Insert into " + tabla + " (Fecha,Licencia) values (@F,@L)";
                    objSql.AgregarParametro("F", fecha);
                    objSql.AgregarParametro("L", lic);
                    objSql.EjecutarNonQuery();
                }
                else {
                    objSql.CommandText = "Update " + tabla + " set Fecha = @F,Licencia = @L";
                    objSql.AgregarParametro("F", fecha);
                    objSql.AgregarParametro("L", lic);
                    objSql.EjecutarNonQuery();
                }
            }
            
        }

        #region Borrar

        /// <summary>
        /// Metodo que borra una caratula en todas las tablas del sistema.
        /// </summary>
        /// <param name="Despacho"></param>
        public void BorrarCaratula(String Despacho,String ConnectionString) {
            // Lists all tables in the database and filters them through Estructura, so the method
            // needs no fixed list of caratula tables.
            clsSQL basedatos = new clsSQL(ConnectionString);
            List<String> Tablas = basedatos.ObtenerTablas();

            foreach (String tablaNombre in Tablas) {
                // The main caratula table is excluded, so the caratula row itself survives and
                // only its related tables are cleared.
                if (Estructura.getInstancia.EsTablaCaratula(tablaNombre) && tablaNombre!=Estructura.getInstancia.TablaCaratula) {
                        
                    // A table with IDN_DESPACHO is cleared by that column, and DESPACHO is tried
                    // only if IDN_DESPACHO is missing. Tables with neither column are skipped.
                    if(Estructura.getInstancia.ExisteColumna(tablaNombre,"IDN_DESPACHO",ConnectionString)){
                        using (SqlManager objSql = new SqlManager(ConnectionString))
                        {
                            objSql.CommandText = "delete from " + tablaNombre + " where IDN_DESPACHO = @Despacho";
                            objSql.AgregarParametro("Despacho", Despacho);
                            objSql.EjecutarNonQuery();
                        }
                    }
                    else if(Estructura.getInstancia.ExisteColumna(tablaNombre,"DESPACHO",ConnectionString)){
                            using (SqlManager objSql = new SqlManager(ConnectionString))
                            {
                                objSql.CommandText = "delete from " + tablaNombre + " where DESPACHO = @Despacho";
                                objSql.AgregarParametro("Despacho", Despacho);
                                objSql.EjecutarNonQuery();
                            }
                        }   
                }
            }

        }

        /// <summary>
        /// Metodo que borra un item en todas las tablas del sistema.
        /// </summary>
        /// <param name="Despacho"></param>
        /// <param name="ConnectionString"></param>
        public void BorrarItems(String Despacho, String ConnectionString)
        {
            // Same table scan as BorrarCaratula, but for item tables.
            clsSQL basedatos = new clsSQL(ConnectionString);
            List<String> Tablas = basedatos.ObtenerTablas();

            foreach (String tablaNombre in Tablas)
            {
                // Every item table, the main one included, is cleared. Only tables with an
                // IDN_DESPACHO column are touched.
                if (Estructura.getInstancia.EsTablaItems(tablaNombre))
                {                    
                    if (Estructura.getInstancia.ExisteColumna(tablaNombre, "IDN_DESPACHO", ConnectionString))
                    {
                        using (SqlManager objSql = new SqlManager(ConnectionString))
                        {
                            objSql.CommandText = "delete from " + tablaNombre + " where IDN_DESPACHO = @Despacho";
                            objSql.AgregarParametro("Despacho", Despacho);
                            objSql.EjecutarNonQuery();
                        }
                    }                    
                }
            }
        }


        /// <summary>
        /// Uses the fixed table name caratula_caratula rather than Estructura's TablaCaratula. It
        /// sets the Estado column that ChequearExistenciaTabla adds.
        /// </summary>
        public void ActualizarEstadoCompletoCaratula(String Despacho, String ConnectionString)
        {
            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "update caratula_caratula set Estado = 'Completo' where DESPACHO = @Despacho";
                objSql.AgregarParametro("Despacho", Despacho);
                objSql.EjecutarNonQuery();
            }
        }   

        #endregion

        /// <summary>
        /// Devuelve si una caratula debe de procesarse o no 
        /// </summary>
        /// <param name="Despacho"></param>
        /// <returns></returns>
        public Boolean ProcesarCaratula(String Despacho, String ConnectionString) {
            // Returns true for a despacho that is not yet in the caratula table. For one already
            // loaded, it returns true only when characters 5 and 6 (zero-based) are EG or EC.
            DataSet ds;
            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "Select * from " + Estructura.getInstancia.TablaCaratula + " where DESPACHO = @Despacho";
                objSql.AgregarParametro("Despacho", Despacho);
                ds = objSql.EjecutarQuery();
            }
            
            if (ds.Tables[0].Rows.Count == 0)
            {                
                return true;
            }
            else {
                // Example: ABCDEec123 gives Substring(5, 2) = "ec", which upper-cases to "EC", so
                // the result is true. When a row exists, Despacho must have at least seven
                // characters or Substring throws.
                if (Despacho.Substring(5, 2).ToUpper() == "EG" || Despacho.Substring(5, 2).ToUpper() == "EC")
                {
                    return true;
                }
                else {
                    return false;
                }
            }
        }
         

        /// <summary>
        /// Devuelve si un item debe de procesarse o no 
        /// </summary>
        /// <param name="Despacho"></param>
        /// <returns></returns>
        public Boolean ProcesarItem(String Despacho, String ConnectionString)
        {
            // Same rule as ProcesarCaratula, but existence is checked in the items table by
            // IDN_DESPACHO.
            DataSet ds;
            using (SqlManager objSql = new SqlManager(ConnectionString)){
                objSql.CommandText = "Select * from " + Estructura.getInstancia.TablaItems + " where IDN_DESPACHO = @Despacho";
                objSql.AgregarParametro("Despacho", Despacho);
                ds = objSql.EjecutarQuery();
            }

            if (ds.Tables[0].Rows.Count == 0)
            {
                return true;
            }
            else
            {
                // Characters 5 and 6 are read only when a matching item exists, so a short
                // despacho fails only in that case.
                if (Despacho.Substring(5, 2).ToUpper() == "EG" || Despacho.Substring(5, 2).ToUpper() == "EC")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


        #region Vistas

        /// <summary>
        /// Crear las vistas que se necesitan para las vistas dinamicas.
        /// </summary>
        public void CrearVistas(String ConnectionString) {
            // Runs only while Estructura marks the views as dropped, then clears the mark so the
            // scripts are not run again.
            if (Estructura.getInstancia.VistasBorradas) {
                // Scripts are read from a Vistas folder next to the running assembly, and every
                // file there is taken.
                DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)+@"\Vistas\");
                int inicio = 1;
                int fin = 0;
                List<FileInfo> listaFiles = new List<FileInfo>();
                foreach (FileInfo Archivo in di.GetFiles())
                {
                    listaFiles.Add(Archivo);
                }

                fin = listaFiles.Count;

               // Runs the scripts in order of the number before the first underscore, from 1 up to
               // the number of files. With 1_a.sql, 2_b.sql and 3_c.sql, they run as 1, 2, 3. A
               // prefix above the file count never runs, and two files with the same prefix both
               // run.
               for (; inicio <= fin; inicio++)
               {
                    foreach (FileInfo Archivo in listaFiles) { 
                       String[] separadores = Archivo.Name.Split('_');
                       // A file whose name does not start with an integer before '_' makes
                       // int.Parse throw FormatException, which stops the loop before the views
                       // flag is reset.
                       int sec = int.Parse(separadores[0]);
                        if (inicio == sec) {
                            using (StreamReader objStreamReader = new StreamReader(Archivo.FullName))
                            {
                                String query = objStreamReader.ReadToEnd();
                                clsSQL basedatos = new clsSQL(ConnectionString);
                                basedatos.EjecutarQuerySinTimeout(query);
                            }
                        }
                    }

               }

               // Reached only if every script ran without an exception.
               Estructura.getInstancia.VistasBorradas = false;
            }
            
            
        }
        #endregion

        #region Backup

        /// <summary>
        /// Borra los indices existentes, chequea la estructura de la base de datos y crea las vistas.
        /// </summary>
        public void Inicializar(String ConnectionString) {
            // Inicio is cleared before the steps run, so even a failing first run is not repeated
            // for this instance.
            if (Inicio)
            {
                Inicio = false;
                InsertarLog("Inicializar - Haciendo Backup", ConnectionString);
                InsertarLog("Inicializar - Borrando Indices", ConnectionString);
                // The order matters: indexes are dropped before Estructura checks the full
                // structure, and the views are rebuilt last, once tables and columns are in place.
                BorrarIndicesExistentes(ConnectionString);
                
                InsertarLog("Inicializar - Chequeando Estructura", ConnectionString);
                Estructura.getInstancia.ChequearEstructuraCompleta(ConnectionString);
                InsertarLog("Inicializar - Creando Vistas", ConnectionString);
                this.CrearVistas(ConnectionString);
                InsertarLog("Inicializar - Fin Inicializar", ConnectionString);
            }
        }

        /// <summary>
        /// Realiza un backup de la base de datos.
        /// </summary>
        /// <param name="NombreBaseDatos"></param>
        /// <param name="Ruta"></param>
        public void HacerBackup(String ConnectionString, String NombreBaseDatos, String Ruta) {
            // Passes the database name and target path straight to clsSQL.HacerBackup.
            clsSQL BaseDatos = new clsSQL(ConnectionString);
            BaseDatos.HacerBackup(NombreBaseDatos, Ruta);           
        }


        public void BorrarIndicesExistentes(String ConnectionString) {
            try {
                clsSQL BaseDatos = new clsSQL(ConnectionString);
                // Indexes are dropped only while the control table does not exist. That table is
                // created by ActualizarControl, so once it exists this step does nothing.
                if (!BaseDatos.ExisteTabla(Estructura.getInstancia.TablaControl))
                {
                    List<String> Tablas = Estructura.getInstancia.ObtenerTablasCaratulaItem(ConnectionString);

                    foreach (String NombreTabla in Tablas)
                    {
                        InsertarLog("Inicializar - Borrando Indice. Tabla: " + NombreTabla, ConnectionString);
                        // Each table from ObtenerTablasCaratulaItem is logged and then has its
                        // indexes removed through clsSQL.
                        BaseDatos.EliminarIndicesTabla(NombreTabla);
                    }
                }
            }
            catch (Exception) { 
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Stores the SIMUP CUIT data and copies it onto the caratula row in one transaction, so
        /// either both writes are kept or neither is.
        /// </summary>
        public void InsertarSimupCuit(string nroDespacho, ArchivoSIMUP simup, string connectionString)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // If either command throws before Commit, disposing the uncommitted SqlTransaction
                // rolls back both statements.
                using (SqlTransaction tran = conn.BeginTransaction())
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.CommandText = "Insert Into " + Estructura.getInstancia.TablaSimUpCuit +
                        " (CuitDespachante,CuitImpoExpo,NombreImpoExpo,Despacho,[TimeStamp]) values(@CuitDespachante,@CuitImpoExpo,@NombreImpoExpo,@Despacho,@Timestamp)";
                        command.Parameters.AddWithValue("@CuitDespachante", simup.CuitDespachante);
                        command.Parameters.AddWithValue("@CuitImpoExpo", simup.CuitImpoExpo);
                        command.Parameters.AddWithValue("@NombreImpoExpo", simup.NombreImpoExpo);
                        command.Parameters.AddWithValue("@Despacho", nroDespacho);
                        // The timestamp is stored as 14 digits in yyyyMMddHHmmss form, using the
                        // current culture's digits and calendar.
                        command.Parameters.AddWithValue("@Timestamp", DateTime.Now.ToString("yyyyMMddHHmmss"));
                        command.ExecuteNonQuery();
                    }

                    using (SqlCommand command = new SqlCommand())
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        // Same three-column update as CargarDatosSimup, but it runs on this
                        // connection inside the transaction.
                        command.CommandText = "UPDATE " + Estructura.getInstancia.TablaCaratula + " SET CUIT_DESPACHANTE=@CuitDespachante,CUIT_IMPO_EXPO=@CuitImpoExpo,NOMBRE_IMPO_EXPO=@NombreImpoExpo WHERE DESPACHO=@Despacho";
                        command.Parameters.AddWithValue("@CuitDespachante", simup.CuitDespachante);
                        command.Parameters.AddWithValue("@CuitImpoExpo", simup.CuitImpoExpo);
                        command.Parameters.AddWithValue("@NombreImpoExpo", simup.NombreImpoExpo);
                        command.Parameters.AddWithValue("@Despacho", nroDespacho);
                        command.ExecuteNonQuery();
                    }

                    tran.Commit();
                }
            }
        }
        /// <summary>
        /// registro must have at least eight fields in the order read below. Field 7 is the state
        /// date, and the other fields are stored as raw text.
        /// </summary>
        public void InsertarInfoEstadosDJAI(String[] registro, FileInfo Archivo, String ConnectionString)
        {
            String Operacion = registro[0];
            String Estado = registro[1];
            String Canal = registro[2];
            String FechaCambioEstado = registro[3];
            String Manifiesto = registro[4];
            String CuitImpoExpo = registro[5];
            String Despadu = registro[6];

            DateTime fecha;
            //FECHA DEL ESTADO
            fecha = DateTime.Parse(registro[7], new CultureInfo("es-AR"));
            // Nine hours are added before formatting, so a date with no time becomes 09:00 of the
            // same day in the "s" text.
            fecha = fecha.AddHours(9);
            String fechaOficializado = fecha.ToString("s", CultureInfo.InvariantCulture);

            //OBTENGO SOLO EL NOMBRE DEL ARCHIVO SIN LA EXTENCION .txt
            String NombreArchivo = Path.GetFileNameWithoutExtension(Archivo.FullName);

            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "Insert Into " + Estructura.getInstancia.TablaMovimientoEstadosDJAI + "(NROOFICIALIZACION,ESTADODJAI_RAW,CANAL,FECHA,MANIFIESTO,IDARCHIVOORIGEN,cuitimpoexpo,cuitdespadu,fechaoficializado) VALUES(@Operacion,@Estado,@Canal,@FechaCambioEstado,@Manifiesto,@NombreArchivo,@CuitImpoExpo,@Despadu,@FechaOficializado)";
                objSql.AgregarParametro("Operacion", Operacion);
                objSql.AgregarParametro("Estado", Estado);
                objSql.AgregarParametro("Canal", Canal);
                objSql.AgregarParametro("FechaCambioEstado", FechaCambioEstado);
                objSql.AgregarParametro("Manifiesto", Manifiesto);
                objSql.AgregarParametro("NombreArchivo", NombreArchivo);
                objSql.AgregarParametro("CuitImpoExpo", CuitImpoExpo);
                objSql.AgregarParametro("Despadu", Despadu);
                objSql.AgregarParametro("FechaOficializado", fechaOficializado);
                objSql.EjecutarNonQuery();
            }
        }

        /// <summary>
        /// registro holds the official number at index 0, the official date at 1 and the due date
        /// at 2.
        /// </summary>
        public void InsertarInfoVencimientosDJAI(String[] registro, FileInfo Archivo, String ConnectionString)
        {

            //SACO LA EXTENCION PARA QUEDARME SOLO CON EL NOMBRE DEL ARCHIVO
            string NombreArchivo = Path.GetFileNameWithoutExtension(Archivo.FullName);
            DateTime fecha;



            //FECHA OFICIALIZACION
            fecha = DateTime.Parse(registro[1], new CultureInfo("es-AR"));
            // The nine added hours change only the time, which the yyyyMMdd format below drops, so
            // the stored value is the parsed day as eight digits.
            fecha = fecha.AddHours(9);
            String FechaOficializado = fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            //FECHA VENCIMIENTO
            fecha = DateTime.Parse(registro[2], new CultureInfo("es-AR"));
            fecha = fecha.AddHours(9);
            String FechaVencimiento = fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture);



            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "Insert Into  "+ Estructura.getInstancia.TablaMovimientoVencimientosDJAI +" (NroOficializacion,    FECHAOFICIALIZADO,    FECHAVENCIMIENTO,  IdArchivoOrigen) VALUES(@NroOfic,@FechaOfic,@FechaVenc,@Archivo)";
                objSql.AgregarParametro("NroOfic", registro[0]);
                objSql.AgregarParametro("FechaOfic", FechaOficializado);
                objSql.AgregarParametro("FechaVenc",FechaVencimiento);
                objSql.AgregarParametro("Archivo", NombreArchivo);
                objSql.EjecutarNonQuery();
            }
        }

        public void InsertarInfoTerceros(string[] registro, FileInfo Archivo, string ConnectionString)
        {
            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                objSql.CommandText = "Insert Into " + Estructura.getInstancia.TablaMovimientoTerceros +
                @" ([idDecla],[cuitImEx],[cuitDsp],[codEstado],[descEstado],[objAnulacion],[fOficializacion]
                        ,[fvencimiento],[DeclaRectif],[FechaRectif],[codBloqueo],[descBloqueo],[codEstadoInt]
                        ,[descEstadoInt],[fInterv],[mostrarMotivo],[descRech_part],[descRech],[entidadbloq],
                        [FechaCarga],[ArchivoOrigen]) VALUES
                        (@r1,@r2,@r3,@r4,@r5,@r6,@r7,@r8,@r9,@r10,@r11,@r12,@r13,@r14,@r15,@r16,@r17,@r18,@r19,
                        @FechaCarga,@ArchivoOrigen)";
                // Parameters are numbered from 1, so registro[0] binds to @r1. Fewer than 19
                // values leaves names in the SQL unbound, and more adds parameters the statement
                // does not use.
                for (int i = 0; i < registro.Length; i++)
                {
                    objSql.AgregarParametro("r" + (i + 1), registro[i]);
                }
                objSql.AgregarParametro("FechaCarga", DateTime.Now);
                // Stores the full path of the source file, not just its name.
                objSql.AgregarParametro("ArchivoOrigen", Archivo.FullName);
                objSql.EjecutarNonQuery();
            }

        }

        public void ActualizarDespachoUsuario(string despacho, string usuario, string ConnectionString)
        {
            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                // Sets HostNameUserName only on caratula rows with this DESPACHO. No matching row
                // means no change.
                objSql.CommandText = "Update " + Estructura.getInstancia.TablaCaratula + " set HostNameUserName=@Usuario where DESPACHO=@Despacho";
                objSql.AgregarParametro("Usuario", usuario);
                objSql.AgregarParametro("Despacho", despacho);
                objSql.EjecutarNonQuery();
            }
        }
        public void ProcesarDatosMovimientosEstados(string ConnectionString) {
            using (SqlManager objSql = new SqlManager(ConnectionString))
            {
                // Runs a stored procedure with no parameters. What it does to the movement tables
                // is defined in the database, not here.
                objSql.CommandText = "sp_ProcesarDatosMovimientosEstados";
                objSql.CommandType = CommandType.StoredProcedure;
                objSql.EjecutarNonQuery();
            }
        }
    }
}
