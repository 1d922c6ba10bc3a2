/*
 * Path helpers for the tests. They find the repository root relative to the test binaries, locate
 * a project's build output, create unique temporary folders and files, and run a built program
 * while capturing its console text.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ProcesoRET.Tests
{
    /// <summary>
    /// Rutas de la copia del proyecto y de los programas construidos.
    /// </summary>
    public static class Rutas
    {
        /// <summary>
        /// Climbs four levels from the test binaries folder. For example,
        /// root/tests/ProcesoRET.Tests/bin/Debug resolves to root.
        /// </summary>
        public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        public static string Salida(string Proyecto)
        {
            return Path.Combine(Raiz, Proyecto, "bin", "Debug");
        }

        public static string CarpetaNueva()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call returns a distinct
            // folder.
            string carpeta = Path.Combine(Path.GetTempPath(), "ProcesoRET.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        public static string ArchivoNuevo(string Carpeta, string Nombre, params string[] Lineas)
        {
            string ruta = Path.Combine(Carpeta, Nombre);
            File.WriteAllLines(ruta, Lineas);
            return ruta;
        }

        /// <summary>
        /// Corre un programa construido con mono y devuelve lo que escribió en la consola.
        /// </summary>
        public static string Correr(ProcessStartInfo Inicio, int Segundos)
        {
            Inicio.UseShellExecute = false;
            Inicio.RedirectStandardOutput = true;
            Inicio.RedirectStandardError = true;
            using (Process proceso = Process.Start(Inicio))
            {
                // Both streams are read asynchronously before waiting, so a full pipe buffer
                // cannot stall the child while this method waits on it.
                var salida = proceso.StandardOutput.ReadToEndAsync();
                var errores = proceso.StandardError.ReadToEndAsync();
                if (!proceso.WaitForExit(Segundos * 1000))
                {
                    proceso.Kill();
                }
                // Returns all of standard output followed by all of standard error, not
                // interleaved. Result waits for each stream to close, including after a Kill.
                return salida.Result + errores.Result;
            }
        }
    }
}
