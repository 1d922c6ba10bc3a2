// Sustituto de SQL Server: el protocolo TDS 7.4, solo lo que System.Data.SqlClient usa con este
// proyecto (prelogin sin cifrado, login SQL, lotes SQL, llamadas RPC, pedidos de transacción).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ServidorSql
{
    /// <summary>
    /// Tipo de un valor en TDS: el byte del tipo y sus datos de largo, precisión y escala.
    /// </summary>
    public class TipoTds
    {
        public const byte IntN = 0x26, Bit = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FloatN = 0x6D, DateTimeN = 0x6F,
            VarChar = 0xA7, Char = 0xAF, NVarChar = 0xE7, NChar = 0xEF;

        public byte Codigo;
        public int Largo;
        public byte Precision;
        public byte Escala;

        public static readonly byte[] Colacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static TipoTds Entero(int Largo) => new TipoTds { Codigo = IntN, Largo = Largo };
        public static TipoTds Flotante() => new TipoTds { Codigo = FloatN, Largo = 8 };
        public static TipoTds Fecha() => new TipoTds { Codigo = DateTimeN, Largo = 8 };
        public static TipoTds Texto(bool Maximo) => new TipoTds { Codigo = NVarChar, Largo = Maximo ? 0xFFFF : 8000 };
        public static TipoTds Decimal(int Precision, int Escala) => new TipoTds { Codigo = DecimalN, Largo = 17, Precision = (byte)Precision, Escala = (byte)Escala };

        public bool EsTexto => Codigo == VarChar || Codigo == Char || Codigo == NVarChar || Codigo == NChar;
        public bool EsPlp => EsTexto && Largo == 0xFFFF;

        public void Escribir(BinaryWriter w)
        {
            w.Write(Codigo);
            if (EsTexto)
            {
                w.Write((ushort)Largo);
                w.Write(Colacion);
            }
            else
            {
                w.Write((byte)Largo);
                if (Codigo == DecimalN || Codigo == NumericN)
                {
                    w.Write(Precision);
                    w.Write(Escala);
                }
            }
        }

        public static TipoTds Leer(BinaryReader r)
        {
            TipoTds t = new TipoTds { Codigo = r.ReadByte() };
            switch (t.Codigo)
            {
                case VarChar:
                case Char:
                case NVarChar:
                case NChar:
                case 0xA5:
                case 0xAD:
                    t.Largo = r.ReadUInt16();
                    if (t.EsTexto)
                    {
                        r.ReadBytes(5);
                    }
                    break;
                case DecimalN:
                case NumericN:
                    t.Largo = r.ReadByte();
                    t.Precision = r.ReadByte();
                    t.Escala = r.ReadByte();
                    break;
                case 0x2A:
                case 0x29:
                case 0x2B:
                    t.Escala = r.ReadByte();
                    break;
                case 0x28:
                    break;
                default:
                    t.Largo = r.ReadByte();
                    break;
            }
            return t;
        }

        /// <summary>
        /// Lee un valor de este tipo, como lo manda el cliente en un parámetro RPC.
        /// </summary>
        public object LeerValor(BinaryReader r)
        {
            if (EsPlp || Codigo == 0xA5 && Largo == 0xFFFF)
            {
                ulong total = r.ReadUInt64();
                if (total == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream datos = new MemoryStream();
                for (uint parte = r.ReadUInt32(); parte != 0; parte = r.ReadUInt32())
                {
                    datos.Write(r.ReadBytes((int)parte));
                }
                return Codigo == 0xA5 ? datos.ToArray() : DecodificarTexto(datos.ToArray());
            }
            int largo;
            if (EsTexto || Codigo == 0xA5 || Codigo == 0xAD)
            {
                largo = r.ReadUInt16();
                if (largo == 0xFFFF)
                {
                    return null;
                }
            }
            else
            {
                largo = r.ReadByte();
                if (largo == 0)
                {
                    return null;
                }
            }
            byte[] b = r.ReadBytes(largo);
            switch (Codigo)
            {
                case VarChar:
                case Char:
                case NVarChar:
                case NChar:
                    return DecodificarTexto(b);
                case 0xA5:
                case 0xAD:
                    return b;
                case IntN:
                    long n = 0;
                    for (int i = b.Length - 1; i >= 0; i--)
                    {
                        n = (n << 8) | b[i];
                    }
                    return b.Length == 1 ? n : b.Length == 2 ? (short)n : b.Length == 4 ? (int)n : n;
                case Bit:
                    return (long)b[0];
                case FloatN:
                    return b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case DecimalN:
                case NumericN:
                    decimal d = new decimal(BitConverter.ToInt32(b, 1), b.Length > 5 ? BitConverter.ToInt32(b, 5) : 0, b.Length > 9 ? BitConverter.ToInt32(b, 9) : 0, b[0] == 0, Escala);
                    // A decimal or numeric parameter is passed on as a double, so digits beyond
                    // what a double can hold are lost; SQL Server keeps such a value as an exact
                    // decimal.
                    return (double)d;
                case DateTimeN:
                    if (b.Length == 4)
                    {
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    }
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10.0 / 3.0);
                case 0x28:
                    return new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16);
                case 0x2A:
                    byte[] tiempo = new byte[8];
                    Array.Copy(b, tiempo, b.Length - 3);
                    long unidades = BitConverter.ToInt64(tiempo, 0);
                    for (int i = Escala; i < 7; i++)
                    {
                        unidades *= 10;
                    }
                    int dias = b[b.Length - 3] | b[b.Length - 2] << 8 | b[b.Length - 1] << 16;
                    return new DateTime(1, 1, 1).AddDays(dias).AddTicks(unidades);
                default:
                    throw new ErrorSql(206, "Operand type clash: tipo TDS 0x" + Codigo.ToString("X2") + " no soportado.");
            }
        }

        private string DecodificarTexto(byte[] b)
        {
            // VarChar and Char bytes are decoded as Latin-1 whatever collation the client sent,
            // because the five collation bytes are skipped at 69; SQL Server would use the code
            // page of that collation.
            return Codigo == NVarChar || Codigo == NChar ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
        }

        /// <summary>
        /// Escribe un valor de este tipo en una fila o en un valor devuelto.
        /// </summary>
        public void EscribirValor(BinaryWriter w, object valor)
        {
            if (EsTexto)
            {
                byte[] b = valor == null ? null : Codigo == NVarChar || Codigo == NChar ? Encoding.Unicode.GetBytes(Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture)) : Encoding.Latin1.GetBytes(Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture));
                if (EsPlp)
                {
                    if (b == null)
                    {
                        w.Write(ulong.MaxValue);
                        return;
                    }
                    w.Write((ulong)b.Length);
                    if (b.Length > 0)
                    {
                        w.Write((uint)b.Length);
                        w.Write(b);
                    }
                    w.Write(0u);
                    return;
                }
                if (b == null)
                {
                    w.Write((ushort)0xFFFF);
                    return;
                }
                if (b.Length > Largo)
                {
                    Array.Resize(ref b, Largo);
                }
                w.Write((ushort)b.Length);
                w.Write(b);
                return;
            }
            if (valor == null)
            {
                w.Write((byte)0);
                return;
            }
            switch (Codigo)
            {
                case IntN:
                    long n = Convert.ToInt64(valor);
                    w.Write((byte)Largo);
                    if (Largo == 8) w.Write(n);
                    else if (Largo == 4) w.Write((int)n);
                    else if (Largo == 2) w.Write((short)n);
                    else w.Write((byte)n);
                    break;
                case Bit:
                    w.Write((byte)1);
                    w.Write((byte)(Convert.ToInt64(valor) != 0 ? 1 : 0));
                    break;
                case FloatN:
                    w.Write((byte)Largo);
                    if (Largo == 4) w.Write(Convert.ToSingle(valor));
                    else w.Write(Convert.ToDouble(valor));
                    break;
                case DecimalN:
                case NumericN:
                    decimal d = Math.Round(Convert.ToDecimal(valor), Escala, MidpointRounding.AwayFromZero);
                    for (int i = 0; i < Escala; i++)
                    {
                        d *= 10;
                    }
                    int[] bits = decimal.GetBits(decimal.Truncate(d));
                    w.Write((byte)17);
                    w.Write((byte)(d < 0 ? 0 : 1));
                    w.Write(bits[0]);
                    w.Write(bits[1]);
                    w.Write(bits[2]);
                    w.Write(0);
                    break;
                case DateTimeN:
                    DateTime f = (DateTime)valor;
                    w.Write((byte)8);
                    w.Write((int)(f.Date - new DateTime(1900, 1, 1)).TotalDays);
                    w.Write((uint)Math.Round(f.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    throw new InvalidOperationException("Tipo de salida no soportado: " + Codigo);
            }
        }
    }

    /// <summary>
    /// Un error de SQL Server, que SqlClient levanta como SqlException.
    /// </summary>
    public class ErrorSql : Exception
    {
        public int Numero { get; }
        public byte Clase { get; }

        public ErrorSql(int Numero, string Mensaje, byte Clase = 16) : base(Mensaje)
        {
            this.Numero = Numero;
            this.Clase = Clase;
        }
    }

    /// <summary>
    /// Un conjunto de resultados: columnas con su tipo y filas.
    /// </summary>
    public class Resultado
    {
        public List<string> Columnas = new List<string>();
        public List<TipoTds> Tipos = new List<TipoTds>();
        public List<object[]> Filas = new List<object[]>();
    }

    /// <summary>
    /// Arma la respuesta de un pedido con los tokens de TDS.
    /// </summary>
    public class Respuesta
    {
        public const ushort Mas = 0x01, ConError = 0x02, ConCuenta = 0x10;
        private readonly MemoryStream datos = new MemoryStream();
        public readonly BinaryWriter W;

        public Respuesta()
        {
            W = new BinaryWriter(datos, Encoding.Unicode);
        }

        public byte[] Bytes => datos.ToArray();

        public void BVarChar(string s)
        {
            s = s ?? "";
            W.Write((byte)s.Length);
            W.Write(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            W.Write((ushort)s.Length);
            W.Write(Encoding.Unicode.GetBytes(s));
        }

        private void ConLargo(byte token, Action<Respuesta> cuerpo)
        {
            Respuesta interna = new Respuesta();
            cuerpo(interna);
            byte[] b = interna.Bytes;
            W.Write(token);
            W.Write((ushort)b.Length);
            W.Write(b);
        }

        public void CambioEntorno(byte tipo, string nuevo, string viejo)
        {
            ConLargo(0xE3, r => { r.W.Write(tipo); r.BVarChar(nuevo); r.BVarChar(viejo); });
        }

        public void CambioEntornoBytes(byte tipo, byte[] nuevo, byte[] viejo)
        {
            ConLargo(0xE3, r =>
            {
                r.W.Write(tipo);
                r.W.Write((byte)nuevo.Length);
                r.W.Write(nuevo);
                r.W.Write((byte)viejo.Length);
                r.W.Write(viejo);
            });
        }

        public void Info(int numero, string mensaje)
        {
            Mensaje(0xAB, numero, 0, mensaje);
        }

        public void Error(ErrorSql e)
        {
            Mensaje(0xAA, e.Numero, e.Clase, e.Message);
        }

        private void Mensaje(byte token, int numero, byte clase, string mensaje)
        {
            ConLargo(token, r =>
            {
                r.W.Write(numero);
                r.W.Write((byte)1);
                r.W.Write(clase);
                r.UsVarChar(mensaje);
                r.BVarChar("ServidorSql");
                r.BVarChar("");
                r.W.Write(1);
            });
        }

        public void AceptarLogin()
        {
            ConLargo(0xAD, r =>
            {
                r.W.Write((byte)1);
                r.W.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                r.BVarChar("Microsoft SQL Server");
                r.W.Write(new byte[] { 15, 0, 7, 0xD0 });
            });
        }

        public void Listo(byte token, ushort estado, long filas)
        {
            W.Write(token);
            W.Write(estado);
            // The current-command field is always written as zero, while SQL Server fills in the
            // kind of statement that finished.
            W.Write((ushort)0);
            W.Write(filas);
        }

        public void Tabla(Resultado res)
        {
            W.Write((byte)0x81);
            W.Write((ushort)res.Columnas.Count);
            for (int i = 0; i < res.Columnas.Count; i++)
            {
                W.Write(0);
                // Every column is sent with user type 0 and the same fixed flags, whatever its
                // real nullability or identity. SQL Server sends each column's own flags.
                W.Write((ushort)0x0009);
                res.Tipos[i].Escribir(W);
                BVarChar(res.Columnas[i]);
            }
            foreach (object[] fila in res.Filas)
            {
                W.Write((byte)0xD1);
                for (int i = 0; i < fila.Length; i++)
                {
                    res.Tipos[i].EscribirValor(W, fila[i]);
                }
            }
        }

        public void ValorDevuelto(int ordinal, string nombre, TipoTds tipo, object valor)
        {
            W.Write((byte)0xAC);
            W.Write((ushort)ordinal);
            BVarChar(nombre);
            W.Write((byte)1);
            W.Write(0);
            W.Write((ushort)0x0009);
            tipo.Escribir(W);
            tipo.EscribirValor(W, valor);
        }
    }

    /// <summary>
    /// Lee y escribe los mensajes de TDS (paquetes de hasta el tamaño acordado) sobre el socket.
    /// </summary>
    public class Canal
    {
        private readonly NetworkStream red;
        public int TamañoPaquete = 4096;

        public Canal(NetworkStream red)
        {
            this.red = red;
        }

        /// <summary>
        /// Devuelve el tipo del mensaje, su contenido y si pide reiniciar la conexión; null al
        /// cerrarse el socket.
        /// </summary>
        public (byte tipo, byte[] datos, bool reiniciar)? Leer()
        {
            MemoryStream mensaje = new MemoryStream();
            byte tipo = 0;
            bool reiniciar = false;
            bool primero = true;
            while (true)
            {
                byte[] cabecera = LeerExacto(8);
                if (cabecera == null)
                {
                    return null;
                }
                if (primero)
                {
                    tipo = cabecera[0];
                    reiniciar = (cabecera[1] & 0x18) != 0;
                    primero = false;
                }
                int largo = (cabecera[2] << 8) | cabecera[3];
                byte[] cuerpo = LeerExacto(largo - 8);
                if (cuerpo == null)
                {
                    return null;
                }
                mensaje.Write(cuerpo);
                if ((cabecera[1] & 0x01) != 0)
                {
                    return (tipo, mensaje.ToArray(), reiniciar);
                }
            }
        }

        private byte[] LeerExacto(int n)
        {
            byte[] b = new byte[n];
            int leidos = 0;
            while (leidos < n)
            {
                int r = red.Read(b, leidos, n - leidos);
                if (r <= 0)
                {
                    return null;
                }
                leidos += r;
            }
            return b;
        }

        public void Escribir(byte tipo, byte[] datos)
        {
            int porPaquete = TamañoPaquete - 8;
            int inicio = 0;
            byte numero = 1;
            do
            {
                int n = Math.Min(porPaquete, datos.Length - inicio);
                bool ultimo = inicio + n >= datos.Length;
                byte[] paquete = new byte[n + 8];
                paquete[0] = tipo;
                paquete[1] = (byte)(ultimo ? 1 : 0);
                paquete[2] = (byte)((n + 8) >> 8);
                paquete[3] = (byte)(n + 8);
                // Bytes 4 and 5 of the header stay zero, so no session id goes out, unlike SQL
                // Server, which puts the SPID there.
                paquete[6] = numero++;
                Array.Copy(datos, inicio, paquete, 8, n);
                red.Write(paquete, 0, paquete.Length);
                inicio += n;
            }
            while (inicio < datos.Length);
        }
    }
}
