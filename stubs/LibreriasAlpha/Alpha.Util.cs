// Reemplazo de la librería Alpha.Util del fabricante: log en consola, hash SHA-1 de un archivo
// y validación del número de destinación.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Alpha.Util
{
    public static class Log
    {
        /// <summary>
        /// Escribe líneas fechadas en la consola.
        /// </summary>
        public static class Logger
        {
            public static void Info(string mensaje)
            {
                Escribir("INFO", mensaje);
            }

            public static void Error(string mensaje)
            {
                Escribir("ERROR", mensaje);
            }

            public static void Error(string mensaje, Exception ex)
            {
                Escribir("ERROR", mensaje + ": " + ex);
            }

            public static void Fatal(Exception ex)
            {
                Escribir("FATAL", ex.ToString());
            }

            private static void Escribir(string nivel, string mensaje)
            {
                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + nivel + " " + mensaje);
            }
        }
    }

    public static class Cryptography
    {
        /// <summary>
        /// Devuelve el SHA-1 de los bytes del archivo, en hexadecimal.
        /// </summary>
        public static string getHashCodeSHA1FromFullPath(string ruta)
        {
            using (SHA1 sha = SHA1.Create())
            using (FileStream archivo = File.OpenRead(ruta))
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.ComputeHash(archivo))
                {
                    hex.Append(b.ToString("X2"));
                }
                return hex.ToString();
            }
        }
    }

    public static class Validation
    {
        /// <summary>
        /// Número de destinación de 16 caracteres: 2 dígitos de año, 3 de aduana, 2 letras y 2
        /// dígitos de régimen, 6 dígitos de número y 1 letra de control (ej. 21001IC04000123K).
        /// </summary>
        public static bool isValidDestinacion(string destinacion)
        {
            return destinacion != null && Regex.IsMatch(destinacion, @"^[0-9]{5}[A-Z]{2}[0-9]{2}[0-9]{6}[A-Z]$");
        }
    }
}
