/*
 * Loads a tab-separated terceros file as one string array per line, through a static factory
 * because the constructor is private. The first line that fails the check throws, so the caller
 * gets either every line or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProcesoRETCargador.Lectura
{
    public class ArchivoTerceros
    {
        public List<string[]> Registros { get; private set; }

        private ArchivoTerceros()
        {
            Registros = new List<string[]>();
        }

        public static ArchivoTerceros LeerArchivoTerceros(FileInfo Archivo)
        {
            ArchivoTerceros archivo = new ArchivoTerceros();
            using (StreamReader r = new StreamReader(Archivo.FullName))
            {
                string line;
                string[] Registro;

                while ((line = r.ReadLine()) != null)
                {

                    Registro = line.Split('\t');
                    // Split always returns at least one element, so index 0 exists; a blank first
                    // field or fewer than nineteen fields rejects the whole file.
                    if (Registro[0].Trim() != string.Empty && Registro.Length >= 19)
                    {
                        archivo.Registros.Add(Registro);
                    }
                    else
                    {
                        throw new Exception("Faltan datos en el archivo de terceros " + Archivo.Name);
                    }
                }
            }                       
            
            return archivo;
        }
    }
}
