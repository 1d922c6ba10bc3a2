// Reemplazo de la librería DocumentosC del fabricante: lectura de un archivo XML.
using System.Collections.Generic;
using System.Xml;

namespace DocumentosC
{
    public class clsXML
    {
        private XmlDocument Documento;

        public clsXML(string Ruta)
        {
            Documento = new XmlDocument();
            Documento.Load(Ruta);
        }

        public XmlNode ObtenerNodo(string Ruta)
        {
            return Documento.SelectSingleNode(Ruta);
        }

        public List<XmlAttribute> ObtenerAtributosNodo(XmlNode Nodo)
        {
            List<XmlAttribute> atributos = new List<XmlAttribute>();
            if (Nodo.Attributes != null)
            {
                foreach (XmlAttribute atributo in Nodo.Attributes)
                {
                    atributos.Add(atributo);
                }
            }
            return atributos;
        }

        public List<XmlAttribute> ObtenerAtributosNodoPorRuta(string Ruta)
        {
            return ObtenerAtributosNodo(ObtenerNodo(Ruta));
        }
    }
}
