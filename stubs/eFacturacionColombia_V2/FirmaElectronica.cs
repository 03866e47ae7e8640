// Reemplazo de la librería de firma eFacturacionColombia_V2 (que ningún registro sirve): firma los documentos
// UBL 2.1 con el certificado .p12 del emisor, XML-DSig RSA-SHA256 con propiedades XAdES, dentro del
// ext:ExtensionContent de la ext:UBLExtension indicada.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace eFacturacionColombia_V2.Firma
{
    public enum RolFirmante
    {
        Generador
    }

    public class FirmaElectronica
    {
        private const string NsExt = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
        private const string NsXades = "http://uri.etsi.org/01903/v1.3.2#";

        public RolFirmante RolFirmante { get; set; }
        public string RutaCertificado { get; set; }
        public string ClaveCertificado { get; set; }

        public byte[] FirmarFactura(byte[] xml, DateTime fechaFirma, int posicion)
        {
            return Firmar(xml, fechaFirma, posicion);
        }

        public byte[] FirmarNotaCredito(byte[] xml, DateTime fechaFirma, int posicion)
        {
            return Firmar(xml, fechaFirma, posicion);
        }

        public byte[] FirmarEvento(byte[] xml, DateTime fechaFirma, int posicion)
        {
            return Firmar(xml, fechaFirma, posicion);
        }

        public byte[] FirmarAttachedDocument(byte[] xml, DateTime fechaFirma, int posicion)
        {
            return Firmar(xml, fechaFirma, posicion);
        }

        private byte[] Firmar(byte[] xml, DateTime fechaFirma, int posicion)
        {
            X509Certificate2 certificado = new X509Certificate2(RutaCertificado, ClaveCertificado);

            XmlDocument documento = new XmlDocument();
            documento.Load(new MemoryStream(xml));
            XmlNodeList extensiones = documento.GetElementsByTagName("UBLExtension", NsExt);
            if (extensiones.Count < posicion)
                throw new Exception("El documento no tiene la ext:UBLExtension número " + posicion);
            XmlElement contenido = (XmlElement)((XmlElement)extensiones[posicion - 1]).GetElementsByTagName("ExtensionContent", NsExt)[0];

            string id = "xmldsig-" + Guid.NewGuid();
            FirmaXades firma = new FirmaXades(documento);
            firma.SigningKey = certificado.GetRSAPrivateKey();
            firma.Signature.Id = id;
            firma.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            firma.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;

            firma.KeyInfo = new KeyInfo { Id = id + "-keyinfo" };
            firma.KeyInfo.AddClause(new KeyInfoX509Data(certificado));

            XmlElement propiedades = PropiedadesXades(documento, id, certificado, fechaFirma);
            firma.AddObject(new DataObject { Data = propiedades.SelectNodes(".") });
            firma.Referidos = new XmlNode[] { propiedades, firma.KeyInfo.GetXml() };

            firma.AddReference(Referencia("", new XmlDsigEnvelopedSignatureTransform()));
            firma.AddReference(Referencia("#" + id + "-keyinfo", null));
            Reference referenciaPropiedades = Referencia("#" + id + "-signedprops", null);
            referenciaPropiedades.Type = "http://uri.etsi.org/01903#SignedProperties";
            firma.AddReference(referenciaPropiedades);

            firma.ComputeSignature();
            contenido.AppendChild(documento.ImportNode(firma.GetXml(), true));
            return Encoding.UTF8.GetBytes(documento.OuterXml);
        }

        private static Reference Referencia(string uri, Transform transformacion)
        {
            Reference referencia = new Reference(uri) { DigestMethod = SignedXml.XmlDsigSHA256Url };
            if (transformacion != null)
                referencia.AddTransform(transformacion);
            referencia.AddTransform(new XmlDsigExcC14NTransform());
            return referencia;
        }

        private static XmlElement PropiedadesXades(XmlDocument documento, string id, X509Certificate2 certificado, DateTime fechaFirma)
        {
            XmlElement cualificantes = documento.CreateElement("xades", "QualifyingProperties", NsXades);
            cualificantes.SetAttribute("Target", "#" + id);
            XmlElement firmadas = Hijo(cualificantes, NsXades, "xades:SignedProperties", null);
            firmadas.SetAttribute("Id", id + "-signedprops");
            XmlElement propiedades = Hijo(firmadas, NsXades, "xades:SignedSignatureProperties", null);
            Hijo(propiedades, NsXades, "xades:SigningTime", fechaFirma.ToString("yyyy-MM-ddTHH:mm:sszzz"));

            XmlElement cert = Hijo(Hijo(propiedades, NsXades, "xades:SigningCertificate", null), NsXades, "xades:Cert", null);
            XmlElement resumen = Hijo(cert, NsXades, "xades:CertDigest", null);
            Hijo(resumen, SignedXml.XmlDsigNamespaceUrl, "ds:DigestMethod", null).SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
            using (SHA256 sha = SHA256.Create())
                Hijo(resumen, SignedXml.XmlDsigNamespaceUrl, "ds:DigestValue", Convert.ToBase64String(sha.ComputeHash(certificado.RawData)));
            XmlElement emisor = Hijo(cert, NsXades, "xades:IssuerSerial", null);
            Hijo(emisor, SignedXml.XmlDsigNamespaceUrl, "ds:X509IssuerName", certificado.Issuer);
            Hijo(emisor, SignedXml.XmlDsigNamespaceUrl, "ds:X509SerialNumber", System.Numerics.BigInteger.Parse("0" + certificado.SerialNumber, System.Globalization.NumberStyles.HexNumber).ToString());

            XmlElement roles = Hijo(Hijo(propiedades, NsXades, "xades:SignerRole", null), NsXades, "xades:ClaimedRoles", null);
            Hijo(roles, NsXades, "xades:ClaimedRole", "supplier");
            return cualificantes;
        }

        private static XmlElement Hijo(XmlElement padre, string ns, string nombre, string texto)
        {
            XmlElement hijo = padre.OwnerDocument.CreateElement(nombre, ns);
            if (texto != null)
                hijo.InnerText = texto;
            padre.AppendChild(hijo);
            return hijo;
        }

        // SignedXml que también halla, por su Id, las propiedades XAdES y el KeyInfo que aún no están en el documento.
        private class FirmaXades : SignedXml
        {
            public XmlNode[] Referidos;

            public FirmaXades(XmlDocument documento) : base(documento)
            {
            }

            public override XmlElement GetIdElement(XmlDocument documento, string idValue)
            {
                XmlElement elemento = base.GetIdElement(documento, idValue);
                foreach (XmlNode referido in Referidos)
                {
                    if (elemento == null)
                        elemento = (XmlElement)referido.SelectSingleNode("descendant-or-self::*[@Id='" + idValue + "']");
                }
                return elemento;
            }
        }
    }
}
