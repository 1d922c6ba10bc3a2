// Sustituto de SQL Server: las vistas del catálogo (INFORMATION_SCHEMA y sys.indexes) que lee
// este proyecto, armadas en tablas temporales a partir del catálogo propio de SQLite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ServidorSql
{
    public static class Catalogo
    {
        private const string Texto = "nvarchar(128) COLLATE NOCASE";

        private static readonly Dictionary<string, string> Vistas = new Dictionary<string, string>
        {
            { "INFORMATION_SCHEMA_TABLES", "TABLE_CATALOG {0}, TABLE_SCHEMA {0}, TABLE_NAME {0}, TABLE_TYPE {0}" },
            { "INFORMATION_SCHEMA_COLUMNS", "TABLE_CATALOG {0}, TABLE_SCHEMA {0}, TABLE_NAME {0}, COLUMN_NAME {0}, ORDINAL_POSITION int, IS_NULLABLE {0}, DATA_TYPE {0}, CHARACTER_MAXIMUM_LENGTH int, NUMERIC_PRECISION int, NUMERIC_SCALE int" },
            { "INFORMATION_SCHEMA_ROUTINES", "ROUTINE_CATALOG {0}, ROUTINE_SCHEMA {0}, ROUTINE_NAME {0}, ROUTINE_TYPE {0}" },
            { "INFORMATION_SCHEMA_TABLE_CONSTRAINTS", "CONSTRAINT_CATALOG {0}, CONSTRAINT_SCHEMA {0}, CONSTRAINT_NAME {0}, TABLE_CATALOG {0}, TABLE_SCHEMA {0}, TABLE_NAME {0}, CONSTRAINT_TYPE {0}" },
            { "SYS_INDEXES", "object_id int, name {0}, index_id int, type int, type_desc {0}, is_unique int, is_primary_key int" }
        };

        /// <summary>
        /// Llena la tabla temporal de la vista del catálogo de una base y devuelve su nombre.
        /// </summary>
        public static string Preparar(Motor motor, Sesion s, string esquema, string nombreBase, string vista)
        {
            if (!Vistas.ContainsKey(vista))
            {
                throw new ErrorSql(208, "Invalid object name '" + vista.Replace("_", ".") + "'.");
            }
            string tabla = "temp." + Traductor.Delimitar("cat$" + esquema + "$" + vista);
            motor.Ejecutar(s, "DROP TABLE IF EXISTS " + tabla);
            motor.Ejecutar(s, "CREATE TABLE " + tabla + " (" + string.Format(Vistas[vista], Texto) + ")");
            List<object[]> filas = new List<object[]>();
            List<object[]> tablas = motor.Filas(s, "SELECT name, type FROM " + Traductor.Delimitar(esquema) + ".sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name NOT LIKE '!_!_%' ESCAPE '!' AND name NOT LIKE '%$nueva' ORDER BY name");
            switch (vista)
            {
                case "INFORMATION_SCHEMA_TABLES":
                    filas = tablas.Select(t => new object[] { nombreBase, "dbo", t[0], (string)t[1] == "view" ? "VIEW" : "BASE TABLE" }).ToList();
                    break;
                case "INFORMATION_SCHEMA_COLUMNS":
                    foreach (object[] t in tablas)
                    {
                        foreach (object[] c in motor.Filas(s, "SELECT cid, name, type, \"notnull\" FROM pragma_table_info(" + Literal(t[0]) + ", " + Literal(esquema) + ")"))
                        {
                            Match m = Regex.Match((string)c[2], @"^\s*(\w+)\s*(?:\(\s*(-?\d+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
                            string tipo = m.Groups[1].Value.ToLower();
                            object largo = null, precision = null, escala = null;
                            if (tipo.Contains("char"))
                            {
                                largo = m.Groups[2].Success ? long.Parse(m.Groups[2].Value) : 1;
                            }
                            else if (tipo == "decimal" || tipo == "numeric")
                            {
                                precision = m.Groups[2].Success ? long.Parse(m.Groups[2].Value) : 18;
                                escala = m.Groups[3].Success ? long.Parse(m.Groups[3].Value) : 0;
                            }
                            else if (tipo == "int" || tipo == "bigint")
                            {
                                precision = tipo == "int" ? 10 : 19;
                                escala = 0;
                            }
                            else if (tipo == "float")
                            {
                                precision = 53;
                            }
                            filas.Add(new object[] { nombreBase, "dbo", t[0], c[1], (long)c[0] + 1, (long)c[3] != 0 ? "NO" : "YES", tipo, largo, precision, escala });
                        }
                    }
                    break;
                case "INFORMATION_SCHEMA_ROUTINES":
                    filas = motor.Procedimientos(s, esquema).Select(p => new object[] { nombreBase, "dbo", p, "PROCEDURE" }).ToList();
                    break;
                case "INFORMATION_SCHEMA_TABLE_CONSTRAINTS":
                    foreach (object[] t in tablas.Where(t => (string)t[1] == "table"))
                    {
                        string clave = motor.ClavePrimaria(s, esquema, (string)t[0]);
                        if (clave != null)
                        {
                            filas.Add(new object[] { nombreBase, "dbo", clave, nombreBase, "dbo", t[0], "PRIMARY KEY" });
                        }
                    }
                    break;
                case "SYS_INDEXES":
                    foreach (object[] t in tablas.Where(t => (string)t[1] == "table"))
                    {
                        long id = ((string)t[0]).ToUpperInvariant().CodigoEstable();
                        string clave = motor.ClavePrimaria(s, esquema, (string)t[0]);
                        filas.Add(clave != null ? new object[] { id, clave, 1L, 1L, "CLUSTERED", 1L, 1L } : new object[] { id, null, 0L, 0L, "HEAP", 0L, 0L });
                        long numero = 2;
                        foreach (object[] i in motor.Filas(s, "SELECT name, \"unique\" FROM pragma_index_list(" + Literal(t[0]) + ", " + Literal(esquema) + ") WHERE origin = 'c'"))
                        {
                            string nombre = (string)i[0];
                            filas.Add(new object[] { id, nombre.Substring(nombre.IndexOf('$') + 1), numero++, 2L, "NONCLUSTERED", i[1], 0L });
                        }
                    }
                    break;
            }
            foreach (object[] fila in filas)
            {
                Dictionary<string, object> valores = new Dictionary<string, object>();
                for (int i = 0; i < fila.Length; i++)
                {
                    valores["@v" + i] = fila[i];
                }
                motor.Ejecutar(s, "INSERT INTO " + tabla + " VALUES (" + string.Join(",", valores.Keys) + ")", valores);
            }
            return tabla;
        }

        private static string Literal(object texto)
        {
            return "'" + Convert.ToString(texto).Replace("'", "''") + "'";
        }
    }
}
