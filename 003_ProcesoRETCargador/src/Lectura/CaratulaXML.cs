/*
 * Loads a despacho's caratula XML into database tables named after its elements, with Persistencia
 * creating tables and columns before each insert. ProcesarArchivo takes the despacho id from the
 * file name, asks Persistencia whether to proceed, calls BorrarCaratula, then walks the tree from
 * DESPACHO_CARATULA/CARATULA. ProcesarNodo recurses and passes the root's DESPACHO attribute down,
 * so child rows get it as IDN_DESPACHO. After the root's subtree is stored, a PDF mail can be sent
 * when configuration and the root attributes allow it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
//---------------------
using DocumentosC;
using System.Xml;
using Alpha.EnviarPdf;


namespace ProcesoRETCargador.Lectura
{
    public class CaratulaXML
    {
        private static CaratulaXML Instancia;       
        private CaratulaXML()
        {}

        /// <summary>
        /// Creates the single shared instance on first access; the class has no instance fields, so
        /// every caller uses the same object.
        /// </summary>
        public static CaratulaXML getInstancia
        {
            get
            {
                if (Instancia == null)
                {
                    Instancia = new CaratulaXML();
                }
                return Instancia;
            }
        }

        public void ProcesarArchivo(string Ruta, string ConnectionString)
        {
            clsXML Archivo = new clsXML(Ruta);

            string NombreArchivo = Path.GetFileNameWithoutExtension(Ruta);
            // Drops the first character of the file name, so D12345.xml yields 12345; an empty
            // file name makes Substring throw.
            string IDN_DESPACHO = NombreArchivo.Substring(1, NombreArchivo.Length -1);

            // Nothing is read or written unless ProcesarCaratula returns true, and BorrarCaratula
            // runs before any new row is inserted.
            if (Persistencia.getInstancia.ProcesarCaratula(IDN_DESPACHO, ConnectionString))
            {
				
                Persistencia.getInstancia.BorrarCaratula(IDN_DESPACHO, ConnectionString);
				
                // The despacho number starts empty here because ProcesarNodo takes it from the
                // root's DESPACHO attribute, not from the file name.
                ProcesarNodo(
                Archivo.ObtenerNodo("DESPACHO_CARATULA/CARATULA"),
                    Ruta, ConnectionString, "");
            }

            
        }

        /// <summary>
        /// The table name is CARATULA_ plus the upper-cased element name, so the root CARATULA maps
        /// to CARATULA_CARATULA. A node with attributes becomes one row and its children recurse. A
        /// node without attributes acts as a container: each of its element children becomes a row
        /// in the container's table, and their own children are not visited.
        /// </summary>
        private void ProcesarNodo(XmlNode Nodo,
            string Ruta,
            string ConnectionString,
            string NroDespacho)
        {
            string NombreTabla = "CARATULA_" + Nodo.Name.ToUpper();
            clsXML Archivo = new clsXML(Ruta);

            List<XmlAttribute> Atributos = Archivo.ObtenerAtributosNodo(Nodo);
            List<Campo> pqtCampos = new List<Campo>();

            //hago el chequeo de la existencia de la tabla
            Persistencia.getInstancia.ChequearExistenciaTabla(NombreTabla, ConnectionString);

            string CuitImpoExpo = "";
            int tipoImpoExpo = 0;
            if (Atributos.Count > 0)
            {
                foreach (XmlAttribute Atributo in Atributos)
                {
                    if (NombreTabla == "CARATULA_CARATULA")
                    {
                        if (Atributo.Name.ToUpper() == "DESPACHO")
                        {
                            NroDespacho = Atributo.Value;
                        }
                        else if (Atributo.Name.ToUpper() == "CUIT_IMPO_EXPO")
                        {
                            CuitImpoExpo = Atributo.Value;
                        }
                        else if (Atributo.Name.ToUpper() == "TIPO_IMPO_EXPO")
                        { 
                            switch (Atributo.Value)
                            {
                                case "I":
                                    tipoImpoExpo = (int)Alpha.EnviarPdf.tiposMail.Importadores;
                                    break;
                                case "E":
                                    tipoImpoExpo = (int)Alpha.EnviarPdf.tiposMail.Exportadores;
                                    break;
                                default:
                                    break;
                            }    
                            
                        }
                    }
                    //hago el chequeo de la existencia del campo
                    Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, Atributo.Name, ConnectionString);
                    // Column names keep the attribute name exactly as written, with no case change
                    // or character replacement.
                    pqtCampos.Add(new Campo() { Nombre = Atributo.Name, Valor = Atributo.Value });

                }
                //meto el numero de despacho                
                if (NombreTabla != "CARATULA_CARATULA")
                {
                    Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, "IDN_DESPACHO", ConnectionString);
                    pqtCampos.Add(new Campo() { Nombre = "IDN_DESPACHO", Valor = NroDespacho });
                }
                
                Persistencia.getInstancia.InsertarRegistro(NombreTabla, pqtCampos, ConnectionString);


                //ahora tengo que ver los hijos del nodo
                foreach (XmlNode Hijo in Nodo.ChildNodes)
                {
                    // Children are stored after their parent's row and inherit the same
                    // NroDespacho.
                    ProcesarNodo(Hijo, Ruta, ConnectionString, NroDespacho);
                }


                // Read for every node that has attributes; a missing key makes ToString throw a
                // NullReferenceException, so the key must exist even when mail is off.
                string HabilitarEnvioMail = ConfigurationManager.AppSettings["HabilitarEnvioMailPdf"].ToString();

                if ((HabilitarEnvioMail.ToUpper() == "S") && (NombreTabla == "CARATULA_CARATULA") && (!string.IsNullOrEmpty(CuitImpoExpo)) && (tipoImpoExpo!=0))
                {
                    string PathPdf = ConfigurationManager.AppSettings["PathPdf"].ToString();
                    string CuerpoMail = ConfigurationManager.AppSettings["CuerpoMail"].ToString();

                    string PathNombreArchivoPdf = Alpha.EnviarPdf.Helper.ObtenerPathPdf(PathPdf, CuitImpoExpo, NroDespacho);
                    
                    Alpha.EnviarPdf.EnviadorPdf.Enviar(NroDespacho, PathNombreArchivoPdf, CuitImpoExpo, tipoImpoExpo, CuerpoMail);
                

                }
            }
            else
            {
                // Each element child becomes its own row in this node's table; for example, a
                // container X with two child elements gives two CARATULA_X rows.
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
                        //hago el chequeo de la existencia del campo
                        Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, Atributo.Name, ConnectionString);
                        pqtCampos.Add(new Campo() { Nombre = Atributo.Name, Valor = Atributo.Value });
                    }
                    if (NombreTabla != "CARATULA_CARATULA")
                    {
                        //hago el chequeo de la existencia del campo del numero de despacho
                        Persistencia.getInstancia.ChequearExistenciaCampo(NombreTabla, "IDN_DESPACHO", ConnectionString);
                        pqtCampos.Add(new Campo() { Nombre = "IDN_DESPACHO", Valor = NroDespacho });
                    }
                    Persistencia.getInstancia.InsertarRegistro(NombreTabla, pqtCampos, ConnectionString);
                }

            }
        }

        public List<XmlAttribute> Obtener(string Ruta)
        {
            clsXML Archivo = new clsXML(Ruta);

            // Returns the root caratula's attributes without touching the database.
            return Archivo.ObtenerAtributosNodoPorRuta("DESPACHO_CARATULA/CARATULA");
        }
    }
}
