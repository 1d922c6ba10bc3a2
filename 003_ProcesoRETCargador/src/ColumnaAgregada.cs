/*
 * Pairs a table name with the name of a column in that table.
 */
namespace ProcesoRETCargador
{
    public class ColumnaAgregada
    {

        public string Tabla { get; set;}
        public string Nombre { get; set; }

        public ColumnaAgregada()
        {}
    }
}
