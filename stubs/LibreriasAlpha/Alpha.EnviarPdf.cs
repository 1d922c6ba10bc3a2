// Reemplazo de la librería Alpha.EnviarPdf del fabricante. EnviadorPdf es un sustituto simple
// del servicio de correo: registra en el log el mail que enviaría, no envía nada.
using System.IO;

namespace Alpha.EnviarPdf
{
    public enum tiposMail
    {
        Importadores = 1,
        Exportadores = 2
    }

    public static class Helper
    {
        /// <summary>
        /// Ruta del PDF del despacho bajo la carpeta de PDFs, en la carpeta del CUIT.
        /// </summary>
        public static string ObtenerPathPdf(string PathPdf, string CuitImpoExpo, string NroDespacho)
        {
            return Path.Combine(PathPdf, CuitImpoExpo, NroDespacho + ".pdf");
        }
    }

    public static class EnviadorPdf
    {
        public static void Enviar(string NroDespacho, string PathPdf, string CuitImpoExpo, int TipoMail, string CuerpoMail)
        {
            Alpha.Util.Log.Logger.Info("Mail a " + (tiposMail)TipoMail + " CUIT " + CuitImpoExpo + ", despacho " + NroDespacho + ", adjunto " + PathPdf + ": " + CuerpoMail);
        }
    }
}
