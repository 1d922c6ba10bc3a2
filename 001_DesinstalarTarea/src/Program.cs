/*
 * Deletes a scheduled task by running schtasks through a hidden cmd.exe window, with the task name
 * chosen by Windows version.
 */
using System;
using System.Diagnostics;

namespace DesinstalarTarea
{
    class Program
    {
        static void Main(string[] args)
        {
            
            string tarea;
            // Below version 6.0 the task is named at the root; from 6.0 up, the backslash places
            // it inside a task folder.
            if (Environment.OSVersion.Version < new Version(6, 0))
            {
                tarea = "ProcesoRETAlpha";
            }
            else
            {
                tarea = "Alpha 2000\\ProcesoRET";
            }

            Process proc = new Process();
            ProcessStartInfo psI = new ProcessStartInfo();
            psI.WindowStyle = ProcessWindowStyle.Hidden;
            psI.FileName = "cmd.exe";
            // /F skips the confirmation prompt, and the quotes keep the space in the folder name
            // intact.
            psI.Arguments = "/C schtasks /Delete /TN \"" + tarea + "\" /F";
            proc.StartInfo = psI;
            // The program neither waits for schtasks nor reads its result.
            proc.Start();
        }
    }
}
