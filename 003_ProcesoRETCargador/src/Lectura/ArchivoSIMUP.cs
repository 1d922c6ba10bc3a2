/*
 * Reads the first three lines of a text file as a despachante CUIT, an importer/exporter CUIT and
 * that party's name, then checks all three before returning the object. Any failed check throws
 * instead of returning partial data.
 */
using System;
using System.IO;

namespace ProcesoRETCargador.Lectura
{
    public class ArchivoSIMUP
    {
        private ArchivoSIMUP()
        { }

        public string CuitDespachante { get; private set; }
        public string CuitImpoExpo { get; private set; }
        public string NombreImpoExpo { get; private set; }

        public static ArchivoSIMUP LeerSIMUP(string ruta)
        {
            ArchivoSIMUP archivo = new ArchivoSIMUP();
            using (var sr = new StreamReader(ruta))
            {
                string line;
                int contLinea = 0;
                long info;

                // Stops after three lines, so later lines are never read; a shorter file leaves
                // the missing properties null, and the checks below reject them.
                while (contLinea < 3 && (line = sr.ReadLine()) != null)
                {
                    ++contLinea;
                    switch (contLinea)
                    {
                        case 1:
                            archivo.CuitDespachante = line;
                            break;
                        case 2:
                            archivo.CuitImpoExpo = line;
                            break;
                        case 3:
                            // Single quotes in the name become backticks, so "O'Neil" is stored as
                            // "O`Neil".
                            archivo.NombreImpoExpo = line.Replace("'", "`");
                            break;
                        default:
                            break;
                    }                   
                }
                // Both CUITs must parse as a long; the parsed number is discarded and the original
                // text is kept, so "20-1234" fails because of the dashes.
                if(String.IsNullOrEmpty(archivo.CuitDespachante)  || !long.TryParse(archivo.CuitDespachante, out info))
                {
                    throw new Exception("La informacion suministrada del Cuit Despachante, no es valida");
                }
                if (String.IsNullOrEmpty(archivo.CuitImpoExpo) || !long.TryParse(archivo.CuitImpoExpo, out info))
                {
                    throw new Exception("La informacion suministrada del Cuit Impo Expo , no es valida");
                }
                if (String.IsNullOrEmpty(archivo.NombreImpoExpo))
                {
                    throw new Exception("No se encuentra el nombre del impo expo");
                }
            }
            return archivo;
        }
    }
}
