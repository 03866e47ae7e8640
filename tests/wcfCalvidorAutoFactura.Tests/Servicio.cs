/*
 * A shared fixture for all service tests. The static constructor runs once, on first use, and
 * everything depends on its order. It creates a per-run temporary folder, has openssl make a
 * self-signed key and certificate there, and packs them into a .p12 named after Nit with password
 * Clave. It then opens a WCF channel to the service. Tests pass that folder as the certificate
 * path, so the service must see the same file system. Documento builds the input XML and
 * VerificarFirma checks where the signature landed and that it verifies against the certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel;
using System.Text;
using System.Xml;
using Xunit;

namespace wcfCalvidorAutoFactura.Tests
{
    /// <summary>
    /// El servicio en marcha (SERVICIO_URL, como lo deja ./run.sh) visto por un cliente WCF, y un certificado
    /// .p12 desechable, en el cifrado antiguo que Mono abre, hecho con openssl para las pruebas.
    /// </summary>
    public static class Servicio
    {
        public const string Nit = "900123456";
        public const string Clave = "clave-pruebas";
        /// <summary>
        /// The "N" GUID format (32 hex digits, no hyphens) keeps runs apart. The trailing slash
        /// matters because callers append file names straight onto this path.
        /// </summary>
        public static readonly string Carpeta = Path.Combine(Path.GetTempPath(), "calvidor-" + Guid.NewGuid().ToString("N")) + "/";
        /// <summary>
        /// Climbs five levels from the test output folder and then into the service project. The
        /// trailing slash is kept, so PdfTests can append "Formatos/".
        /// </summary>
        public static readonly string App = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/wcfCalvidorAutoFactura/"));
        public static readonly IService1 Cliente;
        public static readonly X509Certificate2 Certificado;

        static Servicio()
        {
            Directory.CreateDirectory(Carpeta);
            // -nodes leaves clave.pem unencrypted so the next command can read it without a
            // passphrase. This step must come first, since the export reads both PEM files.
            Openssl("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Pruebas -keyout clave.pem -out cert.pem");
            Openssl("pkcs12 -export -legacy -in cert.pem -inkey clave.pem -out " + Nit + ".p12 -passout pass:" + Clave);
            // Only the public certificate is loaded here; it is used solely for verification in
            // VerificarFirma.
            Certificado = new X509Certificate2(Carpeta + "cert.pem");

            string url = Environment.GetEnvironmentVariable("SERVICIO_URL") ?? "http://127.0.0.1:8090/Service1.svc";
            // 16 << 20 is 16,777,216 bytes, which raises the size limit so large base64 PDFs and
            // zips fit in a reply.
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = 16 << 20 };
            Cliente = new ChannelFactory<IService1>(binding, new EndpointAddress(url)).CreateChannel();
            ((IClientChannel)Cliente).Open();
        }

        private static void Openssl(string argumentos)
        {
            // Standard error is read to the end before WaitForExit, so openssl cannot stall on a
            // full pipe while the test waits for it.
            using (Process p = Process.Start(new ProcessStartInfo("openssl", argumentos) { WorkingDirectory = Carpeta, UseShellExecute = false, RedirectStandardError = true }))
            {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A failure here throws out of the static constructor, so every later use of
                // Servicio in the run fails too.
                Assert.Equal(0, p.ExitCode);
            }
        }

        public static string Documento(string raiz, int extensiones)
        {
            // The default namespace follows the root name, so "Invoice" gives the Invoice-2 UBL
            // namespace. Only the ext and cbc prefixes are declared.
            StringBuilder xml = new StringBuilder("<" + raiz + " xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:" + raiz + "-2\""
                + " xmlns:ext=\"urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2\""
                + " xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\"><ext:UBLExtensions>");
            // Each extension gets an empty ExtensionContent. With extensiones = 2 there are two,
            // and the signer is then asked for position 2.
            for (int i = 1; i <= extensiones; i++)
                xml.Append("<ext:UBLExtension><ext:ExtensionContent></ext:ExtensionContent></ext:UBLExtension>");
            xml.Append("</ext:UBLExtensions><cbc:ID>SETP990000001</cbc:ID><cbc:Note>Facturación electrónica</cbc:Note></" + raiz + ">");
            return xml.ToString();
        }

        /// <summary>La firma del documento verifica con el certificado y está en la ext:UBLExtension número posicion.</summary>
        public static XmlDocument VerificarFirma(string xml, int posicion)
        {
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(xml);
            // Takes the first ds:Signature anywhere in the document.
            XmlElement firma = (XmlElement)documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            // The lookup is by qualified name, so it finds the extensions only if the signed
            // output keeps the "ext" prefix.
            XmlNodeList extensiones = documento.GetElementsByTagName("ext:UBLExtension");
            // The Signature sits in ExtensionContent, so its grandparent must be the very same
            // node as the expected extension.
            Assert.Same(extensiones[posicion - 1], firma.ParentNode.ParentNode);

            SignedXml verificador = new SignedXml(documento);
            verificador.LoadXml(firma);
            // With true, only the signature is checked against the certificate's key; the
            // certificate chain is not built, which a self-signed certificate would fail.
            Assert.True(verificador.CheckSignature(Certificado, true));
            // A plain text match, so it requires the "xades" prefix and no whitespace inside the
            // element.
            Assert.Contains("<xades:ClaimedRole>supplier</xades:ClaimedRole>", firma.OuterXml);
            return documento;
        }
    }
}
