using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using MigradorProcesoXml;

namespace ProcesoRET.Tests
{
    /// <summary>
    /// 004 tal como se construye, copiado a una carpeta de prueba con su configuración apuntando
    /// a esa carpeta y a un sustituto de SQL Server con la base que armó CreadorDbProcesoXml.
    /// </summary>
    public class CargadorPrueba : IDisposable
    {
        public readonly ServidorPrueba Servidor = new ServidorPrueba(ServidorPrueba.BaseAnterior);
        public readonly string Entrada;
        public readonly string Backup;
        private readonly string programa;

        public CargadorPrueba(bool CrearBaseNueva = true)
        {
            if (CrearBaseNueva)
            {
                Servidor.Apuntar();
                Environment.CurrentDirectory = Rutas.Salida("002_MigradorProcesoXml");
                new CreadorDbProcesoXml(new ProgressBar(), null).CrearDb();
            }
            Entrada = Path.Combine(Servidor.Carpeta, "Entrada");
            Backup = Path.Combine(Servidor.Carpeta, "Backup");
            programa = Path.Combine(Servidor.Carpeta, "programa");
            Directory.CreateDirectory(Entrada);
            Directory.CreateDirectory(Backup);
            Directory.CreateDirectory(Path.Combine(programa, "Vistas"));
            string salida = Rutas.Salida("004_ProcesoRETMain");
            foreach (string archivo in Directory.GetFiles(salida, "*", SearchOption.AllDirectories))
            {
                File.Copy(archivo, Path.Combine(programa, archivo.Substring(salida.Length + 1)));
            }
            File.WriteAllText(Path.Combine(programa, "ProcesoRETMain.exe.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><connectionStrings>" +
                "<add name=\"HISTORIAL\" connectionString=\"" + Servidor.CadenaConexion() + "\" providerName=\"System.Data.SqlClient\" />" +
                "</connectionStrings><appSettings>" +
                "<add key=\"RutaCarpetaBackup\" value=\"" + Backup + "\" />" +
                "<add key=\"CarpetaMonitorear1\" value=\"" + Entrada + "\" />" +
                "<add key=\"HabilitarEnvioMailPdf\" value=\"S\" />" +
                "<add key=\"PathPdf\" value=\"/pdf\" />" +
                "<add key=\"CuerpoMail\" value=\"Adjunto el PDF\" />" +
                "</appSettings></configuration>");
        }

        /// <summary>
        /// Deja un archivo en la carpeta monitoreada; los .ESTADO, .VENCIMIENTO y .TERCEROS se
        /// escribieron hace cinco minutos.
        /// </summary>
        public string Archivo(string Nombre, params string[] Lineas)
        {
            string ruta = Rutas.ArchivoNuevo(Entrada, Nombre, Lineas);
            File.SetLastWriteTime(ruta, DateTime.Now.AddMinutes(-5));
            return ruta;
        }

        /// <summary>
        /// Una pasada de 004; devuelve lo que escribió en la consola.
        /// </summary>
        public string Correr()
        {
            ProcessStartInfo inicio = new ProcessStartInfo("mono", "ProcesoRETMain.exe");
            inicio.WorkingDirectory = programa;
            inicio.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Rutas.Correr(inicio, 120);
        }

        public object Escalar(string Sql)
        {
            return Servidor.Escalar(Sql);
        }

        public void Dispose()
        {
            Servidor.Dispose();
        }
    }
}
