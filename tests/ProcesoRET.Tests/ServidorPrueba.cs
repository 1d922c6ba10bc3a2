/*
 * Runs the substitute SQL Server as a dotnet process on a free loopback port, with its data in a
 * new temporary folder and the given scripts loaded. The constructor returns only after the server
 * prints its ready line. The class builds connection strings, runs scalar queries, and can
 * redirect the HISTORIAL setting to the server. Dispose ends the process, so each test wraps the
 * server in a using block.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Data.SqlClient;

namespace ProcesoRET.Tests
{
    /// <summary>
    /// Inicia el sustituto de SQL Server en un puerto libre y una carpeta nueva, con los scripts
    /// dados.
    /// </summary>
    public class ServidorPrueba : IDisposable
    {
        public static readonly string BaseAnterior = Path.Combine(Rutas.Raiz, "stubs", "ServidorSql", "ProcesoXmlAnterior.sql");
        private readonly Process proceso;
        public readonly int Puerto;
        public readonly string Carpeta = Rutas.CarpetaNueva();

        public ServidorPrueba(params string[] Scripts)
        {
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped so the server can bind that port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // The arguments are the server DLL, the port, the data folder, and each script path,
            // all quoted so paths with spaces work.
            ProcessStartInfo inicio = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Rutas.Raiz, "stubs", "ServidorSql", "bin", "Debug", "ServidorSql.dll") + "\" " + Puerto + " \"" + Path.Combine(Carpeta, "datos") + "\" " + string.Join(" ", Scripts.Select(s => "\"" + s + "\"")));
            inicio.UseShellExecute = false;
            inicio.RedirectStandardOutput = true;
            proceso = Process.Start(inicio);
            string linea;
            // Reads output lines until one contains "escuchando". A null line means the process
            // ended before becoming ready.
            while ((linea = proceso.StandardOutput.ReadLine()) != null && !linea.Contains("escuchando"))
            {
            }
            if (linea == null)
            {
                throw new InvalidOperationException("El sustituto de SQL Server no arrancó.");
            }
        }

        public string CadenaConexion(string Base = "PROCESOXML")
        {
            return "Data Source=127.0.0.1," + Puerto + ";Initial Catalog=" + Base + ";User ID=sa;Password=prueba;Encrypt=False;Enlist=False";
        }

        /// <summary>
        /// Apunta la cadena HISTORIAL de la configuración de este proceso a este servidor.
        /// </summary>
        public void Apuntar()
        {
            // Configuration entries reject changes at run time. This walks the entry's type
            // hierarchy and clears every private bool field whose name contains "readonly", so the
            // setter below accepts the new string. If no HISTORIAL entry exists, the GetType call
            // throws.
            ConnectionStringSettings historial = ConfigurationManager.ConnectionStrings["HISTORIAL"];
            for (Type t = historial.GetType(); t != null; t = t.BaseType)
            {
                foreach (FieldInfo campo in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(bool) && f.Name.ToLower().Contains("readonly")))
                {
                    campo.SetValue(historial, false);
                }
            }
            historial.ConnectionString = CadenaConexion();
        }

        public object Escalar(string Sql, string Base = "PROCESOXML")
        {
            // Opens a new connection for each call, against the chosen database. The result is the
            // first column of the first row, or null when the statement returns no rows.
            using (SqlConnection conexion = new SqlConnection(CadenaConexion(Base)))
            using (SqlCommand comando = new SqlCommand(Sql, conexion))
            {
                conexion.Open();
                return comando.ExecuteScalar();
            }
        }

        public string Version()
        {
            // The cast requires VersionBD to return a string in its first column.
            return (string)Escalar("EXEC VersionBD");
        }

        public void Dispose()
        {
            // The process is killed only if it is still running. Waiting for it to exit ensures it
            // is gone before the next test starts a new server.
            if (!proceso.HasExited)
            {
                proceso.Kill();
            }
            proceso.WaitForExit();
        }
    }
}
