/*
 * Keeps the database schema of the load tables in step with the field catalog in TiposDato. It
 * creates tables, columns, indexes and primary keys when they are missing, and changes column
 * types where they differ from the catalog. One shared instance, reached through getInstancia,
 * holds four in-memory lists of the tables, columns, indexes and retyped columns handled during
 * the run. Each Existe check searches its list first and queries the database through clsSQL only
 * when no entry matches; each Agregar method changes the database and then appends to its list.
 * ChequearEstructuraCompleta drives the per-table work for CARATULA and ITEMS tables, and
 * LimpiarMemoria empties the lists so later checks go back to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseDatos;
using System.Data.SqlClient;

namespace ProcesoRETCargador
{
    public class Estructura
    {
        /// <summary>
        /// Backing field for the shared instance; it stays null until getInstancia is first read.
        /// </summary>
        private static Estructura Instancia = null;
        /// <summary>
        /// Private, so the only instance comes from getInstancia; the four lists are created here
        /// so the Existe checks can search them before anything has been added.
        /// </summary>
        private Estructura() 
        {
            this.TablasAgregadas = new List<string>();
            this.ColumnasAgregadas = new List<ColumnaAgregada>();
            this.IndicesAgregados = new List<IndiceAgregado>();
            this.TiposCambiados = new List<ColumnaAgregada>();
        }
        /// <summary>
        /// Creates the instance on first access and returns that same object afterwards, so every
        /// caller shares one set of cache lists and one VistasBorradas flag.
        /// </summary>
        public static Estructura getInstancia 
        {
          get
            {
                if (Instancia == null)
                {
                    Instancia = new Estructura();
                }
                return Instancia;
            }
        }

        /// <summary>
        /// Names of tables created through AgregarTabla; ExisteTabla treats a match here as
        /// existing without asking the database.
        /// </summary>
        public List<string> TablasAgregadas { get; set; } 
        public List<ColumnaAgregada> ColumnasAgregadas { get; set; }
        public List<IndiceAgregado> IndicesAgregados { get; set; }
        /// <summary>
        /// Columns retyped by AgregarTipoCambiado. TipoCambiado returns true for these without
        /// reading the database type, so ChequearEstructuraCompleta does not retype them again
        /// until LimpiarMemoria clears the list.
        /// </summary>
        public List<ColumnaAgregada> TiposCambiados { get; set; }

        /// <summary>
        /// Each table-name property returns a fixed name, and its empty setter discards any
        /// assigned value, so the name cannot be changed from outside.
        /// </summary>
        public string TablaLog
        {
            get { return "ProcesoRET_Log"; }
            set { }
        }
        public string TablaErrores
        {
            get { return "ProcesoRET_Errores"; }
            set { }
        }
        public string TablaArchivosLog
        {
            get { return "ProcesoRET_ArchivosLog"; }
            set { }
        }
        public string TablaArchivosError
        {
            get { return "ProcesoRET_ArchivosError"; }
            set { }
        }
        public string TablaColumnasAgregadas
        {
            get { return "ProcesoRET_ColumnasAgregadas"; }
            set { }
        }
        public string TablaItemsPendientes
        {
            get { return "ProcesoRET_ItemsPendientes"; }
            set { }
        }
        public string TablaControl
        {
            get { return "ProcesoRET_Control"; }
            set { }
        }
        /// <summary>
        /// This name and TablaItems are upper-case, which is what lets CrearClavePrimaria compare
        /// them with NombreTabla.ToUpper().
        /// </summary>
        public string TablaCaratula
        {
            get { return "CARATULA_CARATULA"; }
            set { }
        }
        public string TablaItems
        {
            get { return "ITEMS_ARTICULOS"; }
            set { }
        }
        /// <summary>
        /// This property and the three below have no setter, unlike the names above.
        /// </summary>
        public string TablaSimUpCuit
        {
            get { return "SIMUP_CUIT";}
        }
        public string TablaMovimientoEstadosDJAI
        {
            get { return "MovimientoEstadosDJAI"; }
        }
        public string TablaMovimientoVencimientosDJAI
        {
            get { return "MovimientoVencimientosDJAI"; }
        }
        public string TablaMovimientoTerceros
        {
            get { return "MovimientoTerceros"; }
        }

        /// <summary>
        /// Set to true by BorrarVistas once EliminarVistas returns without an exception. Neither
        /// this class nor LimpiarMemoria ever sets it back to false.
        /// </summary>
        public bool VistasBorradas { get; set; }

        /// <summary>
        /// Uses case-sensitive equality against the cache, so a name cached as CARATULA_X does not
        /// match caratula_x; that lookup falls through to the database query instead.
        /// </summary>
        public bool ExisteTabla(string NombreTabla, string ConnectionString)
        {
            foreach (string Tabla in this.TablasAgregadas)
            {
                if (Tabla == NombreTabla)
                {
                    return true;
                }
            }

            clsSQL sql = new clsSQL(ConnectionString);
            if (sql.ExisteTabla(NombreTabla))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// A cache hit needs both the table and the column name to match exactly; otherwise clsSQL
        /// checks the database for the column.
        /// </summary>
        public bool ExisteColumna(string NombreTabla, string NombreColumna, string ConnectionString)
        {
            foreach (ColumnaAgregada Columna in this.ColumnasAgregadas)
            {
                if (Columna.Tabla == NombreTabla && Columna.Nombre == NombreColumna)
                {
                    return true;
                }
            }

            clsSQL sql = new clsSQL(ConnectionString);
            if (sql.ExisteColumna(NombreTabla, NombreColumna))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The cache is keyed by column name, but the database lookup searches by index name "IX_"
        /// plus the column, so IDN_ITEM is looked up as IX_IDN_ITEM. An index with any other name
        /// is not found there.
        /// </summary>
        public bool ExisteIndice(string NombreTabla, string NombreColumna, string ConnectionString)
        {
            foreach (IndiceAgregado Indice in this.IndicesAgregados)
            {
                if (Indice.Tabla == NombreTabla && Indice.Columna == NombreColumna)
                {
                    return true;
                }
            }

            clsSQL sql = new clsSQL(ConnectionString);
            if (sql.ExisteIndice(NombreTabla,"IX_" + NombreColumna))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Nothing is cached for primary keys, so every call queries the database;
        /// CrearClavePrimaria is the only caller shown.
        /// </summary>
        public bool TieneClavePrimaria(string NombreTabla, string ConnectionString)
        {
            clsSQL sql = new clsSQL(ConnectionString);
            if (sql.TieneClavePrimaria(NombreTabla))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true when the column was already retyped in this run, or when the database type
        /// matches the catalog type for that column name. Otherwise it drops the views through
        /// BorrarVistas before returning false. ChequearEstructuraCompleta then calls
        /// AgregarTipoCambiado, so the views are gone before the type change runs.
        /// </summary>
        public bool TipoCambiado(string NombreTabla, string NombreColumna, string ConnectionString)
        {

            foreach (ColumnaAgregada columna in this.TiposCambiados)
            {
                if (columna.Tabla == NombreTabla && columna.Nombre == NombreColumna)
                {
                    return true;
                }
            }

            clsSQL sql = new clsSQL(ConnectionString);
            BaseDatos.TipoColumna Tipo = sql.ObtenerTipoColumna(NombreTabla, NombreColumna);
            // Compares the catalog's text type with the name of the TipoColumna value, so the two
            // must be spelled identically to count as a match. The catalog is looked up by column
            // name only, so the same column name expects the same type in every table.
            if (TiposDato.getInstancia.getTipoTexto(NombreColumna) == Tipo.ToString())
            {
                return true;
            }
            this.BorrarVistas(ConnectionString);
            return false;
        }
        /// <summary>
        /// Does not check whether the table exists first; callers guard it with ExisteTabla. The
        /// name is cached only after CrearTabla returns, so a failed create leaves the cache
        /// unchanged.
        /// </summary>
        public void AgregarTabla(string NombreTabla, string ConnectionString) 
        {
            clsSQL sql = new clsSQL(ConnectionString);
            sql.CrearTabla(NombreTabla);
            this.TablasAgregadas.Add(NombreTabla);
        }
        /// <summary>
        /// The SQL type comes from TiposDato by column name alone. The cache entry is added only
        /// after CrearColumna returns, which lets later ExisteColumna calls skip the database.
        /// </summary>
        public void AgregarColumna(string NombreTabla, string NombreColumna, string ConnectionString)
        {
            clsSQL sql = new clsSQL(ConnectionString);
            sql.CrearColumna(NombreTabla, NombreColumna, TiposDato.getInstancia.getTipoTexto(NombreColumna),false);
            this.ColumnasAgregadas.Add(new ColumnaAgregada { Tabla = NombreTabla, Nombre = NombreColumna });
        }
        /// <summary>
        /// Cached by table and column name, which is the same pair that ExisteIndice compares
        /// against.
        /// </summary>
        public void AgregarIndice(string NombreTabla, string NombreColumna, string ConnectionString)
        {
            clsSQL sql = new clsSQL(ConnectionString);
            sql.CrearIndiceNonClustered(NombreTabla, NombreColumna,false);
            this.IndicesAgregados.Add(new IndiceAgregado { Tabla = NombreTabla, Columna = NombreColumna });
        }
        /// <summary>
        /// Converts an existing column to the catalog type for its name, then records it in
        /// TiposCambiados so TipoCambiado reports it as done.
        /// </summary>
        public void AgregarTipoCambiado(string NombreTabla, string NombreColumna, string ConnectionString)
        {
            clsSQL sql = new clsSQL(ConnectionString);
            // For decimal columns, every row has its commas replaced by periods before the type
            // change, so a stored value of 12,50 becomes 12.50. The query runs without a timeout,
            // presumably because it touches the whole table.
            if (TiposDato.getInstancia.getTipo(NombreColumna) == TiposDato.TipoDato.TipoDecimal)
            {
                sql.EjecutarQuerySinTimeout("Update " + NombreTabla + " set " + NombreColumna + " = replace(" + NombreColumna + ",',','.')");
            }
            // Uses the same catalog lookup as AgregarColumna, so added and retyped columns end up
            // with the same type for a given name.
            sql.CambiarTipoColumna(NombreTabla, NombreColumna, TiposDato.getInstancia.getTipoTexto(NombreColumna),false);
            this.TiposCambiados.Add(new ColumnaAgregada { Tabla = NombreTabla, Nombre = NombreColumna });
        }
        
        /// <summary>
        /// Only the in-memory lists are emptied. The database and VistasBorradas are untouched, and
        /// the next Existe or TipoCambiado call queries the database again.
        /// </summary>
        public void LimpiarMemoria()
        {
            this.TablasAgregadas.Clear();
            this.ColumnasAgregadas.Clear();
            this.IndicesAgregados.Clear();
            this.TiposCambiados.Clear();
        }

        /// <summary>
        /// Single quotes are doubled before the value goes into the query, so O'X is sent as O''X,
        /// and a null is replaced before Replace is called. The method returns true when the first
        /// result table has at least one row.
        /// </summary>
        public bool ExisteCaratula(string Despacho, string ConnectionString)
        {
            clsSQL sql = new clsSQL(ConnectionString);
            string despachoEscapado = (Despacho ?? string.Empty).Replace("'", "''");
            sql.EjecutarQuery("Select * from " + this.TablaCaratula + " where Despacho = '" + despachoEscapado + "'");
            if (sql.DataSet.Tables[0].Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The table step comes first because the columns need the table to exist. Each step checks
        /// before adding, so a second call finds everything already in place and creates nothing.
        /// </summary>
        public void CrearTablaErrores(string ConnectionString)
        {
            if (!this.ExisteTabla(this.TablaErrores, ConnectionString))
            {
                this.AgregarTabla(this.TablaErrores, ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaErrores, "Error", ConnectionString))
            {
                this.AgregarColumna(this.TablaErrores, "Error", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaErrores, "Linea", ConnectionString))
            {
                this.AgregarColumna(this.TablaErrores, "Linea", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaErrores, "FechaCarga", ConnectionString))
            {
                this.AgregarColumna(this.TablaErrores, "FechaCarga", ConnectionString);
            }
        }
        /// <summary>
        /// Builds the file-log table with the same check-then-add pattern: a name, a hash, sizes in
        /// MB and KB, and processing time in minutes and seconds.
        /// </summary>
        public void CrearTablaLogArchivos(string ConnectionString)
        {
            if (!this.ExisteTabla(this.TablaArchivosLog, ConnectionString))
            {
                this.AgregarTabla(this.TablaArchivosLog, ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosLog, "NombreArchivo", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosLog, "NombreArchivo", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosLog, "Hash", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosLog, "Hash", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosLog, "TamañoArchivoMB", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosLog, "TamañoArchivoMB", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosLog, "TamañoArchivoKB", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosLog, "TamañoArchivoKB", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosLog, "CantidadMinutosProcesamiento", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosLog, "CantidadMinutosProcesamiento", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosLog, "CantidadSegundosProcesamiento", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosLog, "CantidadSegundosProcesamiento", ConnectionString);
            }
        }
        /// <summary>
        /// Builds the table with Tabla, Columna and FechaCarga columns, using the same
        /// check-then-add steps.
        /// </summary>
        public void CrearTablaNuevosCampos(string ConnectionString)
        {
            if (!this.ExisteTabla(this.TablaColumnasAgregadas, ConnectionString))
            {
                this.AgregarTabla(this.TablaColumnasAgregadas, ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaColumnasAgregadas, "Tabla", ConnectionString))
            {
                this.AgregarColumna(this.TablaColumnasAgregadas, "Tabla", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaColumnasAgregadas, "Columna", ConnectionString))
            {
                this.AgregarColumna(this.TablaColumnasAgregadas, "Columna", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaColumnasAgregadas, "FechaCarga", ConnectionString))
            {
                this.AgregarColumna(this.TablaColumnasAgregadas, "FechaCarga", ConnectionString);
            }
        }
        /// <summary>
        /// Builds the Log table with a Log column and a FechaCarga column.
        /// </summary>
        public void CrearTablaLog(string ConnectionString)
        {
            if (!this.ExisteTabla(this.TablaLog, ConnectionString))
            {
                this.AgregarTabla(this.TablaLog, ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaLog, "Log", ConnectionString))
            {
                this.AgregarColumna(this.TablaLog, "Log", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaLog, "FechaCarga", ConnectionString))
            {
                this.AgregarColumna(this.TablaLog, "FechaCarga", ConnectionString);
            }
        }
        /// <summary>
        /// Builds the file-error table, adding name, hash, error, line, path and load-date columns
        /// one at a time, and only those that are missing.
        /// </summary>
        public void CrearTablaArchivosError(string ConnectionString)
        {
            if (!this.ExisteTabla(this.TablaArchivosError, ConnectionString))
            {
                this.AgregarTabla(this.TablaArchivosError, ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosError, "Nombre", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosError, "Nombre", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosError, "Hash", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosError, "Hash", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosError, "Error", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosError, "Error", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosError, "Linea", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosError, "Linea", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosError, "Ruta", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosError, "Ruta", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaArchivosError, "FechaCarga", ConnectionString))
            {
                this.AgregarColumna(this.TablaArchivosError, "FechaCarga", ConnectionString);
            }
        }
        /// <summary>
        /// Builds the pending-items table with name, hash, path and load-date columns.
        /// </summary>
        public void CrearTablaItemsPendientes(string ConnectionString)
        {
            if (!this.ExisteTabla(this.TablaItemsPendientes, ConnectionString))
            {
                this.AgregarTabla(this.TablaItemsPendientes, ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaItemsPendientes, "Nombre", ConnectionString))
            {
                this.AgregarColumna(this.TablaItemsPendientes, "Nombre", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaItemsPendientes, "Hash", ConnectionString))
            {
                this.AgregarColumna(this.TablaItemsPendientes, "Hash", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaItemsPendientes, "Ruta", ConnectionString))
            {
                this.AgregarColumna(this.TablaItemsPendientes, "Ruta", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaItemsPendientes, "FechaCarga", ConnectionString))
            {
                this.AgregarColumna(this.TablaItemsPendientes, "FechaCarga", ConnectionString);
            }
        }
        /// <summary>
        /// Builds the control table with Fecha and Licencia columns.
        /// </summary>
        public void CrearTablaControl(string ConnectionString)
        {
            if (!this.ExisteTabla(this.TablaControl, ConnectionString))
            {
                this.AgregarTabla(this.TablaControl, ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaControl, "Fecha", ConnectionString))
            {
                this.AgregarColumna(this.TablaControl, "Fecha", ConnectionString);
            }
            if (!this.ExisteColumna(this.TablaControl, "Licencia", ConnectionString))
            {
                this.AgregarColumna(this.TablaControl, "Licencia", ConnectionString);
            }
        }
  
        /// <summary>
        /// Any exception from opening clsSQL or dropping the views is caught and ignored. In that
        /// case VistasBorradas keeps its previous value and the caller continues as if nothing
        /// failed.
        /// </summary>
        public void BorrarVistas(string ConnectionString)
        {
            try
            {
                clsSQL sql = new clsSQL(ConnectionString);
                sql.EliminarVistas();
                this.VistasBorradas = true;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The length guard keeps Substring from throwing on names shorter than the prefix. The
        /// prefix test ignores case, so caratula_x returns true, while the 8-character name
        /// CARATULA returns false.
        /// </summary>
        public bool EsTablaCaratula(string NombreTabla)
        {
            if (NombreTabla.Length >= 9)
            {
                if (NombreTabla.Substring(0, 9).ToUpper() == "CARATULA_")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Same prefix test as EsTablaCaratula, but for the 6-character ITEMS_ prefix, so items_x
        /// returns true and ITEMS returns false.
        /// </summary>
        public bool EsTablaItems(string NombreTabla)
        {
            if (NombreTabla.Length >= 6)
            {
                if (NombreTabla.Substring(0, 6).ToUpper() == "ITEMS_")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Acts only when the table has no primary key, and picks the key columns by table.
        /// CARATULA_CARATULA uses DESPACHO, and ITEMS_ARTICULOS uses IDN_DESPACHO and NRO_ITEM.
        /// Other CARATULA_ tables use IDN_DESPACHO and NRO_LINEA. Other ITEMS_ tables use
        /// IDN_DESPACHO and IDN_ITEM plus NRO_LINEA or NRO_SUBITEM. If any required column is
        /// missing, no key is created and nothing is logged.
        /// </summary>
        public void CrearClavePrimaria(string NombreTabla, string ConnectionString)
        {
            try
            {
                if (!this.TieneClavePrimaria(NombreTabla,ConnectionString))
                {
                    clsSQL sql = new clsSQL(ConnectionString);
                    List<string> columnas = new List<string>();
                    // The exact table names are tested before the prefix checks. CARATULA_CARATULA
                    // also starts with CARATULA_, so reversing the order would give it the
                    // IDN_DESPACHO and NRO_LINEA key instead.
                    if (NombreTabla.ToUpper() == TablaCaratula)
                    {
                        if (ExisteColumna(NombreTabla, "DESPACHO", ConnectionString))
                        {
                            columnas.Add("DESPACHO");
                            Persistencia.getInstancia.InsertarLog("Creando primary: " + NombreTabla, ConnectionString);
                            sql.CrearClavePrimaria(NombreTabla, columnas,false);
                            Persistencia.getInstancia.InsertarLog("Clave primaria creada: " + NombreTabla, ConnectionString);
                        }
                    }
                    else if (NombreTabla.ToUpper() == TablaItems)
                    {
                        if (ExisteColumna(NombreTabla, "IDN_DESPACHO", ConnectionString) && ExisteColumna(NombreTabla, "NRO_ITEM", ConnectionString))
                        {
                            columnas.Add("IDN_DESPACHO");
                            columnas.Add("NRO_ITEM");
                            Persistencia.getInstancia.InsertarLog("Creando primary: " + NombreTabla, ConnectionString);
                            sql.CrearClavePrimaria(NombreTabla, columnas,false);
                            Persistencia.getInstancia.InsertarLog("Clave primaria creada: " + NombreTabla, ConnectionString);
                        }
                    }
                    else if (EsTablaCaratula(NombreTabla))
                    {
                        if (ExisteColumna(NombreTabla, "IDN_DESPACHO", ConnectionString) && ExisteColumna(NombreTabla, "NRO_LINEA", ConnectionString))
                        {
                            columnas.Add("IDN_DESPACHO");
                            columnas.Add("NRO_LINEA");
                            Persistencia.getInstancia.InsertarLog("Creando primary: " + NombreTabla, ConnectionString);
                            sql.CrearClavePrimaria(NombreTabla, columnas,false);
                            Persistencia.getInstancia.InsertarLog("Clave primaria creada: " + NombreTabla, ConnectionString);
                        }
                    }
                    else if (EsTablaItems(NombreTabla))
                    {
                        // When an ITEMS_ table has both NRO_LINEA and NRO_SUBITEM, this first
                        // branch wins and NRO_LINEA becomes part of the key.
                        if (ExisteColumna(NombreTabla, "IDN_DESPACHO", ConnectionString) && ExisteColumna(NombreTabla, "IDN_ITEM", ConnectionString) && ExisteColumna(NombreTabla, "NRO_LINEA", ConnectionString))
                        {
                            columnas.Add("IDN_DESPACHO");
                            columnas.Add("IDN_ITEM");
                            columnas.Add("NRO_LINEA");
                            Persistencia.getInstancia.InsertarLog("Creando primary: " + NombreTabla, ConnectionString);
                            sql.CrearClavePrimaria(NombreTabla, columnas,false);
                            Persistencia.getInstancia.InsertarLog("Clave primaria creada: " + NombreTabla, ConnectionString);
                        }
                        else if (ExisteColumna(NombreTabla, "IDN_DESPACHO", ConnectionString) && ExisteColumna(NombreTabla, "IDN_ITEM", ConnectionString) && ExisteColumna(NombreTabla, "NRO_SUBITEM", ConnectionString))
                        {
                            columnas.Add("IDN_DESPACHO");
                            columnas.Add("IDN_ITEM");
                            columnas.Add("NRO_SUBITEM");
                            Persistencia.getInstancia.InsertarLog("Creando primary: " + NombreTabla, ConnectionString);
                            sql.CrearClavePrimaria(NombreTabla, columnas,false);
                            Persistencia.getInstancia.InsertarLog("Clave primaria creada: " + NombreTabla, ConnectionString);
                        }
                    }
                }
                // Runs whether or not the table already had a key. ITEMS_SUBITEMS gets a
                // nonclustered index on IDN_ITEM unless ExisteIndice finds one in the cache or
                // finds IX_IDN_ITEM in the database.
                if (NombreTabla.ToUpper() == "ITEMS_SUBITEMS" && !ExisteIndice(NombreTabla,"IDN_ITEM",ConnectionString))
                {
                    AgregarIndice(NombreTabla, "IDN_ITEM", ConnectionString);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Unlike EsTablaCaratula and EsTablaItems, this prefix test is case-sensitive, so
        /// caratula_x is left out. No name can start with both prefixes, so each table is added at
        /// most once, in the order ObtenerTablas returns them.
        /// </summary>
        public List<string> ObtenerTablasCaratulaItem(string ConnectionString)
        {
            clsSQL sql = new clsSQL(ConnectionString);
            List<string> TablasTodas = sql.ObtenerTablas();
            List<string> TablasCarItm = new List<string>();
            foreach (string Tabla in TablasTodas)
            {
                if (Tabla.Length >= 9 && Tabla.Substring(0, 9) == "CARATULA_")
                {
                    TablasCarItm.Add(Tabla);
                }
                if (Tabla.Length >= 6 && Tabla.Substring(0, 6) == "ITEMS_")
                {
                    TablasCarItm.Add(Tabla);
                }
            }
            return TablasCarItm;
        }
        
        /// <summary>
        /// Drops CARATULA_DESPACHO_ITEMS, then processes every table whose name starts with
        /// CARATULA or ITEMS, with no underscore required and case-sensitive. For each one it adds
        /// ID if missing, retypes catalog fields whose type differs, adds IDN_DESPACHO where
        /// needed, and finally ensures the primary key.
        /// </summary>
        public void ChequearEstructuraCompleta(string ConnectionString)
        {
            List<Campo> campos = TiposDato.getInstancia.Campos;
            clsSQL sql = new clsSQL(ConnectionString);
            // The drop happens before ObtenerTablas, so the dropped table never appears in the
            // list processed below.
            if (sql.ExisteTabla("CARATULA_DESPACHO_ITEMS"))
            {
                sql.EliminarTabla("CARATULA_DESPACHO_ITEMS",false);
            }
            List<string> Tablas = sql.ObtenerTablas();
            bool chequeo = false;
            foreach (string Tabla in Tablas)
            {
                // Reset for each table so a match on an earlier table does not carry over.
                chequeo = false;
                // This test is broader than EsTablaCaratula and EsTablaItems: a table named ITEMSX
                // is processed here but is not an ITEMS_ table to CrearClavePrimaria, so it gets
                // columns and retyping but no key.
                if (Tabla.Length >= 8 && Tabla.Substring(0, 8) == "CARATULA")
                {
                    chequeo = true;
                }
                if (Tabla.Length >= 5 && Tabla.Substring(0, 5) == "ITEMS")
                {
                    chequeo = true;
                }
                if (chequeo)
                {
                    Persistencia.getInstancia.InsertarLog("Chequeando Tabla: " + Tabla, ConnectionString);
                    if (!this.ExisteColumna(Tabla, "ID", ConnectionString))
                    {
                        this.AgregarColumna(Tabla, "ID", ConnectionString);
                    }
                    foreach (Campo campo in campos)
                    {
                        // The conditions short-circuit, so TipoCambiado, and the view drop it may
                        // trigger, runs only for catalog fields that exist in this table and are
                        // not ID. Fields the table lacks are skipped here rather than added.
                        if (this.ExisteColumna(Tabla, campo.Nombre, ConnectionString) && campo.Nombre != "ID" && !this.TipoCambiado(Tabla, campo.Nombre, ConnectionString))
                        {
                            // A column in the primary key is changed only after the key is
                            // dropped. CrearClavePrimaria at the end of this table's pass then
                            // rebuilds the key from the retyped columns, provided they all exist.
                            if (TiposDato.getInstancia.EsColumnaPrimaryKey(campo.Nombre))
                            {
                                sql.EliminarClavePrimaria(Tabla,false);
                            }
                            this.AgregarTipoCambiado(Tabla, campo.Nombre, ConnectionString);
                            Persistencia.getInstancia.InsertarLog("Tabla: " + Tabla + ". Tipo Cambiado: " + campo.Nombre, ConnectionString);
                        }
                    }
                    // CARATULA_CARATULA is exempt because its key is DESPACHO; every other table
                    // gets IDN_DESPACHO, which all the other key choices in CrearClavePrimaria
                    // include.
                    if (Tabla != TablaCaratula && !this.ExisteColumna(Tabla,"IDN_DESPACHO",ConnectionString))
                    {
                        this.AgregarColumna(Tabla, "IDN_DESPACHO", ConnectionString);
                    }
                    // Runs last for each table, so the key is built over columns that already have
                    // their final types and over the IDN_DESPACHO column added just above.
                    this.CrearClavePrimaria(Tabla,ConnectionString);
                }
            }
        }

    }
    /// <summary>
    /// Cache entry for indexes created by AgregarIndice. ExisteIndice matches on both fields with
    /// exact string equality.
    /// </summary>
    public class IndiceAgregado
    {
        public string Tabla { get; set; }
        public string Columna { get; set; }
    }
}
