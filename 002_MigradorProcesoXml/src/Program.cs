using System;
using System.Windows.Forms;

namespace MigradorProcesoXml
{
    static class Program
    {
        /// <summary>
        /// Abre Form1; su evento Load lee el estado de la base de datos.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
