// Reemplazo de la librería Alpha.DamNet del fabricante: los datos de conexión salen de la
// cadena de conexión del archivo de configuración del programa que corre.
using System.Configuration;

namespace Alpha.DamNet
{
    public class DatosConexionNet
    {
        public string ConnectionStringNet { get; set; }
    }

    public class DamNetMain
    {
        public DatosConexionNet getDatosConexion(string nombre)
        {
            ConnectionStringSettings conexion = ConfigurationManager.ConnectionStrings[nombre];
            if (conexion == null)
            {
                throw new ConfigurationErrorsException("No se encuentra la cadena de conexión " + nombre);
            }
            return new DatosConexionNet { ConnectionStringNet = conexion.ConnectionString };
        }
    }
}
