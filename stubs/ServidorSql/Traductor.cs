// Sustituto de SQL Server: reescribe el T-SQL que manda este proyecto en el SQL de SQLite.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ServidorSql
{
    public static class Traductor
    {
        public const string Identificador = @"(?:\[[^\]]+\]|[A-Za-z_@#][\w@#$]*)";
        private const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>
        /// Quita los comentarios y cambia cada literal de texto por una marca; devuelve los
        /// literales (sin el prefijo N) para volver a ponerlos con Restaurar.
        /// </summary>
        public static string Proteger(string sql, List<string> literales)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    sb.Append(' ');
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    // The comment ends at the first closing mark, so a nested block comment leaves
                    // text behind. SQL Server matches nested comments pair by pair.
                    int fin = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = fin < 0 ? sql.Length : fin + 2;
                    sb.Append(' ');
                }
                else if (c == '\'')
                {
                    if (sb.Length > 0 && (sb[sb.Length - 1] == 'N' || sb[sb.Length - 1] == 'n') && (sb.Length == 1 || !char.IsLetterOrDigit(sb[sb.Length - 2]) && sb[sb.Length - 2] != '_'))
                    {
                        sb.Length--;
                    }
                    int j = i + 1;
                    StringBuilder literal = new StringBuilder("'");
                    while (j < sql.Length)
                    {
                        if (sql[j] == '\'')
                        {
                            if (j + 1 < sql.Length && sql[j + 1] == '\'')
                            {
                                literal.Append("''");
                                j += 2;
                                continue;
                            }
                            break;
                        }
                        literal.Append(sql[j++]);
                    }
                    literal.Append('\'');
                    sb.Append('\u0001').Append(literales.Count).Append('\u0001');
                    literales.Add(literal.ToString());
                    i = j + 1;
                }
                else if (c == '[')
                {
                    // A bracketed name ends at the first closing bracket, so an escaped "]]"
                    // inside it is cut short. SQL Server reads "]]" as one bracket inside the
                    // name.
                    int fin = sql.IndexOf(']', i);
                    fin = fin < 0 ? sql.Length - 1 : fin;
                    sb.Append(sql, i, fin - i + 1);
                    i = fin + 1;
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString();
        }

        public static string Restaurar(string sql, List<string> literales)
        {
            return Regex.Replace(sql, "\u0001(\\d+)\u0001", m => literales[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// El texto de un literal, sin comillas.
        /// </summary>
        public static string TextoLiteral(string literal)
        {
            return literal.Substring(1, literal.Length - 2).Replace("''", "'");
        }

        /// <summary>
        /// Nombre sin corchetes.
        /// </summary>
        public static string SinCorchetes(string nombre)
        {
            nombre = nombre.Trim();
            return nombre.StartsWith("[") ? nombre.Substring(1, nombre.Length - 2) : nombre;
        }

        /// <summary>
        /// El objeto de un nombre de una, dos o tres partes ([base].[dbo].[objeto]).
        /// </summary>
        public static string Objeto(string nombre)
        {
            string[] partes = Partes(nombre);
            return partes[partes.Length - 1];
        }

        public static string[] Partes(string nombre)
        {
            List<string> partes = new List<string>();
            foreach (Match m in Regex.Matches(nombre, @"\[[^\]]*\]|[^.\[\]]+|(?<=\.)(?=\.)"))
            {
                partes.Add(SinCorchetes(m.Value));
            }
            return partes.ToArray();
        }

        public static string Delimitar(string nombre)
        {
            return "[" + nombre.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Parte el texto protegido por las comas que no están entre paréntesis.
        /// </summary>
        public static List<string> PartirPorComas(string texto)
        {
            List<string> partes = new List<string>();
            int nivel = 0, inicio = 0;
            for (int i = 0; i < texto.Length; i++)
            {
                if (texto[i] == '(') nivel++;
                else if (texto[i] == ')') nivel--;
                else if (texto[i] == ',' && nivel == 0)
                {
                    partes.Add(texto.Substring(inicio, i - inicio));
                    inicio = i + 1;
                }
            }
            partes.Add(texto.Substring(inicio));
            return partes;
        }

        /// <summary>
        /// Parte un lote protegido en sentencias: por los punto y coma y antes de cada SELECT,
        /// SET, INSERT, UPDATE, DELETE, EXEC o DECLARE que empieza una sentencia nueva. CREATE y
        /// ALTER de un procedimiento o una vista toman el lote entero.
        /// </summary>
        public static List<string> PartirSentencias(string lote)
        {
            List<string> sentencias = new List<string>();
            if (Regex.IsMatch(lote, @"^\s*(CREATE|ALTER)\s+(PROC|PROCEDURE|VIEW|FUNCTION|TRIGGER)\b", Opciones))
            {
                sentencias.Add(lote.Trim());
                return sentencias;
            }
            int nivel = 0, inicio = 0;
            for (int i = 0; i <= lote.Length; i++)
            {
                bool cortar = i == lote.Length;
                int siguiente = i + 1;
                if (!cortar)
                {
                    char c = lote[i];
                    if (c == '(') nivel++;
                    else if (c == ')') nivel--;
                    else if (c == ';' && nivel == 0) cortar = true;
                    else if (nivel == 0 && char.IsLetter(c) && (i == 0 || !char.IsLetterOrDigit(lote[i - 1]) && lote[i - 1] != '_' && lote[i - 1] != '@' && lote[i - 1] != '[' && lote[i - 1] != '.'))
                    {
                        Match m = Regex.Match(lote.Substring(i), @"^(SELECT|SET|INSERT|UPDATE|DELETE|EXEC|EXECUTE|DECLARE)\b", Opciones);
                        string actual = lote.Substring(inicio, i - inicio).Trim();
                        if (m.Success && actual.Length > 0 && !SigueEnLaSentencia(actual, m.Value.ToUpper()))
                        {
                            sentencias.Add(actual);
                            inicio = i;
                        }
                    }
                }
                if (cortar)
                {
                    string s = lote.Substring(inicio, i - inicio).Trim();
                    if (s.Length > 0)
                    {
                        sentencias.Add(s);
                    }
                    inicio = siguiente;
                }
            }
            return sentencias;
        }

        private static bool SigueEnLaSentencia(string actual, string palabra)
        {
            string primera = Regex.Match(actual, @"^\w+").Value.ToUpper();
            if (primera == "CREATE" || primera == "ALTER" || primera == "DROP")
            {
                return true;
            }
            if (palabra == "SELECT")
            {
                return primera == "INSERT" && !Regex.IsMatch(actual, @"\bVALUES\b", Opciones) || Regex.IsMatch(actual, @"\b(UNION|ALL|EXISTS|IN)\s*$", Opciones);
            }
            if (palabra == "SET")
            {
                return primera == "UPDATE" && !Regex.IsMatch(actual, @"\bSET\b", Opciones);
            }
            return false;
        }

        /// <summary>
        /// Reescribe una sentencia protegida para SQLite. Resolver recibe cada nombre de dos o
        /// tres partes (base.dbo.objeto, dbo.objeto, INFORMATION_SCHEMA.vista, sys.vista) y
        /// devuelve cómo se llama en SQLite, o null para dejarlo.
        /// </summary>
        public static string Traducir(string sql, Func<string[], string> Resolver)
        {
            sql = Regex.Replace(sql, @"(?<![\w\]\.$@#])" + Identificador + @"(?:\.(?:" + Identificador + @")?){1,2}(?!\w)", m =>
            {
                string[] partes = Partes(m.Value);
                return partes.Length > 1 ? Resolver(partes) ?? m.Value : m.Value;
            }, Opciones);
            sql = Regex.Replace(sql, @"\b((?:n?var)?(?:char|binary))\s*\(\s*MAX\s*\)", "$1(-1)", Opciones);
            // The IDENTITY seed and increment are dropped, so numbering follows SQLite's defaults
            // rather than the declared values that SQL Server would honour.
            sql = Regex.Replace(sql, @"\bint\s+(?:NOT\s+NULL\s+)?IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(?:\s+NOT\s+NULL)?", "int identity", Opciones);
            sql = Regex.Replace(sql, @"\b(NON)?CLUSTERED\b", "", Opciones);
            // GETDATE becomes a local-time text string with milliseconds, not a datetime value as
            // in SQL Server.
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", Opciones);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Opciones);
            // SQLite's LENGTH counts trailing spaces, while SQL Server's LEN leaves them out, so
            // results differ for padded text.
            sql = Regex.Replace(sql, @"\bLEN\s*\(", "LENGTH(", Opciones);
            if (Regex.IsMatch(sql, @"^\s*SELECT\b", Opciones))
            {
                sql = AliasDeSelect(sql);
            }
            return sql;
        }

        /// <summary>
        /// Cambia cada "alias = expresión" de la lista de un SELECT por "(expresión) AS alias".
        /// </summary>
        private static string AliasDeSelect(string sql)
        {
            Match inicio = Regex.Match(sql, @"^\s*SELECT\s+(DISTINCT\s+)?", Opciones);
            int desde = inicio.Length;
            int nivel = 0, hasta = sql.Length;
            for (int i = desde; i < sql.Length; i++)
            {
                if (sql[i] == '(') nivel++;
                else if (sql[i] == ')') nivel--;
                else if (nivel == 0 && Regex.IsMatch(sql.Substring(i), @"^\bFROM\b", Opciones) && (i == 0 || !char.IsLetterOrDigit(sql[i - 1])))
                {
                    hasta = i;
                    break;
                }
            }
            List<string> columnas = PartirPorComas(sql.Substring(desde, hasta - desde));
            for (int i = 0; i < columnas.Count; i++)
            {
                Match m = Regex.Match(columnas[i], @"^\s*(\[[^\]]+\]|[A-Za-z_]\w*)\s*=(?!=)\s*(.+?)\s*$", Opciones);
                if (m.Success)
                {
                    columnas[i] = " (" + m.Groups[2].Value + ") AS " + m.Groups[1].Value + " ";
                }
            }
            return sql.Substring(0, desde) + string.Join(",", columnas) + sql.Substring(hasta);
        }
    }
}
