/*
 * Loads a despacho's items XML into tables prefixed ITEMS_, with Persistencia creating tables and
 * columns as it goes. When processing is due and the caratula already exists, ProcesarArchivo
 * takes the despacho id from the file name, calls BorrarItems, walks the tree from DESPACHO_ITEMS,
 * then marks the caratula complete. ProcesarNodo recurses and stamps every row with IDN_DESPACHO.
 * Rows below the article level also get the IDN_ITEM read from the enclosing article's NRO_ITEM
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ProcesoRETCargador.Lectura
{
    public class ItemXML
    {
        private static ItemXML Instancia;
        private ItemXML()
        { }

        public static ItemXML getInstancia
        {
            get
            {
                if (Instancia == null)
                {
                    Instancia = new ItemXML();
                }
                return Instancia;
            }
        }


        /// <summary>
        /// Returns false only when items are due but the caratula is not yet stored, and in that
        /// case the database is not changed. Returns true both after a load and when ProcesarItem
        /// reports nothing to do. The id is the file name minus its first character, and unlike
        /// CaratulaXML it is passed down as the despacho number.
        /// </summary>
        public bool ProcesarArchivo(string Ruta, string ConnectionString)
        {
            DocumentosC.clsXML Archivo = new DocumentosC.clsXML(Ruta);

            string NombreArchivo = Path.GetFileNameWithoutExtension(Ruta);
            string IDN_DESPACHO = NombreArchivo.Substring(1, NombreArchivo.Length -1);


            if (Persistencia.getInstancia.ProcesarItem(IDN_DESPACHO, ConnectionString))
            {
                // Antes de limpiar verificando que este la caratula . 
                if (Estructura.getInstancia.ExisteCaratula(IDN_DESPACHO, ConnectionString))
                {
                    Persistencia.getInstancia.BorrarItems(IDN_DESPACHO, ConnectionString);


                    ProcesarNodo(
                        Archivo.ObtenerNodo("DESPACHO_ITEMS"),
                        Ruta, ConnectionString, IDN_DESPACHO, "");

                    // Runs only after the whole tree is stored, so an exception during insertion
                    // leaves this completion step undone.
                    Persistencia.getInstancia.ActualizarEstadoCompletoCaratula(IDN_DESPACHO, ConnectionString);
                    return true;    
                }
                else
                {
                    return false;
                }
                                    
            }
            return true;
        }

        private void ProcesarNodo(XmlNode Nodo,
            string Ruta,
            string ConnectionString,
            string NroDespacho,
            string NroItem)
        {
            // The root DESPACHO_ITEMS is renamed to ITEMS_ARTICULOS so article rows land there;
            // every other element maps to ITEMS_ plus its upper-cased name.
            string NombreTabla = "ITEMS_" + Nodo.Name.ToUpper();

            //esto lo hago para que no me ponga el mismo nombre de tabla que ya está definido (_APERTURA_LIQUIDACIONES)
            if (NombreTabla == "ITEMS_DESPACHO_ITEMS")
            {
                NombreTabla = "ITEMS_ARTICULOS";
            }
            DocumentosC.clsXML Archivo = new DocumentosC.clsXML(Ruta);

            List<XmlAttribute> Atributos = Archivo.ObtenerAtributosNodo(Nodo);
            List<Campo> pqtCampos = new List<Campo>();

            //hago el chequeo de la existencia de la tabla
            Persistencia.getInstancia.ChequearExistenciaTabla(NombreTabla, ConnectionString);

            if (Atributos.Count > 0)
            {
                foreach (XmlAttribute Atributo in Atributos)
                {
                    // NRO_ITEM is matched on the raw attribute name before hyphens are replaced,
                    // so an attribute written NRO-ITEM becomes a column but does not set NroItem.
                    if (NombreTabla == "ITEMS_ARTICULOS" && Atributo.Name.ToUpper() == "NRO_ITEM")
                    {
                        NroItem = Atributo.Value;
                    }
                    //hago el chequeo de la existencia del campo
                    Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, Atributo.Name.Replace("-", "_"), ConnectionString);
                    pqtCampos.Add(new Campo() { Nombre = Atributo.Name.Replace("-", "_"), Valor = Atributo.Value });

                }
                //meto el numero de despacho                
                if (NombreTabla != "ITEMS_ARTICULOS")
                {
                    Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, "IDN_ITEM", ConnectionString);
                    pqtCampos.Add(new Campo() { Nombre = "IDN_ITEM", Valor = NroItem });
                }
                Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, "IDN_DESPACHO", ConnectionString);
                pqtCampos.Add(new Campo() { Nombre = "IDN_DESPACHO", Valor = NroDespacho });
                Persistencia.getInstancia.InsertarRegistro(NombreTabla, pqtCampos, ConnectionString);


                //ahora tengo que ver los hijos del nodo
                foreach (XmlNode Hijo in Nodo.ChildNodes)
                {
                    ProcesarNodo(Hijo, Ruta, ConnectionString, NroDespacho, NroItem);
                }
            }
            else
            {
                // Unlike CaratulaXML, grandchildren are visited here. For example, a
                // DESPACHO_ITEMS root with no attributes and a child with NRO_ITEM="1" gives an
                // ITEMS_ARTICULOS row. A grandchild element X under that child then gives an
                // ITEMS_X row with IDN_ITEM 1 and the file's despacho id.
                foreach (XmlNode Hijo in Nodo.ChildNodes)
                {
                    // Text and comment nodes have no attributes and give no row.
                    if (Hijo.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    pqtCampos = new List<Campo>();
                    foreach (XmlAttribute Atributo in Hijo.Attributes)
                    {
                        // NroItem is not reset between siblings, so a child without NRO_ITEM keeps
                        // the previous sibling's number for itself and its descendants.
                        if (NombreTabla == "ITEMS_ARTICULOS" && Atributo.Name.ToUpper() == "NRO_ITEM")
                        {
                            NroItem = Atributo.Value;
                        }
                        //hago el chequeo de la existencia del campo
                        Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, Atributo.Name.Replace("-", "_"), ConnectionString);
                        pqtCampos.Add(new Campo() { Nombre = Atributo.Name.Replace("-", "_"), Valor = Atributo.Value });
                    }
                    //hago el chequeo de la existencia del campo del numero de despacho
                    Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, "IDN_DESPACHO", ConnectionString);
                    pqtCampos.Add(new Campo() { Nombre = "IDN_DESPACHO", Valor = NroDespacho });

                    if (NombreTabla != "ITEMS_ARTICULOS")
                    {
                        Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, "IDN_ITEM", ConnectionString);
                        pqtCampos.Add(new Campo() { Nombre = "IDN_ITEM", Valor = NroItem });
                    }

                    Persistencia.getInstancia.InsertarRegistro(NombreTabla, pqtCampos, ConnectionString);

                    foreach (XmlNode Nieto in Hijo.ChildNodes)
                    {
                        ProcesarNodo(Nieto, Ruta, ConnectionString, NroDespacho, NroItem);
                    }

                }

            }
        }
    }
}
