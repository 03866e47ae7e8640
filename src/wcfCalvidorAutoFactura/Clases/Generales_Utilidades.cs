using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace CalvidorEInvoiceV3.Utilities
{
    public class Generales_Utilidades
    {
        /// <summary>
        /// Crea el zip ruta + nombreZip con cada archivo bajo su propio nombre y devuelve su ruta.
        /// </summary>
        public string GenerarZip(List<string> archivos, string ruta, string nombreZip)
        {
            string zipRuta = ruta + nombreZip;
            if (File.Exists(zipRuta))
                File.Delete(zipRuta);

            using (ZipArchive zip = ZipFile.Open(zipRuta, ZipArchiveMode.Create))
            {
                foreach (string archivo in archivos)
                    zip.CreateEntryFromFile(archivo, Path.GetFileName(archivo));
            }
            return zipRuta;
        }

        /// <summary>
        /// Borra los archivos de la lista que existan; ruta, si se da, antecede a cada nombre.
        /// </summary>
        public void RemoverFiles(List<string> archivos, string ruta)
        {
            foreach (string archivo in archivos)
            {
                if (File.Exists(ruta + archivo))
                    File.Delete(ruta + archivo);
            }
        }
    }
}
