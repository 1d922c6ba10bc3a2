/*
 * Loads a tab-separated state file into memory as one string array per line, through a static
 * factory because the constructor is private. Reading is all-or-nothing: the first line that fails
 * the check throws, and no partial list is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProcesoRETCargador.Lectura
{
    public class ArchivoEstado
    {
        public List<string[]> Registros { get; private set; }

        private ArchivoEstado()
        {
            Registros = new List<string[]>();
        }

        public static ArchivoEstado LeerArchivoEstado(FileInfo Archivo)
        {
            ArchivoEstado archivo = new ArchivoEstado();
            
            using (StreamReader r = new StreamReader(Archivo.FullName))
            {
                string line;
                string[] Registro;

                while ((line = r.ReadLine()) != null)
                {

                    Registro = line.Split('\t');
                    // Split always returns at least one element, so index 0 is safe; a blank line
                    // or a line with fewer than eight fields throws.
                    if (Registro[0].Trim() != string.Empty && Registro.Length >= 8)
                    {
                        archivo.Registros.Add(Registro);
                    }
                    else
                    {
                        throw new Exception("Faltan datos en el archivo de estado " + Archivo.Name);
                    }
                }
            }     
            
            return archivo;
        }
    }
}
