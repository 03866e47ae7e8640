/*
 * xUnit tests for the four signing operations of the running service, called through
 * Servicio.Cliente. Each test builds a minimal UBL document with Servicio.Documento, sends it in
 * base64, and then checks the signed result with Servicio.VerificarFirma. For invoices, credit
 * notes and events, it also checks the zip and the removed XML through VerificarRespFirma. Every
 * request points pathCertificado at Servicio.Carpeta, where the static constructor of Servicio
 * left the file named after Nit, protected by Clave. The zip-producing tests also write their
 * output to that folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace wcfCalvidorAutoFactura.Tests
{
    public class FirmaTests
    {
        /// <summary>
        /// Encodes the text as UTF-8 before base64, the same way VerificarRespFirma decodes
        /// xmlFirmado back into text.
        /// </summary>
        private static string Base64(string xml)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        }

        /// <summary>El XML firmado, su zip en rutaZip y en baseZip; el XML suelto ya no está.</summary>
        private static void VerificarRespFirma(RespFirma resp, string nombreXML, string nombreZip)
        {
            // The signature is expected in the second extension because the three callers build
            // documents with two extensions.
            Assert.Null(resp.Error);
            byte[] firmado = Convert.FromBase64String(resp.xmlFirmado);
            Servicio.VerificarFirma(Encoding.UTF8.GetString(firmado), 2);

            // rutaZip must be the folder plus the zip name exactly, baseZip must be the file on
            // disk in base64, and the loose signed XML must already be deleted.
            Assert.Equal(Servicio.Carpeta + nombreZip, resp.rutaZip);
            Assert.Equal(resp.baseZip, Convert.ToBase64String(File.ReadAllBytes(resp.rutaZip)));
            Assert.False(File.Exists(Servicio.Carpeta + nombreXML));
            using (ZipArchive zip = ZipFile.OpenRead(resp.rutaZip))
            using (MemoryStream contenido = new MemoryStream())
            {
                // The zip must hold exactly one entry, named nombreXML, whose bytes equal the
                // signed XML byte for byte.
                Assert.Equal(new[] { nombreXML }, zip.Entries.Select(e => e.FullName));
                zip.Entries[0].Open().CopyTo(contenido);
                Assert.Equal(firmado, contenido.ToArray());
            }
        }

        [Fact]
        public void FirmarFactura_firma_en_la_segunda_extension_y_comprime()
        {
            factura fac = new factura { xmlBase64 = Base64(Servicio.Documento("Invoice", 2)), nit = Servicio.Nit, claveCertificado = Servicio.Clave, pathCertificado = Servicio.Carpeta, rutaZip = Servicio.Carpeta, nombreXML = "fv.xml", nombreZip = "fv.zip" };
            VerificarRespFirma(Servicio.Cliente.FirmarFactura(fac), "fv.xml", "fv.zip");
        }

        [Fact]
        public void FirmarNotaCredito_firma_en_la_segunda_extension_y_comprime()
        {
            nota nc = new nota { xmlBase64 = Base64(Servicio.Documento("CreditNote", 2)), nit = Servicio.Nit, claveCertificado = Servicio.Clave, pathCertificado = Servicio.Carpeta, rutaZip = Servicio.Carpeta, nombreXML = "nc.xml", nombreZip = "nc.zip" };
            VerificarRespFirma(Servicio.Cliente.FirmarNotaCredito(nc), "nc.xml", "nc.zip");
        }

        [Fact]
        public void FirmarEvento_firma_en_la_segunda_extension_y_comprime()
        {
            evento ev = new evento { xmlBase64 = Base64(Servicio.Documento("ApplicationResponse", 2)), nit = Servicio.Nit, claveCertificado = Servicio.Clave, pathCertificado = Servicio.Carpeta, rutaZip = Servicio.Carpeta, nombreXML = "ar.xml", nombreZip = "ar.zip" };
            VerificarRespFirma(Servicio.Cliente.FirmarEvento(ev), "ar.xml", "ar.zip");
        }

        [Fact]
        public void FirmarAttachedDocument_firma_en_la_primera_extension_y_declara_los_espacios()
        {
            // This request carries no zip folder or names, because its response holds only the
            // signed XML. The document has a single extension, so the signature is checked at
            // position 1.
            AttachedDocument ad = new AttachedDocument { xmlBase64 = Base64(Servicio.Documento("AttachedDocument", 1)), nit = Servicio.Nit, claveCertificado = Servicio.Clave, pathCertificado = Servicio.Carpeta };
            RespFirmAttachedDoc resp = Servicio.Cliente.FirmarAttachedDocument(ad);

            Assert.Null(resp.Error);
            XmlDocument firmado = Servicio.VerificarFirma(resp.xmlFirmado, 1);
            // Documento declares only the default, ext and cbc namespaces on the root, so the
            // other prefixes must be added to the root by the signing call.
            foreach (string prefijo in new[] { "ext", "ds", "cac", "cbc", "ccts", "xades", "xades141" })
                Assert.NotNull(firmado.DocumentElement.Attributes["xmlns:" + prefijo]);
        }

        [Fact]
        public void FirmarNotaCredito_con_clave_errada_devuelve_el_error_y_lo_escribe_en_el_log()
        {
            // A fresh GUID name means the log assertion can only match an entry written by this
            // call, even though the monthly log keeps growing across runs.
            string nombreXML = Guid.NewGuid() + ".xml";
            nota nc = new nota { xmlBase64 = Base64(Servicio.Documento("CreditNote", 2)), nit = Servicio.Nit, claveCertificado = "errada", pathCertificado = Servicio.Carpeta, rutaZip = Servicio.Carpeta, nombreXML = nombreXML, nombreZip = "nc-errada.zip" };
            RespFirma resp = Servicio.Cliente.FirmarNotaCredito(nc);

            Assert.NotEmpty(resp.Error);
            Assert.Null(resp.xmlFirmado);
            // A failed signature must leave no zip behind.
            Assert.False(File.Exists(Servicio.Carpeta + "nc-errada.zip"));
            // The year and month are not zero-padded, so month 3 gives a name ending in "_3.txt".
            // Every file in the service folder with that ending is read and joined.
            string log = "log_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".txt";
            string texto = string.Join("", Directory.GetFiles(Servicio.App).Where(f => f.EndsWith(log)).Select(File.ReadAllText));
            Assert.Contains("nombreXML: " + nombreXML, texto);
            Assert.Contains("Error en firma: " + resp.Error, texto);
        }
    }
}
