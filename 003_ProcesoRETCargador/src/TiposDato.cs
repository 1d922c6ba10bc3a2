/*
 * Maps column names to a column kind, then turns that kind into either a SQL Server column type or
 * a SQL literal for a given text value. The private constructor fills Campos once, and
 * getInstancia hands out that one shared instance. getTipo scans Campos, and both getTipoTexto and
 * getValorSegunTipo build on it, so any name missing from the list is treated as plain text.
 * TieneIndice and EsColumnaPrimaryKey are fixed name checks that never read Campos.
 */
using System.Collections.Generic;

namespace ProcesoRETCargador 
{
    public class TiposDato
    {
        /// <summary>
        /// Stays null until the first read of getInstancia, then holds the instance every later
        /// caller shares.
        /// </summary>
        private static TiposDato Instancia;

        /// <summary>
        /// Each member picks a column type in getTipoTexto and a literal format in
        /// getValorSegunTipo; the digit suffix on the decimal members is the scale, so TipoDecimal4
        /// becomes decimal(18,4).
        /// </summary>
        public enum TipoDato
        {
            TipoEntero,
            TipoDecimal,
            TipoDecimal3,
            TipoDecimal4,
            TipoDecimal6,
            TipoFecha,
            TipoFechaTiempo,
            TipoTexto,
            /// <summary>
            /// TipoID is the only kind whose column text carries more than a type; in
            /// getValorSegunTipo it has no case of its own and falls to the quoted-text default.
            /// </summary>
            TipoID,
            TipoTextoMaximo,
            /// <summary>
            /// Gives nvarchar(20) instead of the nvarchar(200) of TipoTexto; its values are quoted
            /// through the default branch of getValorSegunTipo.
            /// </summary>
            TipoTextoChico
        }

        /// <summary>
        /// Builds the name-to-kind table. getTipo returns the first exact match, so order would
        /// only matter if a name appeared twice; as written every name is distinct.
        /// </summary>
        private TiposDato()
        {
            Campos = new List<Campo>();

            Campos.Add(new Campo()
            {
                Nombre = "PESO_BRUTO_BULTOS",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "CANTIDAD_BULTOS",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "MONTO_SEGURO",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "MONTO_FLETE",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "MONTO_FOB",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "BASE_IMPONIBLE",
                Tipo = TipoDato.TipoDecimal
            });

            // Date-only kind: getValorSegunTipo drops any time of day from the input and writes
            // 09:00:00 instead.
            Campos.Add(new Campo()
            {
                Nombre = "FECHA_OFICIALIZACION",
                Tipo = TipoDato.TipoFecha
            });

            // Six decimal places, the widest scale in the table; the unit and official prices
            // below use four.
            Campos.Add(new Campo()
            {
                Nombre = "COTIZACION_PAGOS",
                Tipo = TipoDato.TipoDecimal6
            });

            Campos.Add(new Campo()
            {
                Nombre = "PESO_GUIA",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "CANTIDAD_BULTOS_DECLARADOS",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "CANTIDAD_UNIDAD_MEDIDA",
                Tipo = TipoDato.TipoDecimal3
            });

            Campos.Add(new Campo()
            {
                Nombre = "CANTIDAD_DECLARADA",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "CANTIDAD_DISPONIBLE",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "MONTO_CONCEPTO",
                Tipo = TipoDato.TipoDecimal
            });

            // Integer kind; EsColumnaPrimaryKey accepts this name, while TieneIndice does not.
            Campos.Add(new Campo()
            {
                Nombre = "NRO_LINEA",
                Tipo = TipoDato.TipoEntero
            });

            // Registered as TipoTexto, which is also the kind getTipo falls back to, so this entry
            // gives the same result as leaving the name out.
            Campos.Add(new Campo()
            {
                Nombre = "NRO_BOLETA",
                Tipo = TipoDato.TipoTexto
            });

            Campos.Add(new Campo()
            {
                Nombre = "IMPORTE_CONVERTIDO",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "IMPORTE_AFECTADO",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "ANIO_EJERCICIO",
                Tipo = TipoDato.TipoEntero
            });

            Campos.Add(new Campo()
            {
                Nombre = "TOTAL_A_PAGAR",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "TOTAL_A_GARANTIZAR",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "MONTO_AFECTADO",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "COEFICIENTE",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "FECHA_IMPONIBLE",
                Tipo = TipoDato.TipoFecha
            });

            Campos.Add(new Campo()
            {
                Nombre = "PESO_NETO_KGR",
                Tipo = TipoDato.TipoDecimal3
            });

            Campos.Add(new Campo()
            {
                Nombre = "CANTIDAD_ESPECIFICA",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "VALOR_DERECHO_ESPECIFICO",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "CANTIDAD_ESTADISTICA",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "MONTO_FOB_DIV",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "MONTO_FOB_DOL",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "AJUSTE_A_DEDUCIR",
                Tipo = TipoDato.TipoDecimal
            });

            // This hyphenated name and the underscore one after it are separate entries; getTipo
            // compares exact strings, so each spelling resolves only to its own entry.
            Campos.Add(new Campo()
            {
                Nombre = "AJUSTE_A-INCLUIR",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "AJUSTE_A_INCLUIR",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "BASE_IMPONIBLE_DIV",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "BASE_IMPONIBLE_DOL",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "PRECIO_UNITARIO",
                Tipo = TipoDato.TipoDecimal4
            });

            Campos.Add(new Campo()
            {
                Nombre = "COEFICIENTE_DERECHO_INC",
                Tipo = TipoDato.TipoDecimal6
            });

            Campos.Add(new Campo()
            {
                Nombre = "INSUMOS_IMPORTADOS_TEMPORARIOS",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "INSUMOS_IMPORTADOS_A_CONSUMO",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "PRECIO_OFICIAL_DOL",
                Tipo = TipoDato.TipoDecimal4
            });

            Campos.Add(new Campo()
            {
                Nombre = "CERTIFICADO",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "MONTO",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "MONTO_BASE",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "COEFICIENTE_APLICADO",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "PORC_DISTRIBUCION",
                Tipo = TipoDato.TipoDecimal4
            });

            // Names from here on are mixed case; matching is case-sensitive, so a column spelled
            // FECHACARGA would fall back to text.
            Campos.Add(new Campo()
            {
                Nombre = "FechaCarga",
                Tipo = TipoDato.TipoFechaTiempo
            });

            Campos.Add(new Campo()
            {
                Nombre = "Fecha",
                Tipo = TipoDato.TipoFechaTiempo
            });

            // TipoTextoMaximo gives nvarchar(MAX), so long text here is not bound by the 200
            // characters of plain text.
            Campos.Add(new Campo()
            {
                Nombre = "Error",
                Tipo = TipoDato.TipoTextoMaximo
            });

            Campos.Add(new Campo()
            {
                Nombre = "TamañoArchivoMB",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "TamañoArchivoKB",
                Tipo = TipoDato.TipoDecimal
            });

            Campos.Add(new Campo()
            {
                Nombre = "CantidadMinutosProcesamiento",
                Tipo = TipoDato.TipoDecimal
            });
            Campos.Add(new Campo()
            {
                Nombre = "CantidadSegundosProcesamiento",
                Tipo = TipoDato.TipoDecimal
            });
            // Gives nvarchar(20), and this name is also in TieneIndice and EsColumnaPrimaryKey;
            // the other key names there are absent from this list and so get nvarchar(200).
            Campos.Add(new Campo()
            {
                Nombre = "IDN_ITEM",
                Tipo = TipoDato.TipoTextoChico
            });
            Campos.Add(new Campo()
            {
                Nombre = "Log",
                Tipo = TipoDato.TipoTextoMaximo
            });
            // The only TipoID entry, so ID is the one name getTipoTexto turns into an identity
            // column.
            Campos.Add(new Campo()
            {
                Nombre = "ID",
                Tipo = TipoDato.TipoID
            });
        }

        /// <summary>
        /// Builds the table on the first read and returns the same object on every later read.
        /// </summary>
        public static TiposDato getInstancia
        {
            get
            {
                if (Instancia == null)
                {
                    Instancia = new TiposDato();
                }
                return Instancia;
            }
        }

        /// <summary>
        /// Has a public setter: replacing or editing this list changes what getTipo, and so both
        /// text builders, return for every user of the shared instance.
        /// </summary>
        public List<Campo> Campos { get; set; }

        /// <summary>
        /// Fixed set of five names compared case-sensitively; any other name, null included, gives
        /// false.
        /// </summary>
        public bool TieneIndice(string NombreColumna)
        {
            switch (NombreColumna)
            {
                case "DESPACHO":
                    return true;
                case "NRO_ITEM":
                    return true;
                case "NRO_SUBITEM":
                    return true;
                case "IDN_DESPACHO":
                    return true;
                case "IDN_ITEM":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same names as TieneIndice plus NRO_LINEA, six in all; anything else, null included,
        /// gives false.
        /// </summary>
        public bool EsColumnaPrimaryKey(string NombreColumna)
        {
            switch (NombreColumna)
            {
                case "DESPACHO":
                    return true;
                case "IDN_DESPACHO":
                    return true;
                case "NRO_ITEM":
                    return true;
                case "NRO_LINEA":
                    return true;
                case "IDN_ITEM":
                    return true;
                case "NRO_SUBITEM":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Linear scan with exact, case-sensitive comparison; an unknown name or null gives
        /// TipoTexto rather than an error.
        /// </summary>
        public TipoDato getTipo(string NombreColumna)
        {
            foreach (Campo Campo in Campos)
            {
                if (Campo.Nombre == NombreColumna)
                {
                    return Campo.Tipo;
                }
            }
            return TipoDato.TipoTexto;
        }

        /// <summary>
        /// Example: CANTIDAD_UNIDAD_MEDIDA is TipoDecimal3 and gives decimal(18,3), while an
        /// unlisted name such as DESPACHO gives nvarchar(200).
        /// </summary>
        public string getTipoTexto(string NombreColumna)
        {
            TipoDato Tipo = getTipo(NombreColumna);
            switch (Tipo)
            {
                case TipoDato.TipoEntero:
                    return getEnteroTexto();
                case TipoDato.TipoDecimal:
                    return getDecimalTexto();
                case TipoDato.TipoDecimal3:
                    return getDecimal3Texto();
                case TipoDato.TipoDecimal4:
                    return getDecimal4Texto();
                case TipoDato.TipoDecimal6:
                    return getDecimal6Texto();
                case TipoDato.TipoFecha:
                    return getFechaTexto();
                case TipoDato.TipoFechaTiempo:
                    return getFechaTiempoTexto();
                case TipoDato.TipoTextoChico:
                    return getTextoTextoChico();
                case TipoDato.TipoTexto:
                    return getTextoTexto();
                case TipoDato.TipoTextoMaximo:
                    return getTextoTextoMax();
                case TipoDato.TipoID:
                    return getIDTexto();
                // Reached only by an enum value outside the declared members, such as an integer
                // cast to TipoDato.
                default:
                    return getTextoTexto();
            }
        }

        /// <summary>
        /// Returns the value as SQL literal text: numbers unquoted, dates and text in single
        /// quotes. Bad input surfaces as exceptions from decimal.Parse or DateTime.Parse, and a
        /// null Valor throws at the first Replace or Parse call.
        /// </summary>
        public string getValorSegunTipo(string NombreColumna, string Valor)
        {
            TipoDato Tipo = getTipo(NombreColumna);
            switch (Tipo)
            {
                // All five numeric kinds share one path, so an integer column also accepts 3,5 and
                // yields 3.5 unchanged.
                case TipoDato.TipoEntero:
                    return getValorNumerico(Valor);
                case TipoDato.TipoDecimal:
                    return getValorNumerico(Valor);
                case TipoDato.TipoDecimal3:
                    return getValorNumerico(Valor);
                case TipoDato.TipoDecimal4:
                    return getValorNumerico(Valor);
                case TipoDato.TipoDecimal6:
                    return getValorNumerico(Valor);
                case TipoDato.TipoFecha:
                    // The es-AR culture reads numeric dates with the day before the month.
                    var dtmFecha = System.DateTime.Parse(Valor, new System.Globalization.CultureInfo("es-AR"));
                    // Built by hand as year-MM-ddT09:00:00: month and day are padded to two
                    // digits, the year is not padded, and the time is fixed whatever the input
                    // held.
                    var Fecha = dtmFecha.Year + "-" + dtmFecha.Month.ToString("D2") + "-" + dtmFecha.Day.ToString("D2") + "T09:00:00";
                    return "'" + Fecha + "'";
                case TipoDato.TipoFechaTiempo:
                    var dtmFechaTiempo = System.DateTime.Parse(Valor, new System.Globalization.CultureInfo("es-AR"));
                    // The s pattern is yyyy-MM-ddTHH:mm:ss under the invariant culture, so the
                    // input time is kept to the second and any fraction is dropped.
                    var FormatoFecha = dtmFechaTiempo.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
                    return "'" + FormatoFecha + "'";
                case TipoDato.TipoTexto:
                    // Commas become dots even in text, so A,B is written 'A.B'; each single quote
                    // is doubled, so it's becomes 'it''s' and does not end the literal early.
                    return "'" + Valor.Replace(",", ".").Replace("'", "''") + "'";
                case TipoDato.TipoTextoMaximo:
                    return "'" + Valor.Replace(",", ".").Replace("'", "''") + "'";
                // TipoTextoChico and TipoID land here and are quoted exactly like text.
                default:
                    return "'" + Valor.Replace(",", ".").Replace("'", "''") + "'";
            }
        }

        /// <summary>
        /// Turns a decimal comma into a dot and trims, then parses only to validate; the parsed
        /// number is discarded and the normalized text is returned. Example: ' 12,50 ' gives 12.50.
        /// A thousands separator fails: 1.234,56 becomes 1.234.56 and decimal.Parse throws
        /// FormatException, as it also does for an empty string.
        /// </summary>
        private static string getValorNumerico(string Valor)
        {
            var Numero = Valor.Replace(",", ".").Trim();
            decimal.Parse(Numero, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            return Numero;
        }

        /// <summary>
        /// Two decimals at precision 18; most numeric entries in Campos use this kind.
        /// </summary>
        private string getDecimalTexto()
        {
            return "decimal(18,2)";
        }

        private string getDecimal3Texto()
        {
            return "decimal(18,3)";
        }

        private string getDecimal4Texto()
        {
            return "decimal(18,4)";
        }

        private string getDecimal6Texto()
        {
            return "decimal(18,6)";
        }

        private string getTextoTexto()
        {
            return "nvarchar(200)";
        }

        private string getTextoTextoChico()
        {
            return "nvarchar(20)";
        }

        private string getTextoTextoMax()
        {
            return "nvarchar(MAX)";
        }

        /// <summary>
        /// Date-only and date-time kinds share the datetime type; they differ only in how
        /// getValorSegunTipo formats the literal.
        /// </summary>
        private string getFechaTexto()
        {
            return "datetime";
        }

        private string getFechaTiempoTexto()
        {
            return "datetime";
        }

        private string getEnteroTexto()
        {
            return "int";
        }

        /// <summary>
        /// A full column definition rather than a bare type: NOT NULL plus an identity that starts
        /// at 1 and steps by 1.
        /// </summary>
        private string getIDTexto()
        {
            return "int NOT NULL IDENTITY(1,1)";
        }
    }
}
