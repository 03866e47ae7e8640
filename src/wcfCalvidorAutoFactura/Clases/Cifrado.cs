/*
 * Returns a file's complete contents, read into memory, as a Base64 string.
 */
using System;
using System.IO;

namespace CalvidorEInvoiceV3.Funciones
{
    public class Cifrado
    {
        public static string toFileBase64(string ruta)
        {
            return Convert.ToBase64String(File.ReadAllBytes(ruta));
        }
    }
}
