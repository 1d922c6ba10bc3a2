/*
 * Loads a tab-separated vencimiento file as one string array per line, through a static factory
 * because the constructor is private. Any line that fails the check throws, and no partial list is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProcesoRETCargador.Lectura
{
    public class ArchivoVencimiento
    {
        public List<string[]> Registros { get; private set; }

        private ArchivoVencimiento()
        {
            Registros = new List<string[]>();
        }

        public static ArchivoVencimiento LeerArchivoVencimiento(FileInfo Archivo)
        {
            ArchivoVencimiento archivo = new ArchivoVencimiento();
            using (StreamReader r = new StreamReader(Archivo.FullName))
            {
                string line;
                string[] Registro;

                while ((line = r.ReadLine()) != null)
                {

                    Registro = line.Split('\t');
                    // Length is tested first so that index 2 exists. The first and third fields
                    // must be non-blank and the second may be empty: A<tab><tab>B passes, but
                    // A<tab>B<tab>(spaces) throws.
                    if (Registro.Length >= 3 && Registro[0].Trim() != string.Empty &&  Registro[2].Trim() != string.Empty)
                    {
                        archivo.Registros.Add(Registro);
                    }
                    else
                    {
                        throw new Exception("Faltan datos en el archivo de vencimiento " + Archivo.Name);
                    }
                }
            }
            

            return archivo;
        }
    }
}
