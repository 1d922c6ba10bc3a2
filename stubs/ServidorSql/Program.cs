// Sustituto de SQL Server para este proyecto: escucha en 127.0.0.1, habla TDS con
// System.Data.SqlClient y guarda cada base de datos como <carpeta>/<NOMBRE>.db en SQLite.
// Uso: ServidorSql <puerto> <carpeta de datos> [script.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ServidorSql
{
    /// <summary>
    /// Accepts TCP clients on loopback and gives each one a background thread that reads TDS
    /// messages through Canal. Each message is dispatched by type to login, batch, RPC or
    /// transaction handling, which calls Motor while holding its lock, and the built Respuesta is
    /// written back. The session is closed when the connection ends.
    /// </summary>
    public static class Program
    {
        private static Motor motor;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: ServidorSql <puerto> <carpeta de datos> [script.sql ...]");
                return 2;
            }
            motor = new Motor(args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                motor.EjecutarScript(args[i]);
                Console.WriteLine("Script ejecutado: " + args[i]);
            }
            TcpListener escucha = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            escucha.Start();
            Console.WriteLine("ServidorSql escuchando en 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient cliente = escucha.AcceptTcpClient();
                new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
            }
        }

        private static void Atender(TcpClient cliente)
        {
            Sesion sesion = null;
            try
            {
                using (cliente)
                {
                    Canal canal = new Canal(cliente.GetStream());
                    while (true)
                    {
                        var mensaje = canal.Leer();
                        if (mensaje == null)
                        {
                            return;
                        }
                        Respuesta resp = new Respuesta();
                        byte tipoRespuesta = 0x04;
                        // All requests from all connections run under this one lock, so clients
                        // are served one at a time, unlike SQL Server, which runs sessions
                        // concurrently.
                        lock (motor.Cerrojo)
                        {
                            var (tipo, datos, reiniciar) = mensaje.Value;
                            if (reiniciar && sesion != null)
                            {
                                string nuevaBase = motor.Reiniciar(sesion);
                                if (nuevaBase != null)
                                {
                                    resp.CambioEntorno(1, nuevaBase, "");
                                }
                            }
                            switch (tipo)
                            {
                                case 0x12:
                                    Prelogin(resp);
                                    break;
                                case 0x10:
                                    sesion = Login(datos, resp, canal);
                                    if (sesion == null)
                                    {
                                        canal.Escribir(tipoRespuesta, resp.Bytes);
                                        return;
                                    }
                                    break;
                                case 0x01:
                                    Atrapar(resp, 0xFD, () =>
                                    {
                                        BinaryReader r = Lector(datos);
                                        string texto = Encoding.Unicode.GetString(datos, (int)r.BaseStream.Position, datos.Length - (int)r.BaseStream.Position);
                                        motor.EjecutarLote(sesion, texto, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), resp, 0xFD);
                                    });
                                    resp.Listo(0xFD, 0, 0);
                                    break;
                                case 0x03:
                                    Rpc(sesion, datos, resp);
                                    break;
                                case 0x0E:
                                    Atrapar(resp, 0xFD, () => Transaccion(sesion, datos, resp));
                                    resp.Listo(0xFD, 0, 0);
                                    break;
                                case 0x06:
                                    // An attention is only acknowledged, since each request
                                    // finishes before the next message is read; SQL Server would
                                    // stop the running batch.
                                    resp.Listo(0xFD, 0x20, 0);
                                    break;
                                default:
                                    resp.Error(new ErrorSql(50000, "Tipo de mensaje TDS no soportado: " + tipo));
                                    resp.Listo(0xFD, Respuesta.ConError, 0);
                                    break;
                            }
                        }
                        canal.Escribir(tipoRespuesta, resp.Bytes);
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (sesion != null)
                {
                    lock (motor.Cerrojo)
                    {
                        motor.Cerrar(sesion);
                    }
                }
            }
        }

        /// <summary>
        /// Corre la acción; un error se responde como lo hace SQL Server y corta el pedido.
        /// </summary>
        private static bool Atrapar(Respuesta resp, byte tokenListo, Action accion)
        {
            try
            {
                accion();
                return true;
            }
            catch (ErrorSql e)
            {
                resp.Error(e);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                resp.Error(new ErrorSql(50000, e.Message));
            }
            resp.Listo(tokenListo, Respuesta.ConError | Respuesta.Mas, 0);
            return false;
        }

        /// <summary>
        /// Un lector que ya saltó los encabezados (ALL_HEADERS) del pedido.
        /// </summary>
        private static BinaryReader Lector(byte[] datos)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(datos), Encoding.Unicode);
            uint total = r.ReadUInt32();
            r.BaseStream.Position = total;
            return r;
        }

        private static void Prelogin(Respuesta resp)
        {
            byte[][] opciones =
            {
                new byte[] { 15, 0, 0x07, 0xD0, 0, 0 },
                new byte[] { 2 },
                new byte[] { 0 },
                new byte[0],
                new byte[] { 0 }
            };
            int desplazamiento = opciones.Length * 5 + 1;
            for (int i = 0; i < opciones.Length; i++)
            {
                resp.W.Write((byte)i);
                resp.W.Write((byte)(desplazamiento >> 8));
                resp.W.Write((byte)desplazamiento);
                resp.W.Write((byte)0);
                resp.W.Write((byte)opciones[i].Length);
                desplazamiento += opciones[i].Length;
            }
            resp.W.Write((byte)0xFF);
            foreach (byte[] opcion in opciones)
            {
                resp.W.Write(opcion);
            }
        }

        private static string Campo(byte[] datos, int posicion)
        {
            int inicio = BitConverter.ToUInt16(datos, posicion), largo = BitConverter.ToUInt16(datos, posicion + 2);
            return Encoding.Unicode.GetString(datos, inicio, largo * 2);
        }

        private static Sesion Login(byte[] datos, Respuesta resp, Canal canal)
        {
            // No password is read or checked, so any user is accepted; error 18456 is sent only
            // when the database cannot be opened, unlike SQL Server, which authenticates the
            // login.
            string usuario = Campo(datos, 40);
            string nombreBase = Campo(datos, 68);
            if (nombreBase.Length == 0)
            {
                nombreBase = "master";
            }
            int paquete = BitConverter.ToInt32(datos, 8);
            try
            {
                Sesion s = motor.NuevaSesion(nombreBase);
                resp.CambioEntorno(1, nombreBase, "master");
                resp.Info(5701, "Changed database context to '" + nombreBase + "'.");
                resp.CambioEntornoBytes(7, TipoTds.Colacion, new byte[0]);
                resp.CambioEntorno(2, "us_english", "");
                resp.AceptarLogin();
                resp.CambioEntorno(4, paquete.ToString(), "4096");
                resp.Listo(0xFD, 0, 0);
                canal.TamañoPaquete = paquete;
                return s;
            }
            catch (ErrorSql e)
            {
                resp.Error(e);
                resp.Error(new ErrorSql(18456, "Login failed for user '" + usuario + "'.", 14));
                resp.Listo(0xFD, Respuesta.ConError, 0);
                return null;
            }
        }

        private class Parametro
        {
            public string Nombre;
            public bool Salida;
            public TipoTds Tipo;
            public object Valor;
        }

        private static void Rpc(Sesion sesion, byte[] datos, Respuesta resp)
        {
            BinaryReader r = Lector(datos);
            ushort largoNombre = r.ReadUInt16();
            string procedimiento = largoNombre == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(largoNombre * 2));
            r.ReadUInt16();
            List<Parametro> parametros = new List<Parametro>();
            while (r.BaseStream.Position < datos.Length)
            {
                Parametro p = new Parametro();
                p.Nombre = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                p.Salida = (r.ReadByte() & 0x01) != 0;
                p.Tipo = TipoTds.Leer(r);
                p.Valor = p.Tipo.LeerValor(r);
                parametros.Add(p);
            }
            Dictionary<string, object> argumentos = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            bool bien = Atrapar(resp, 0xFF, () =>
            {
                if (procedimiento == "#10" || procedimiento.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    for (int i = 2; i < parametros.Count; i++)
                    {
                        if (!argumentos.TryAdd(parametros[i].Nombre, parametros[i].Valor))
                        {
                            throw new ErrorSql(134, "The variable name '" + parametros[i].Nombre + "' has already been declared. Variable names must be unique within a query batch or stored procedure.", 15);
                        }
                    }
                    motor.EjecutarLote(sesion, (string)parametros[0].Valor, argumentos, resp, 0xFF);
                }
                else
                {
                    foreach (Parametro p in parametros)
                    {
                        if (!argumentos.TryAdd(p.Nombre, p.Valor))
                        {
                            throw new ErrorSql(8143, "Parameter '" + p.Nombre + "' was supplied multiple times.");
                        }
                    }
                    motor.LlamarProcedimiento(sesion, Traductor.Objeto(procedimiento), argumentos, resp);
                }
            });
            resp.W.Write((byte)0x79);
            // The return status is 0 on success or -6 on error, never the procedure's own RETURN
            // value as SQL Server sends.
            resp.W.Write(bien ? 0 : -6);
            // A procedure called by number (a name starting with '#') gets no output parameters
            // back here, while SQL Server returns them.
            if (bien && !procedimiento.StartsWith("#"))
            {
                for (int i = 0; i < parametros.Count; i++)
                {
                    if (parametros[i].Salida)
                    {
                        resp.ValorDevuelto(i, parametros[i].Nombre, parametros[i].Tipo, argumentos[parametros[i].Nombre]);
                    }
                }
            }
            resp.Listo(0xFE, bien ? (ushort)0 : Respuesta.ConError, 0);
        }

        private static void Transaccion(Sesion sesion, byte[] datos, Respuesta resp)
        {
            BinaryReader r = Lector(datos);
            ushort pedido = r.ReadUInt16();
            byte[] descriptor = BitConverter.GetBytes((long)sesion.GetHashCode() + 1);
            // Only begin, commit and rollback are handled; other transaction requests, such as
            // savepoints, fail with 50000 here but work in SQL Server.
            switch (pedido)
            {
                case 5:
                    motor.Comenzar(sesion);
                    resp.CambioEntornoBytes(8, descriptor, new byte[0]);
                    break;
                case 7:
                    motor.Terminar(sesion, true);
                    resp.CambioEntornoBytes(9, new byte[0], descriptor);
                    break;
                case 8:
                    motor.Terminar(sesion, false);
                    resp.CambioEntornoBytes(10, new byte[0], descriptor);
                    break;
                default:
                    throw new ErrorSql(50000, "Pedido de transacción no soportado: " + pedido);
            }
        }
    }
}
