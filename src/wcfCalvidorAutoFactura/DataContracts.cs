/*
 * Defines the WCF data contracts the service exchanges: request types that carry a Base64 XML
 * payload, a NIT and certificate path and key, and result types with text, zip and error fields.
 * DataContractSerializer writes only members marked [DataMember]. Any such member missing from an
 * incoming message keeps its default, which is null for strings and false for bools. None of these
 * types has behaviour.
 */
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace wcfCalvidorAutoFactura
{
    /// <summary>
    /// nota, factura and evento declare the same seven string members under the same names, so
    /// their wire content differs only by contract type name; a change to one is not carried to the
    /// others.
    /// </summary>
    [DataContract]
    public class nota
    {
        [DataMember]
        public string nombreXML { get; set; }

        [DataMember]
        public string nombreZip { get; set; }

        [DataMember]
        public string rutaZip { get; set; }

        [DataMember]
        public string nit { get; set; }

        [DataMember]
        public string claveCertificado { get; set; }

        [DataMember]
        public string xmlBase64 { get; set; }

        [DataMember]
        public string pathCertificado { get; set; }
    }

    [DataContract]
    public class factura
    {
        [DataMember]
        public string nombreXML { get; set; }

        [DataMember]
        public string nombreZip { get; set; }

        [DataMember]
        public string rutaZip { get; set; }

        [DataMember]
        public string nit { get; set; }

        [DataMember]
        public string claveCertificado { get; set; }

        [DataMember]
        public string xmlBase64 { get; set; }

        [DataMember]
        public string pathCertificado { get; set; }
    }

    /// <summary>
    /// AttachedDocument holds only the payload, NIT and certificate fields, with no XML or zip
    /// names.
    /// </summary>
    [DataContract]
    public class AttachedDocument
    {
        [DataMember]
        public string xmlBase64 { get; set; }

        [DataMember]
        public string nit { get; set; }

        [DataMember]
        public string claveCertificado { get; set; }

        [DataMember]
        public string pathCertificado { get; set; }
    }

    [DataContract]
    public class RespFirmAttachedDoc
    {
        [DataMember]
        public string xmlFirmado { get; set; }

        [DataMember]
        public string Error { get; set; }
    }

    [DataContract]
    public class evento
    {
        [DataMember]
        public string nombreXML { get; set; }

        [DataMember]
        public string nombreZip { get; set; }

        [DataMember]
        public string rutaZip { get; set; }

        [DataMember]
        public string nit { get; set; }

        [DataMember]
        public string claveCertificado { get; set; }

        [DataMember]
        public string xmlBase64 { get; set; }

        [DataMember]
        public string pathCertificado { get; set; }
    }

    /// <summary>
    /// RespFirma adds baseZip and rutaZip to the xmlFirmado and Error pair that RespFirmAttachedDoc
    /// also carries.
    /// </summary>
    [DataContract]
    public class RespFirma
    {
        [DataMember]
        public string xmlFirmado { get; set; }

        [DataMember]
        public string baseZip { get; set; }

        [DataMember]
        public string Error { get; set; }

        [DataMember]
        public string rutaZip { get; set; }
    }

    [DataContract]
    public class InfPdf
    {
        [DataMember]
        public string idDocumento { get; set; }
        [DataMember]
        public string path { get; set; }
        [DataMember]
        public bool agEsFac { get; set; }
    }
    /// <summary>
    /// InfPdfAntiguo identifies a document by six string fields instead of the single idDocumento
    /// of InfPdf, and shares path and agEsFac with it.
    /// </summary>
    [DataContract]
    public class InfPdfAntiguo
    {
        [DataMember]
        public string codsucursal { get; set; }
        [DataMember]
        public string idtercero { get; set; }
        [DataMember]
        public string codidenfister { get; set; }
        [DataMember]
        public string idcliente { get; set; }
        [DataMember]
        public string numdoc { get; set; }
        [DataMember]
        public string codidenfiscli { get; set; }
        [DataMember]
        public string path { get; set; }
        [DataMember]
        public bool agEsFac { get; set; }
    }

    [DataContract]
    public class RespPdf
    {
        [DataMember]
        public string pdfBase64 { get; set; }
        [DataMember]
        public string error { get; set; }
        [DataMember]
        public string errorMsg { get; set; }

        /// <summary>
        /// rtabytes and pdf have no [DataMember], so they are never serialized; a WCF client
        /// receives only pdfBase64, error and errorMsg.
        /// </summary>
        public byte[] rtabytes { get; set; }
        public Stream pdf { get; set; }

    }
}
