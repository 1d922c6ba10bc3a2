// Sustituto de SQL Server: las bases (un archivo SQLite cada una), las sesiones, el catálogo y
// los procedimientos almacenados, para el T-SQL que manda este proyecto.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ServidorSql
{
    public class Sesion
    {
        public string BaseLogin;
        public string Base;
        public SqliteConnection Conexion;
        public SqliteTransaction Transaccion;
        public HashSet<string> Adjuntas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public class Motor
    {
        private const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string N = Traductor.Identificador;
        private readonly string carpeta;
        private readonly List<Sesion> sesiones = new List<Sesion>();
        public readonly object Cerrojo = new object();

        public Motor(string carpeta)
        {
            this.carpeta = carpeta;
            Directory.CreateDirectory(carpeta);
            if (!ExisteBase("master"))
            {
                CrearBase("master");
            }
        }

        private string Ruta(string nombreBase)
        {
            return Path.Combine(carpeta, nombreBase.ToUpperInvariant() + ".db");
        }

        public bool ExisteBase(string nombreBase)
        {
            return File.Exists(Ruta(nombreBase));
        }

        private void CrearBase(string nombreBase)
        {
            using (SqliteConnection c = new SqliteConnection("Data Source=" + Ruta(nombreBase) + ";Pooling=False"))
            {
                c.Open();
                using (SqliteCommand k = c.CreateCommand())
                {
                    k.CommandText = "CREATE TABLE __procedimientos (nombre TEXT PRIMARY KEY COLLATE NOCASE, parametros TEXT, cuerpo TEXT)";
                    k.ExecuteNonQuery();
                }
            }
        }

        #region Sesiones

        public Sesion NuevaSesion(string nombreBase)
        {
            if (!ExisteBase(nombreBase))
            {
                throw new ErrorSql(4060, "Cannot open database \"" + nombreBase + "\" requested by the login. The login failed.", 11);
            }
            Sesion s = new Sesion { BaseLogin = nombreBase, Base = nombreBase };
            sesiones.Add(s);
            return s;
        }

        public void Cerrar(Sesion s)
        {
            CerrarConexion(s);
            sesiones.Remove(s);
        }

        private void CerrarConexion(Sesion s)
        {
            if (s.Conexion != null)
            {
                s.Transaccion?.Dispose();
                s.Transaccion = null;
                s.Conexion.Dispose();
                s.Conexion = null;
                s.Adjuntas.Clear();
            }
        }

        /// <summary>
        /// El pedido de reinicio de una conexión del pool: deshace la transacción abierta y
        /// vuelve a la base del login. Devuelve la base nueva si cambió.
        /// </summary>
        public string Reiniciar(Sesion s)
        {
            if (s.Transaccion != null)
            {
                s.Transaccion.Rollback();
                s.Transaccion = null;
            }
            if (!string.Equals(s.Base, s.BaseLogin, StringComparison.OrdinalIgnoreCase) && ExisteBase(s.BaseLogin))
            {
                CerrarConexion(s);
                s.Base = s.BaseLogin;
                return s.Base;
            }
            return null;
        }

        private SqliteConnection Conexion(Sesion s)
        {
            if (s.Conexion == null)
            {
                SqliteConnection c = new SqliteConnection("Data Source=" + Ruta(s.Base) + ";Pooling=False");
                c.Open();
                c.CreateFunction<string, long?>("DB_ID", nombre => nombre != null && ExisteBase(nombre) ? nombre.ToUpperInvariant().CodigoEstable() % 30000 + 5L : (long?)null);
                c.CreateFunction<string, long?>("OBJECT_ID", nombre => nombre == null ? (long?)null : IdObjeto(Traductor.Objeto(nombre)));
                s.Conexion = c;
                Ejecutar(s, "PRAGMA legacy_alter_table=ON");
            }
            return s.Conexion;
        }

        private static long IdObjeto(string nombre)
        {
            return nombre.ToUpperInvariant().CodigoEstable();
        }

        public void Comenzar(Sesion s)
        {
            s.Transaccion = Conexion(s).BeginTransaction();
        }

        public void Terminar(Sesion s, bool confirmar)
        {
            if (s.Transaccion == null)
            {
                throw new ErrorSql(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            }
            if (confirmar) s.Transaccion.Commit(); else s.Transaccion.Rollback();
            s.Transaccion = null;
        }

        #endregion

        #region Ejecución

        private SqliteCommand Comando(Sesion s, string sql, IDictionary<string, object> variables = null)
        {
            SqliteCommand k = Conexion(s).CreateCommand();
            k.Transaction = s.Transaccion;
            k.CommandText = sql;
            k.CommandTimeout = 0;
            foreach (Match m in Regex.Matches(Regex.Replace(sql, "'(?:[^']|'')*'", ""), @"(?<![\w@])@\w+"))
            {
                if (k.Parameters.Contains(m.Value))
                {
                    continue;
                }
                if (variables == null || !variables.TryGetValue(m.Value, out object valor))
                {
                    throw new ErrorSql(137, "Must declare the scalar variable \"" + m.Value + "\".", 15);
                }
                k.Parameters.AddWithValue(m.Value, ValorSqlite(valor));
            }
            return k;
        }

        private static object ValorSqlite(object valor)
        {
            switch (valor)
            {
                case null: return DBNull.Value;
                case DateTime f: return f.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case decimal d: return (double)d;
                case float f: return (double)f;
                case bool b: return b ? 1L : 0L;
                default: return valor;
            }
        }

        public int Ejecutar(Sesion s, string sql, IDictionary<string, object> variables = null)
        {
            using (SqliteCommand k = Comando(s, sql, variables))
            {
                return k.ExecuteNonQuery();
            }
        }

        private object Escalar(Sesion s, string sql, IDictionary<string, object> variables = null)
        {
            using (SqliteCommand k = Comando(s, sql, variables))
            {
                object v = k.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        public List<object[]> Filas(Sesion s, string sql)
        {
            List<object[]> filas = new List<object[]>();
            using (SqliteCommand k = Comando(s, sql))
            using (SqliteDataReader r = k.ExecuteReader())
            {
                while (r.Read())
                {
                    object[] fila = new object[r.FieldCount];
                    r.GetValues(fila);
                    filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                }
            }
            return filas;
        }

        /// <summary>
        /// Corre un script con lotes separados por líneas GO, como los parte 002.
        /// </summary>
        public void EjecutarScript(string ruta)
        {
            Sesion s = NuevaSesion("master");
            try
            {
                foreach (string lote in new Regex("^GO", RegexOptions.IgnoreCase | RegexOptions.Multiline).Split(File.ReadAllText(ruta)))
                {
                    EjecutarLote(s, lote, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), new Respuesta(), 0xFD);
                }
            }
            finally
            {
                Cerrar(s);
            }
        }

        /// <summary>
        /// Corre un lote y escribe en la respuesta un resultado y un token "listo" por sentencia.
        /// </summary>
        public void EjecutarLote(Sesion s, string lote, Dictionary<string, object> variables, Respuesta resp, byte tokenListo)
        {
            List<string> literales = new List<string>();
            string protegido = Traductor.Proteger(lote, literales);
            foreach (string sentencia in Traductor.PartirSentencias(protegido))
            {
                EjecutarSentencia(s, sentencia, literales, variables, resp, tokenListo);
            }
        }

        private void EjecutarSentencia(Sesion s, string sql, List<string> literales, Dictionary<string, object> variables, Respuesta resp, byte tokenListo)
        {
            Match m;
            string original = Traductor.Restaurar(sql, literales);
            try
            {
                if ((m = Regex.Match(sql, @"^USE\s+(" + N + @")$", Opciones)).Success)
                {
                    string nombreBase = Traductor.SinCorchetes(m.Groups[1].Value);
                    if (!ExisteBase(nombreBase))
                    {
                        throw new ErrorSql(911, "Database '" + nombreBase + "' does not exist. Make sure that the name is entered correctly.");
                    }
                    CerrarConexion(s);
                    s.Base = nombreBase;
                    resp.CambioEntorno(1, nombreBase, "master");
                    resp.Info(5701, "Changed database context to '" + nombreBase + "'.");
                }
                else if ((m = Regex.Match(sql, @"^CREATE\s+DATABASE\s+(" + N + @")$", Opciones)).Success)
                {
                    string nombreBase = Traductor.SinCorchetes(m.Groups[1].Value);
                    if (ExisteBase(nombreBase))
                    {
                        throw new ErrorSql(1801, "Database '" + nombreBase + "' already exists. Choose a different database name.");
                    }
                    CrearBase(nombreBase);
                }
                else if ((m = Regex.Match(sql, @"^ALTER\s+DATABASE\s+(" + N + @")\s+MODIFY\s+NAME\s*=\s*(" + N + @")$", Opciones)).Success)
                {
                    Renombrar(Traductor.SinCorchetes(m.Groups[1].Value), Traductor.SinCorchetes(m.Groups[2].Value), resp);
                }
                else if ((m = Regex.Match(original, @"^BACKUP\s+DATABASE\s+(" + N + @")\s+TO\s+DISK\s*=\s*('(?:[^']|'')*'|@\w+)", Opciones)).Success)
                {
                    string destino = m.Groups[2].Value.StartsWith("@") ? Convert.ToString(variables.GetValueOrDefault(m.Groups[2].Value)) : Traductor.TextoLiteral(m.Groups[2].Value);
                    HacerBackup(Traductor.SinCorchetes(m.Groups[1].Value), destino);
                }
                else if ((m = Regex.Match(sql, @"^(CREATE|ALTER)\s+PROC(?:EDURE)?\s+(" + N + @"(?:\." + N + @")?)(.*?)\bAS\b(.*)$", Opciones)).Success)
                {
                    GuardarProcedimiento(s, m.Groups[1].Value.ToUpper() == "CREATE", Traductor.Objeto(m.Groups[2].Value), Traductor.Restaurar(m.Groups[3].Value, literales), Traductor.Restaurar(m.Groups[4].Value, literales));
                }
                else if ((m = Regex.Match(sql, @"^EXEC(?:UTE)?\s+(" + N + @"(?:\." + N + @")?)\s*(.*)$", Opciones)).Success)
                {
                    Dictionary<string, object> argumentos = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (string argumento in m.Groups[2].Value.Trim().Length == 0 ? new List<string>() : Traductor.PartirPorComas(m.Groups[2].Value))
                    {
                        Match a = Regex.Match(argumento, @"^\s*(@\w+)\s*=\s*(.+?)\s*$", Opciones);
                        argumentos[a.Groups[1].Value] = Escalar(s, "SELECT " + Traductor.Restaurar(a.Groups[2].Value, literales), variables);
                    }
                    LlamarProcedimiento(s, Traductor.Objeto(m.Groups[1].Value), argumentos, resp);
                    return;
                }
                else if ((m = Regex.Match(sql, @"^DECLARE\s+(@\w+)\s+\w+(?:\s*\([^)]*\))?(?:\s*=\s*(.+))?$", Opciones)).Success)
                {
                    variables[m.Groups[1].Value] = m.Groups[2].Success ? Escalar(s, "SELECT " + Traductor.Restaurar(m.Groups[2].Value, literales), variables) : null;
                }
                else if ((m = Regex.Match(sql, @"^SET\s+(@\w+)\s*=\s*(.+)$", Opciones)).Success)
                {
                    if (!variables.ContainsKey(m.Groups[1].Value))
                    {
                        throw new ErrorSql(137, "Must declare the scalar variable \"" + m.Groups[1].Value + "\".", 15);
                    }
                    variables[m.Groups[1].Value] = Escalar(s, "SELECT " + Traducir(s, Traductor.Restaurar(m.Groups[2].Value, literales)), variables);
                }
                else if (Regex.IsMatch(sql, @"^SET\s+(NOCOUNT|ANSI_NULLS|QUOTED_IDENTIFIER|ANSI_PADDING|XACT_ABORT)\b", Opciones))
                {
                }
                else if ((m = Regex.Match(sql, @"^ALTER\s+TABLE\s+(" + N + @"(?:\." + N + @")?)\s+(.*)$", Opciones)).Success)
                {
                    AlterarTabla(s, Traductor.Objeto(m.Groups[1].Value), m.Groups[2].Value, literales);
                }
                else if ((m = Regex.Match(sql, @"^CREATE\s+(UNIQUE\s+)?(?:(?:NON)?CLUSTERED\s+)?INDEX\s+(" + N + @")\s+ON\s+(" + N + @"(?:\." + N + @")?)\s*\((.*)\)$", Opciones)).Success)
                {
                    string tabla = Traductor.Objeto(m.Groups[3].Value), indice = Traductor.SinCorchetes(m.Groups[2].Value);
                    ExigirTabla(s, tabla);
                    if (Escalar(s, "SELECT 1 FROM sqlite_master WHERE type = 'index' AND name = @i COLLATE NOCASE", new Dictionary<string, object> { { "@i", tabla + "$" + indice } }) != null)
                    {
                        throw new ErrorSql(1913, "The operation failed because an index or statistics with name '" + indice + "' already exists on table '" + tabla + "'.");
                    }
                    Ejecutar(s, "CREATE " + m.Groups[1].Value + "INDEX " + Traductor.Delimitar(tabla + "$" + indice) + " ON " + Traductor.Delimitar(tabla) + " (" + m.Groups[4].Value + ")");
                }
                else if ((m = Regex.Match(sql, @"^DROP\s+INDEX\s+(" + N + @")\s+ON\s+(" + N + @"(?:\." + N + @")?)$", Opciones)).Success)
                {
                    string tabla = Traductor.Objeto(m.Groups[2].Value), indice = Traductor.SinCorchetes(m.Groups[1].Value);
                    if (Escalar(s, "SELECT 1 FROM sqlite_master WHERE type = 'index' AND name = @i COLLATE NOCASE", new Dictionary<string, object> { { "@i", tabla + "$" + indice } }) == null)
                    {
                        throw new ErrorSql(3701, "Cannot drop the index '" + tabla + "." + indice + "', because it does not exist or you do not have permission.", 11);
                    }
                    Ejecutar(s, "DROP INDEX " + Traductor.Delimitar(tabla + "$" + indice));
                }
                else
                {
                    string traducido = Traducir(s, sql);
                    string sqlite = Traductor.Restaurar(traducido, literales);
                    Match creada = Regex.Match(sql, @"^CREATE\s+TABLE\s+(" + N + @"(?:\." + N + @")*)", Opciones);
                    if (creada.Success && Escalar(s, "SELECT 1 FROM sqlite_master WHERE name = @t COLLATE NOCASE", new Dictionary<string, object> { { "@t", Traductor.Objeto(creada.Groups[1].Value) } }) != null)
                    {
                        throw new ErrorSql(2714, "There is already an object named '" + Traductor.Objeto(creada.Groups[1].Value) + "' in the database.");
                    }
                    using (SqliteCommand k = Comando(s, sqlite, variables))
                    using (SqliteDataReader r = k.ExecuteReader())
                    {
                        if (r.FieldCount > 0)
                        {
                            Resultado res = Leer(s, r);
                            resp.Tabla(res);
                            resp.Listo(tokenListo, Respuesta.Mas | Respuesta.ConCuenta, res.Filas.Count);
                            return;
                        }
                        while (r.Read()) { }
                        bool dml = Regex.IsMatch(sql, @"^(INSERT|UPDATE|DELETE)\b", Opciones);
                        resp.Listo(tokenListo, (ushort)(Respuesta.Mas | (dml ? Respuesta.ConCuenta : 0)), dml ? r.RecordsAffected : 0);
                    }
                    if (creada.Success)
                    {
                        CrearIdentidad(s, Traductor.Objeto(creada.Groups[1].Value));
                    }
                    return;
                }
                resp.Listo(tokenListo, Respuesta.Mas, 0);
            }
            catch (SqliteException e)
            {
                throw Traducir(e);
            }
        }

        private static ErrorSql Traducir(SqliteException e)
        {
            Match m;
            string mensaje = e.SqliteErrorCode == 1 || e.SqliteErrorCode == 19 ? e.Message.Substring(e.Message.IndexOf('\'') + 1).TrimEnd('.', '\'') : e.Message;
            if ((m = Regex.Match(mensaje, @"no such table: (?:\w+\.)?(.+)")).Success)
                return new ErrorSql(208, "Invalid object name '" + m.Groups[1].Value + "'.");
            if ((m = Regex.Match(mensaje, @"no such view: (?:\w+\.)?(.+)")).Success)
                return new ErrorSql(3701, "Cannot drop the view '" + m.Groups[1].Value + "', because it does not exist or you do not have permission.", 11);
            if ((m = Regex.Match(mensaje, @"no such column: (.+)")).Success)
                return new ErrorSql(207, "Invalid column name '" + m.Groups[1].Value + "'.");
            if ((m = Regex.Match(mensaje, @"UNIQUE constraint failed: (\w+)\.")).Success)
                return new ErrorSql(2627, "Violation of PRIMARY KEY constraint 'PK_" + m.Groups[1].Value + "'. Cannot insert duplicate key in object 'dbo." + m.Groups[1].Value + "'.", 14);
            if ((m = Regex.Match(mensaje, @"(?:table|view) (.+) already exists")).Success)
                return new ErrorSql(2714, "There is already an object named '" + m.Groups[1].Value.Trim('"', '[', ']') + "' in the database.");
            if ((m = Regex.Match(mensaje, @"duplicate column name: (.+)")).Success)
                return new ErrorSql(2705, "Column names in each table must be unique. Column name '" + m.Groups[1].Value + "' is specified more than once.");
            if (mensaje.Contains("syntax error"))
                return new ErrorSql(102, "Incorrect syntax: " + mensaje, 15);
            return new ErrorSql(50000, mensaje);
        }

        /// <summary>
        /// Reescribe los nombres de dos y tres partes: quita dbo, adjunta las otras bases y pone
        /// en su lugar las vistas del catálogo.
        /// </summary>
        private string Traducir(Sesion s, string sql)
        {
            return Traductor.Traducir(sql, partes =>
            {
                string nombreBase = null, esquema, objeto;
                if (partes.Length == 3)
                {
                    nombreBase = partes[0];
                    esquema = partes[1];
                    objeto = partes[2];
                }
                else
                {
                    esquema = partes[0];
                    objeto = partes[1];
                }
                string prefijo = nombreBase == null || string.Equals(nombreBase, s.Base, StringComparison.OrdinalIgnoreCase) ? "" : Adjuntar(s, nombreBase) + ".";
                if (esquema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) || esquema.Equals("sys", StringComparison.OrdinalIgnoreCase))
                {
                    return Catalogo.Preparar(this, s, prefijo == "" ? "main" : nombreBase, nombreBase ?? s.Base, esquema.ToUpper() + "_" + objeto.ToUpper());
                }
                if (esquema == "" || esquema.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                {
                    return prefijo + Traductor.Delimitar(objeto);
                }
                return null;
            });
        }

        private string Adjuntar(Sesion s, string nombreBase)
        {
            if (!ExisteBase(nombreBase))
            {
                throw new ErrorSql(911, "Database '" + nombreBase + "' does not exist. Make sure that the name is entered correctly.");
            }
            if (!s.Adjuntas.Contains(nombreBase))
            {
                Ejecutar(s, "ATTACH DATABASE @ruta AS " + Traductor.Delimitar(nombreBase), new Dictionary<string, object> { { "@ruta", Ruta(nombreBase) } });
                s.Adjuntas.Add(nombreBase);
            }
            return Traductor.Delimitar(nombreBase);
        }

        /// <summary>
        /// Las columnas y filas de un resultado, con el tipo que da la columna declarada.
        /// </summary>
        private Resultado Leer(Sesion s, SqliteDataReader r)
        {
            Resultado res = new Resultado();
            string[] declarados = new string[r.FieldCount];
            var esquema = r.GetSchemaTable();
            for (int i = 0; i < r.FieldCount; i++)
            {
                res.Columnas.Add(r.GetName(i));
                string tabla = esquema.Rows[i]["BaseTableName"] as string, columna = esquema.Rows[i]["BaseColumnName"] as string;
                string catalogo = esquema.Rows[i]["BaseCatalogName"] as string;
                if (!string.IsNullOrEmpty(tabla) && !string.IsNullOrEmpty(columna))
                {
                    declarados[i] = Convert.ToString(Escalar(s, "SELECT type FROM pragma_table_info(@t, @c) WHERE name = @n",
                        new Dictionary<string, object> { { "@t", tabla }, { "@c", string.IsNullOrEmpty(catalogo) ? "main" : catalogo }, { "@n", columna } }));
                }
            }
            while (r.Read())
            {
                object[] fila = new object[r.FieldCount];
                r.GetValues(fila);
                res.Filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
            }
            for (int i = 0; i < r.FieldCount; i++)
            {
                res.Tipos.Add(TipoDeColumna(declarados[i], res.Filas.Select(f => f[i]).Where(v => v != null).ToList()));
                for (int j = 0; j < res.Filas.Count; j++)
                {
                    res.Filas[j][i] = Convertir(res.Filas[j][i], res.Tipos[i]);
                }
            }
            return res;
        }

        private static TipoTds TipoDeColumna(string declarado, List<object> valores)
        {
            Match m = Regex.Match(declarado ?? "", @"^\s*(\w+)\s*(?:\(\s*(-?\d+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
            switch (m.Groups[1].Value.ToLower())
            {
                case "int":
                case "smallint":
                case "tinyint":
                case "bit":
                    return TipoTds.Entero(4);
                case "bigint":
                    return TipoTds.Entero(8);
                case "decimal":
                case "numeric":
                case "money":
                    return TipoTds.Decimal(m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 18, m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
                case "float":
                case "real":
                    return TipoTds.Flotante();
                case "datetime":
                case "smalldatetime":
                case "date":
                case "datetime2":
                    return TipoTds.Fecha();
                case "nvarchar":
                case "varchar":
                case "nchar":
                case "char":
                    return TipoTds.Texto(m.Groups[2].Value == "-1");
                case "text":
                case "ntext":
                    return TipoTds.Texto(true);
            }
            if (valores.Count > 0 && valores.All(v => v is long))
            {
                return TipoTds.Entero(valores.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 4 : 8);
            }
            if (valores.Count > 0 && valores.All(v => v is long || v is double))
            {
                return TipoTds.Flotante();
            }
            return TipoTds.Texto(valores.Any(v => v.ToString().Length > 4000));
        }

        private static object Convertir(object valor, TipoTds tipo)
        {
            if (valor == null)
            {
                return null;
            }
            switch (tipo.Codigo)
            {
                case TipoTds.DateTimeN:
                    if (valor is string texto && DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha))
                    {
                        return fecha;
                    }
                    throw new ErrorSql(241, "Conversion failed when converting date and/or time from character string.");
                case TipoTds.DecimalN:
                case TipoTds.IntN:
                case TipoTds.FloatN:
                    if (valor is string)
                    {
                        throw new ErrorSql(8114, "Error converting data type nvarchar to numeric.");
                    }
                    return valor;
                default:
                    return valor is byte[] b ? Convert.ToBase64String(b) : valor is double d ? d.ToString("R", CultureInfo.InvariantCulture) : valor;
            }
        }

        #endregion

        #region Bases

        /// <summary>
        /// ALTER DATABASE a MODIFY NAME = b: la sesión que estaba en la base queda en ella.
        /// </summary>
        private void Renombrar(string viejo, string nuevo, Respuesta resp)
        {
            if (!ExisteBase(viejo))
            {
                throw new ErrorSql(911, "Database '" + viejo + "' does not exist. Make sure that the name is entered correctly.");
            }
            if (ExisteBase(nuevo))
            {
                throw new ErrorSql(1801, "Database '" + nuevo + "' already exists. Choose a different database name.");
            }
            foreach (Sesion otra in sesiones)
            {
                bool enLaBase = string.Equals(otra.Base, viejo, StringComparison.OrdinalIgnoreCase);
                if (enLaBase || otra.Adjuntas.Contains(viejo))
                {
                    CerrarConexion(otra);
                }
                if (enLaBase)
                {
                    otra.Base = nuevo;
                }
            }
            File.Move(Ruta(viejo), Ruta(nuevo));
            resp.Info(5021, "The database name '" + nuevo + "' has been set.");
        }

        private void HacerBackup(string nombreBase, string destino)
        {
            if (!ExisteBase(nombreBase))
            {
                throw new ErrorSql(911, "Database '" + nombreBase + "' does not exist. Make sure that the name is entered correctly.");
            }
            if (File.Exists(destino))
            {
                File.Delete(destino);
            }
            using (SqliteConnection c = new SqliteConnection("Data Source=" + Ruta(nombreBase) + ";Pooling=False"))
            {
                c.Open();
                using (SqliteCommand k = c.CreateCommand())
                {
                    k.CommandText = "VACUUM INTO @destino";
                    k.Parameters.AddWithValue("@destino", destino);
                    k.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region Tablas

        private void ExigirTabla(Sesion s, string tabla)
        {
            if (Escalar(s, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @t COLLATE NOCASE", new Dictionary<string, object> { { "@t", tabla } }) == null)
            {
                throw new ErrorSql(4902, "Cannot find the object \"" + tabla + "\" because it does not exist or you do not have permissions.");
            }
        }

        /// <summary>
        /// Una columna de la tabla: nombre, tipo declarado, NOT NULL, valor por defecto y su
        /// lugar en la clave primaria.
        /// </summary>
        private class Columna
        {
            public string Nombre, Tipo, PorDefecto;
            public bool NoNulo;
            public long Clave;
        }

        private List<Columna> Columnas(Sesion s, string tabla)
        {
            return Filas(s, "SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(" + Traductor.Delimitar(tabla).Replace("[", "'").Replace("]", "'") + ")")
                .Select(f => new Columna { Nombre = (string)f[0], Tipo = (string)f[1], NoNulo = (long)f[2] != 0, PorDefecto = (string)f[3], Clave = (long)f[4] }).ToList();
        }

        /// <summary>
        /// El nombre de la clave primaria de la tabla, o null si no tiene.
        /// </summary>
        public string ClavePrimaria(Sesion s, string esquema, string tabla)
        {
            string sql = Convert.ToString(Escalar(s, "SELECT sql FROM " + Traductor.Delimitar(esquema) + ".sqlite_master WHERE type = 'table' AND name = @t COLLATE NOCASE", new Dictionary<string, object> { { "@t", tabla } }));
            Match m = Regex.Match(sql, @"CONSTRAINT\s+(" + N + @")\s+PRIMARY\s+KEY", Opciones);
            if (m.Success)
            {
                return Traductor.SinCorchetes(m.Groups[1].Value);
            }
            return Regex.IsMatch(sql, @"PRIMARY\s+KEY", Opciones) ? "PK_" + tabla : null;
        }

        private void AlterarTabla(Sesion s, string tabla, string resto, List<string> literales)
        {
            Match m;
            ExigirTabla(s, tabla);
            List<Columna> columnas = Columnas(s, tabla);
            string clave = ClavePrimaria(s, "main", tabla);
            List<string> columnasClave = columnas.Where(c => c.Clave > 0).OrderBy(c => c.Clave).Select(c => c.Nombre).ToList();
            if ((m = Regex.Match(resto, @"^ADD\s+CONSTRAINT\s+(" + N + @")\s+PRIMARY\s+KEY\s+(?:(?:NON)?CLUSTERED\s+)?\((.*)\)$", Opciones)).Success)
            {
                if (clave != null)
                {
                    throw new ErrorSql(1779, "Table '" + tabla + "' already has a primary key defined on it.");
                }
                List<string> nuevas = Traductor.PartirPorComas(m.Groups[2].Value).Select(c => Traductor.SinCorchetes(Regex.Replace(c.Trim(), @"\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase))).ToList();
                foreach (string c in nuevas.Where(c => !columnas.Any(x => x.Nombre.Equals(c, StringComparison.OrdinalIgnoreCase))))
                {
                    throw new ErrorSql(1911, "Column name '" + c + "' does not exist in the target table or view.");
                }
                Reconstruir(s, tabla, columnas, Traductor.SinCorchetes(m.Groups[1].Value), nuevas, null);
            }
            else if ((m = Regex.Match(resto, @"^DROP\s+CONSTRAINT\s+(" + N + @")$", Opciones)).Success)
            {
                if (clave == null || !clave.Equals(Traductor.SinCorchetes(m.Groups[1].Value), StringComparison.OrdinalIgnoreCase))
                {
                    throw new ErrorSql(3728, "'" + Traductor.SinCorchetes(m.Groups[1].Value) + "' is not a constraint.");
                }
                Reconstruir(s, tabla, columnas, null, new List<string>(), null);
            }
            else if ((m = Regex.Match(resto, @"^ALTER\s+COLUMN\s+(" + N + @")\s+(.+?)(\s+NOT\s+NULL|\s+NULL)?$", Opciones)).Success)
            {
                string nombre = Traductor.SinCorchetes(m.Groups[1].Value);
                Columna columna = columnas.FirstOrDefault(c => c.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));
                if (columna == null)
                {
                    throw new ErrorSql(4924, "ALTER TABLE ALTER COLUMN failed because column '" + nombre + "' does not exist in table '" + tabla + "'.");
                }
                if (columna.Clave > 0)
                {
                    throw new ErrorSql(5074, "The object '" + clave + "' is dependent on column '" + nombre + "'.");
                }
                columna.Tipo = Traductor.Traducir(m.Groups[2].Value, p => null);
                columna.NoNulo = m.Groups[3].Value.Trim().ToUpper() == "NOT NULL";
                Reconstruir(s, tabla, columnas, clave, columnasClave, columna);
            }
            else if ((m = Regex.Match(resto, @"^ADD\s+(.*)$", Opciones)).Success)
            {
                foreach (string definicion in Traductor.PartirPorComas(m.Groups[1].Value))
                {
                    string traducida = Traductor.Restaurar(Traductor.Traducir(definicion.Trim(), p => null), literales);
                    Ejecutar(s, "ALTER TABLE " + Traductor.Delimitar(tabla) + " ADD COLUMN " + traducida);
                    if (Regex.IsMatch(traducida, @"\bint identity\b", Opciones))
                    {
                        Ejecutar(s, "UPDATE " + Traductor.Delimitar(tabla) + " SET " + Regex.Match(traducida, "^" + N).Value + " = rowid");
                    }
                }
                CrearIdentidad(s, tabla);
            }
            else
            {
                throw new ErrorSql(102, "Incorrect syntax near 'ALTER TABLE " + tabla + "'.", 15);
            }
        }

        /// <summary>
        /// SQLite no cambia la clave ni el tipo de una columna: se hace la tabla otra vez con las
        /// columnas dadas, se copian las filas y se vuelven a poner sus índices.
        /// </summary>
        private void Reconstruir(Sesion s, string tabla, List<Columna> columnas, string clave, List<string> columnasClave, Columna cambiada)
        {
            string nueva = Traductor.Delimitar(tabla + "$nueva");
            List<string> definiciones = columnas.Select(c => Traductor.Delimitar(c.Nombre) + " " + c.Tipo + (c.NoNulo ? " NOT NULL" : "") + (c.PorDefecto != null ? " DEFAULT " + c.PorDefecto : "")).ToList();
            if (clave != null)
            {
                definiciones.Add("CONSTRAINT " + Traductor.Delimitar(clave) + " PRIMARY KEY (" + string.Join(",", columnasClave.Select(Traductor.Delimitar)) + ")");
            }
            string lista = string.Join(",", columnas.Select(c => Traductor.Delimitar(c.Nombre)));
            List<string> indices = Filas(s, "SELECT sql FROM sqlite_master WHERE type = 'index' AND sql IS NOT NULL AND tbl_name = '" + tabla.Replace("'", "''") + "' COLLATE NOCASE").Select(f => (string)f[0]).ToList();
            Ejecutar(s, "SAVEPOINT reconstruir");
            try
            {
                Ejecutar(s, "CREATE TABLE " + nueva + " (" + string.Join(", ", definiciones) + ")");
                Ejecutar(s, "INSERT INTO " + nueva + " (" + lista + ") SELECT " + lista + " FROM " + Traductor.Delimitar(tabla));
                if (cambiada != null && Regex.IsMatch(cambiada.Tipo, @"^(int|bigint|smallint|tinyint|decimal|numeric|float|real|money)\b", RegexOptions.IgnoreCase)
                    && Escalar(s, "SELECT 1 FROM " + nueva + " WHERE typeof(" + Traductor.Delimitar(cambiada.Nombre) + ") = 'text' LIMIT 1") != null)
                {
                    throw new ErrorSql(8114, "Error converting data type nvarchar to numeric.");
                }
                Ejecutar(s, "DROP TABLE " + Traductor.Delimitar(tabla));
                Ejecutar(s, "ALTER TABLE " + nueva + " RENAME TO " + Traductor.Delimitar(tabla));
                foreach (string indice in indices)
                {
                    Ejecutar(s, indice);
                }
                CrearIdentidad(s, tabla);
                Ejecutar(s, "RELEASE reconstruir");
            }
            catch
            {
                Ejecutar(s, "ROLLBACK TO reconstruir");
                Ejecutar(s, "RELEASE reconstruir");
                throw;
            }
        }

        /// <summary>
        /// La columna identidad ("int identity") toma el siguiente número al insertar la fila.
        /// </summary>
        private void CrearIdentidad(Sesion s, string tabla)
        {
            foreach (Columna c in Columnas(s, tabla).Where(c => Regex.IsMatch(c.Tipo, @"\bidentity\b", RegexOptions.IgnoreCase)))
            {
                string t = Traductor.Delimitar(tabla), col = Traductor.Delimitar(c.Nombre);
                Ejecutar(s, "CREATE TRIGGER IF NOT EXISTS " + Traductor.Delimitar(tabla + "$identidad") + " AFTER INSERT ON " + t + " FOR EACH ROW WHEN NEW." + col + " IS NULL BEGIN UPDATE " + t + " SET " + col +
                    " = (SELECT IFNULL(MAX(" + col + "), 0) + 1 FROM " + t + ") WHERE rowid = NEW.rowid; END");
            }
        }

        #endregion

        #region Procedimientos

        private void GuardarProcedimiento(Sesion s, bool crear, string nombre, string parametros, string cuerpo)
        {
            bool existe = Escalar(s, "SELECT 1 FROM __procedimientos WHERE nombre = @n", new Dictionary<string, object> { { "@n", nombre } }) != null;
            if (crear && existe)
            {
                throw new ErrorSql(2714, "There is already an object named '" + nombre + "' in the database.");
            }
            if (!crear && !existe)
            {
                throw new ErrorSql(208, "Invalid object name '" + nombre + "'.");
            }
            Ejecutar(s, "INSERT OR REPLACE INTO __procedimientos (nombre, parametros, cuerpo) VALUES (@n, @p, @c)",
                new Dictionary<string, object> { { "@n", nombre }, { "@p", parametros.Trim() }, { "@c", cuerpo.Trim() } });
        }

        /// <summary>
        /// Corre el procedimiento con sus parámetros; al volver, los de salida tienen su valor en
        /// argumentos. Devuelve el estado de retorno.
        /// </summary>
        public int LlamarProcedimiento(Sesion s, string nombre, Dictionary<string, object> argumentos, Respuesta resp)
        {
            List<object[]> filas = Filas(s, "SELECT parametros, cuerpo FROM __procedimientos WHERE nombre = '" + nombre.Replace("'", "''") + "'");
            if (filas.Count == 0)
            {
                throw new ErrorSql(2812, "Could not find stored procedure '" + nombre + "'.");
            }
            Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            List<string> literales = new List<string>();
            string parametros = Traductor.Proteger((string)filas[0][0], literales);
            foreach (string parametro in parametros.Trim().Length == 0 ? new List<string>() : Traductor.PartirPorComas(parametros))
            {
                Match m = Regex.Match(parametro, @"^\s*(@\w+)\s+\w+(?:\s*\([^)]*\))?\s*(?:=\s*(.+?))?\s*(?:\b(?:OUTPUT|OUT)\b)?\s*$", Opciones);
                variables[m.Groups[1].Value] = m.Groups[2].Success ? Escalar(s, "SELECT " + Traductor.Restaurar(m.Groups[2].Value, literales)) : null;
            }
            foreach (var argumento in argumentos)
            {
                if (!variables.ContainsKey(argumento.Key))
                {
                    throw new ErrorSql(8145, argumento.Key + " is not a parameter for procedure " + nombre + ".");
                }
                variables[argumento.Key] = argumento.Value;
            }
            string cuerpo = (string)filas[0][1];
            Match bloque = Regex.Match(cuerpo, @"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", Opciones);
            EjecutarLote(s, bloque.Success ? bloque.Groups[1].Value : cuerpo, variables, resp, 0xFF);
            foreach (string clave in argumentos.Keys.ToList())
            {
                argumentos[clave] = variables[clave];
            }
            return 0;
        }

        public List<string> Procedimientos(Sesion s, string esquema)
        {
            return Filas(s, "SELECT nombre FROM " + Traductor.Delimitar(esquema) + ".__procedimientos").Select(f => (string)f[0]).ToList();
        }

        #endregion
    }

    public static class Textos
    {
        /// <summary>
        /// Un hash que no cambia entre ejecuciones (string.GetHashCode sí cambia).
        /// </summary>
        public static int CodigoEstable(this string texto)
        {
            unchecked
            {
                int h = 23;
                foreach (char c in texto)
                {
                    h = h * 31 + c;
                }
                return h & 0x7FFFFFFF;
            }
        }
    }
}
