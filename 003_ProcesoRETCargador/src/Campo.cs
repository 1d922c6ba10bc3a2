/*
 * Describes one column for a row insert: name, text value, data type, and an index flag that
 * starts false.
 */
namespace ProcesoRETCargador
{
    public class Campo
    {

        public string Nombre { get; set; }
        public string Valor { get; set; }
        public TiposDato.TipoDato Tipo { get; set; }
        public bool TieneIndice { get; set; }

        public Campo()
        {
            this.TieneIndice = false;
        }
    }
}
