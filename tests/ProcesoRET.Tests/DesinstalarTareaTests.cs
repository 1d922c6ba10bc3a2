/*
 * Runs DesinstalarTarea.exe under mono and checks that it deletes the cargador's scheduled-task
 * file. The test builds that file in a fresh folder, points the program at it through
 * TAREAS_PROGRAMADAS and puts the stubs folder first on PATH.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ProcesoRET.Tests
{
    public class DesinstalarTareaTests
    {
        [Fact]
        public void BorraLaTareaProgramadaDelCargador()
        {
            string carpeta = Rutas.CarpetaNueva();
            // Fake scheduled-task file, placed where the program is expected to look under the
            // folder named by TAREAS_PROGRAMADAS.
            string tarea = Path.Combine(carpeta, "Alpha 2000", "ProcesoRET");
            Directory.CreateDirectory(Path.GetDirectoryName(tarea));
            File.WriteAllText(tarea, "");

            ProcessStartInfo inicio = new ProcessStartInfo("mono", "DesinstalarTarea.exe");
            inicio.WorkingDirectory = Rutas.Salida("001_DesinstalarTarea");
            // Putting stubs first makes its commands win over any of the same name elsewhere on
            // PATH.
            inicio.EnvironmentVariables["PATH"] = Path.Combine(Rutas.Raiz, "stubs") + ":" + inicio.EnvironmentVariables["PATH"];
            inicio.EnvironmentVariables["TAREAS_PROGRAMADAS"] = carpeta;
            Rutas.Correr(inicio, 30);

            // El programa no espera a cmd.exe: se espera a que la tarea desaparezca.
            for (int i = 0; i < 100 && File.Exists(tarea); i++)
            {
                // Waits at most 100 × 100 ms, about ten seconds.
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(tarea));
        }
    }
}
