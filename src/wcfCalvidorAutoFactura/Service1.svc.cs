/*
 * Exposes service operations that sign electronic documents and render PDFs. Each signing
 * operation decodes base64 XML and signs it with a .p12 certificate picked by NIT.
 * FirmarAttachedDocument returns the signed XML as text. The other three write it to disk, zip it
 * and return the zip as base64. The PDF operations fetch a DataSet through a stored procedure,
 * feed it to the FcoEstandar.rpt Crystal Reports template and export a PDF held as a stream, bytes
 * and base64. Failures are reported in the response objects rather than thrown. escribirLog
 * appends diagnostic lines to a per-month text file shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.IO;
using System.Data;
using System.Xml;
using wcfCalvidorAutoFactura.Clases;
using System.Data.SqlClient;
using eFacturacionColombia_V2.Firma;
using CalvidorEInvoiceV3.Utilities;

namespace wcfCalvidorAutoFactura
{
    /// <summary>
    /// Holds no instance fields: every operation builds its own signer, helpers and connection
    /// objects, so calls share only the file system, the log file and the databases.
    /// </summary>
    public class Service1 : IService1
    {
        /// <summary>
        /// Signs an AttachedDocument and returns the signed XML as plain text, not base64 as the
        /// other signing methods do. Any exception, including bad base64 or a missing certificate,
        /// leaves xmlFirmado null and puts only the exception message in Error.
        /// </summary>
        public RespFirmAttachedDoc FirmarAttachedDocument(AttachedDocument AttDoc)
        {
            RespFirmAttachedDoc resp = new RespFirmAttachedDoc();
            resp.xmlFirmado = null;
            resp.Error = null;
            // The certificate path is plain concatenation, so pathCertificado must end with a
            // separator: "C:\certs\" + "900123456" gives "C:\certs\900123456.p12".
            string UrlCertificadoGenerador = AttDoc.pathCertificado + AttDoc.nit + ".p12";
            try
            {
                // Firmado del AttachedDocument
                byte[] bytesXmlAFirmar = Convert.FromBase64String(AttDoc.xmlBase64);

                var firmar = new FirmaElectronica
                {
                    RolFirmante = RolFirmante.Generador,
                    RutaCertificado = UrlCertificadoGenerador,
                    ClaveCertificado = AttDoc.claveCertificado
                };

                var xmlFirmadoBytes = firmar.FirmarAttachedDocument(bytesXmlAFirmar, DateTime.Now, 1);

                // Reajustes namespaces al AttachedDocument
                UtilidadesXml utilidadesXml = new UtilidadesXml();
                // The signer's bytes are decoded as UTF-8 before parsing, so the signed output
                // must be UTF-8 for LoadXml to succeed.
                XmlDocument xml_xmlFirmado = new XmlDocument();
                xml_xmlFirmado.LoadXml(Encoding.UTF8.GetString(xmlFirmadoBytes));
                // agregarAtributo returns the document and each result replaces xml_xmlFirmado, so
                // the UBL (ext, cac, cbc, ccts), XML-DSig (ds) and XAdES (xades, xades141)
                // declarations build up one after another on the same document.
                xml_xmlFirmado = utilidadesXml.agregarAtributo(xml_xmlFirmado, "xmlns:ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
                xml_xmlFirmado = utilidadesXml.agregarAtributo(xml_xmlFirmado, "xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
                xml_xmlFirmado = utilidadesXml.agregarAtributo(xml_xmlFirmado, "xmlns:cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
                xml_xmlFirmado = utilidadesXml.agregarAtributo(xml_xmlFirmado, "xmlns:cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
                xml_xmlFirmado = utilidadesXml.agregarAtributo(xml_xmlFirmado, "xmlns:ccts", "urn:un:unece:uncefact:data:specification:CoreComponentTypeSchemaModule:2");
                xml_xmlFirmado = utilidadesXml.agregarAtributo(xml_xmlFirmado, "xmlns:xades", "http://uri.etsi.org/01903/v1.3.2#");
                xml_xmlFirmado = utilidadesXml.agregarAtributo(xml_xmlFirmado, "xmlns:xades141", "http://uri.etsi.org/01903/v1.4.1#");

                // This is a text replace on the serialized XML, so it removes only that exact
                // spelling of an empty u element; a self-closing <u xmlns="" /> would stay in the
                // output.
                resp.xmlFirmado = xml_xmlFirmado.InnerXml.Replace("<u xmlns=\"\"></u>", "");
                return resp;
            }
            catch (Exception ex)
            {
                // Only the message is returned; the stack trace is dropped and nothing is written
                // to the log here.
                resp.Error = ex.Message;
                return resp;
            }
        }
        /// <summary>
        /// Opens log_&lt;year&gt;_&lt;month&gt;.txt in the application base directory in append
        /// mode, creating it if absent, and writes each line prefixed with the current time. The
        /// month is not zero-padded, so month 3 gives log_&lt;year&gt;_3.txt. An empty list still
        /// opens the file and so can leave an empty file behind.
        /// </summary>
        public static void escribirLog(List<string> tareas)
        {
            StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "\\" + @"log_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".txt", true);
            using (sw)
            {
                foreach (String line in tareas)
                {
                    sw.WriteLine(DateTime.Now + ": " + line);
                }
                sw.Close();
            }
            // Clears the caller's list, so after this call the list the caller passed in is empty.
            tareas.Clear();
        }
        /// <summary>
        /// Signs an event XML, saves it as rutaZip + nombreXML, zips it with GenerarZip, and
        /// returns the signed XML and the zip both as base64, plus the zip path. The certificate
        /// path and the base64 decoding are both handled before the try, so invalid base64 throws
        /// out of the method instead of filling resp.Error.
        /// </summary>
        public RespFirma FirmarEvento(evento evento)
        {
            Generales_Utilidades utilidades = new Generales_Utilidades();
            List<string> listaArchivos = new List<string>();
            RespFirma resp = new RespFirma();
            resp.xmlFirmado = null;
            resp.Error = null;
            resp.baseZip = null;
            resp.rutaZip = null;

            string UrlCertificadoGenerador = evento.pathCertificado + evento.nit + ".p12";
            byte[] bytesXmlAFirmar = Convert.FromBase64String(evento.xmlBase64);

            try
            {
                var firmar = new FirmaElectronica
                {
                    RolFirmante = RolFirmante.Generador,
                    RutaCertificado = UrlCertificadoGenerador,
                    ClaveCertificado = evento.claveCertificado
                };

                // The signed bytes are kept twice: as base64 in the response and, just below, as
                // the file that is zipped.
                var xmlFirmadoBytes = firmar.FirmarEvento(bytesXmlAFirmar, DateTime.Now, 2);
                string xmlBase64 = Convert.ToBase64String(xmlFirmadoBytes);
                resp.xmlFirmado = xmlBase64;

                // se guarda el xml
                using (FileStream fs_xml = new FileStream(evento.rutaZip + evento.nombreXML, FileMode.Create))
                {
                    fs_xml.Write(xmlFirmadoBytes, 0, xmlFirmadoBytes.Length);
                    fs_xml.Close();
                    fs_xml.Dispose();
                }

                // listaArchivos holds only the loose XML path. The zip produced from it is not in
                // the list, so the zip is not among the files passed to RemoverFiles.
                listaArchivos.Add(evento.rutaZip + evento.nombreXML);
                // GenerarZip returns the zip path. That path is returned to the caller and also
                // read back by toFileBase64 to build baseZip.
                string zipRuta = utilidades.GenerarZip(listaArchivos, evento.rutaZip, evento.nombreZip);
                resp.rutaZip = zipRuta;
                string baseZip = CalvidorEInvoiceV3.Funciones.Cifrado.toFileBase64(zipRuta);
                resp.baseZip = baseZip;

                GC.Collect();

                // RemoverFiles is called here or in the catch, and again in finally, so on either
                // path it receives the same list twice.
                utilidades.RemoverFiles(listaArchivos, null);

                GC.Collect();

                return resp;
            }
            catch (Exception ex)
            {
                // Fields set before the failure keep their values: if zipping throws, xmlFirmado
                // already holds the signed base64 while rutaZip and baseZip stay null.
                resp.Error = ex.Message;

                GC.Collect();

                utilidades.RemoverFiles(listaArchivos, null);

                GC.Collect();

                return resp;
            }
            finally
            {
                // finally runs after both return statements above, once the return value has
                // already been fixed.
                GC.Collect();

                utilidades.RemoverFiles(listaArchivos, null);

                GC.Collect();
            }
        }
        /// <summary>
        /// Builds a PDF for a sale invoice or a return, chosen by agEsFac, from the DataSet its
        /// query returns. Success leaves error "0" with pdf, rtabytes and pdfBase64 set. Any
        /// failure leaves error "1" with errorMsg set and writes the full exception to the log.
        /// </summary>
        public RespPdf GenerarPdf(InfPdf infPdf)
        {
            List<string> tareas = new List<string>();
            RespPdf resp = new RespPdf();
            resp.error = null;
            resp.pdf = null;
            resp.errorMsg = null;
            using (ReportDocument crysRpt = new ReportDocument())
            {
                try
                {
                    Dictionary<string, string> Formulas = null;
                    Dictionary<string, object> param = null;
                    // The query methods return null when they catch an exception; ds.Tables then
                    // throws NullReferenceException, which the outer catch reports as error "1".
                    DataSet ds = (infPdf.agEsFac ? ConsultarFactura(infPdf.idDocumento) : ConsultarDevolucion(infPdf.idDocumento));
                    // With no rows, the thrown message is "1", so the outer catch sets errorMsg to
                    // "1" as well.
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        resp.error = "1";
                        throw new Exception(resp.error);
                    }
                    // obj is the same DataSet held as object. The type-name test in the binding
                    // loop below picks per-table binding when its lowercased type name is
                    // "dataset".
                    object obj = ds;
                    DataTable dt = ds.Tables[0];
                    (obj as DataSet).Tables[0].TableName = "paQryFacturas";
                    (obj as DataSet).Tables[1].TableName = "paQryResFiscalesNitProveedor";
                    (obj as DataSet).Tables[2].TableName = "paQryResFiscalesNitCliente";
                    // infPdf.path is concatenated directly, so it must end with a separator for
                    // the template to be found.
                    string fcoFile = (infPdf.path) + "FcoEstandar.rpt";
                    if (File.Exists(fcoFile))
                    {
                        try
                        {
                            crysRpt.Load(fcoFile);
                            // Each formula is set only if the report defines a field whose name
                            // matches in upper case. Its text is wrapped in single quotes so that
                            // Crystal reads it as a string literal.
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FAPP")).Any()) crysRpt.DataDefinition.FormulaFields["FAPP"].Text = "'Calvidor® AutoFactura'";
                            // Single quotes in the data are doubled to keep the literal valid:
                            // Calle 5 'A' becomes 'Calle 5 ''A'''.
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FNIT")).Any()) crysRpt.DataDefinition.FormulaFields["FNIT"].Text = "'" + dt.Rows[0]["idtercero"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FEMP")).Any()) crysRpt.DataDefinition.FormulaFields["FEMP"].Text = "'" + dt.Rows[0]["razonsocial"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FDIR")).Any()) crysRpt.DataDefinition.FormulaFields["FDIR"].Text = "'" + dt.Rows[0]["direccion"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FTEL")).Any()) crysRpt.DataDefinition.FormulaFields["FTEL"].Text = "'" + dt.Rows[0]["telefono"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FCIU")).Any()) crysRpt.DataDefinition.FormulaFields["FCIU"].Text = "'" + dt.Rows[0]["localidad"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FTIT")).Any()) crysRpt.DataDefinition.FormulaFields["FTIT"].Text = (infPdf.agEsFac ? "'FACTURA ELECTRÓNICA DE VENTA'" : "'NOTA CREDITO ELECTRÓNICA'");
                            // Only a codreg of exactly "48" gives 'RESPONSABLE DE IVA'. Any other
                            // value, including DBNull, whose ToString is empty, gives 'NO
                            // RESPONSABLE DE IVA'.
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FREG")).Any()) crysRpt.DataDefinition.FormulaFields["FREG"].Text = "'" + ((dt.Rows[0]["codreg"].ToString() != null && dt.Rows[0]["codreg"].ToString().Equals("48")) ? "" : "NO ") + "RESPONSABLE DE IVA'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FDVE")).Any()) crysRpt.DataDefinition.FormulaFields["FDVE"].Text = "'" + dt.Rows[0]["dvter"].ToString().Replace("'", "''") + "'";

                            if (Formulas != null) crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => Formulas.ContainsKey(r.Name)).ToList().ForEach(r => { crysRpt.DataDefinition.FormulaFields[r.Name].Text = "'" + Formulas[r.Name] + "'"; });
                            if (param != null) foreach (var item in param) crysRpt.SetParameterValue(item.Key, item.Value);
                            // Each report table is bound to the DataSet table with the same name.
                            // A report table with no matching name receives null, because
                            // DataTableCollection returns null for an unknown name.
                            foreach (Table table in crysRpt.Database.Tables)
                            {
                                crysRpt.Database.Tables[table.Name].SetDataSource((obj.GetType().Name.ToLower() == "dataset" ? (obj as DataSet).Tables[table.Name] : obj));
                            }
                            // The exported stream is copied into rtabytes and base64 for
                            // transport, then rewound so that resp.pdf can be read again from the
                            // start.
                            resp.pdf = crysRpt.ExportToStream(ExportFormatType.PortableDocFormat);
                            resp.rtabytes = new byte[resp.pdf.Length];
                            resp.pdf.Read(resp.rtabytes, 0, (int)resp.pdf.Length);
                            resp.pdf.Seek(0, SeekOrigin.Begin);
                            resp.pdfBase64 = Convert.ToBase64String(resp.rtabytes);
                            resp.error = "0";

                            // crysRpt is closed and disposed on every path, and the using block
                            // disposes it again, so no code after these calls should rely on the
                            // report being loaded.
                            crysRpt.Close();
                            crysRpt.Dispose();
                        }
                        catch (Exception ex)
                        {
                            // This catch does not rethrow, so execution continues past the if/else
                            // and escribirLog below still records the exception text.
                            resp.error = "1";
                            resp.errorMsg = ex.Message;
                            tareas.Add("Error: " + ex.ToString());

                            GC.Collect();

                            crysRpt.Close();
                            crysRpt.Dispose();
                        }
                    }
                    else
                    {
                        resp.error = "1";
                        // The message includes the folder that was searched, so a missing
                        // separator at the end of infPdf.path shows up in it.
                        resp.errorMsg = "No se ha encontrado el nombre del formato FcoEstandar.rpt en la carpeta destino " + infPdf.path;

                        GC.Collect();

                        crysRpt.Close();
                        crysRpt.Dispose();
                    }
                    GC.Collect();

                    crysRpt.Close();
                    crysRpt.Dispose();
                }
                catch (Exception ex)
                {
                    resp.error = "1";
                    resp.errorMsg = ex.Message;
                    tareas.Add("Error: " + ex.ToString());

                    GC.Collect();

                    crysRpt.Close();
                    crysRpt.Dispose();
                }

                // Runs on success and on failure. On success tareas is empty, so the monthly log
                // file is opened but gets no lines.
                escribirLog(tareas);

                GC.Collect();

                crysRpt.Close();
                crysRpt.Dispose();

                return resp;
            }
        }
        /// <summary>
        /// Same sequence as FirmarEvento, calling the signer's FirmarFactura: it signs, writes
        /// rutaZip + nombreXML, zips it and returns the signed XML and the zip as base64. Invalid
        /// base64 throws before the try, and any later failure returns only the message in Error.
        /// </summary>
        public RespFirma FirmarFactura(factura fac)
        {
            Generales_Utilidades utilidades = new Generales_Utilidades();
            List<string> listaArchivos = new List<string>();
            RespFirma resp = new RespFirma();
            resp.xmlFirmado = null;
            resp.Error = null;
            resp.baseZip = null;
            resp.rutaZip = null;

            string UrlCertificadoGenerador = fac.pathCertificado + fac.nit + ".p12";
            byte[] bytesXmlAFirmar = Convert.FromBase64String(fac.xmlBase64);

            try
            {
                var firmar = new FirmaElectronica
                {
                    RolFirmante = RolFirmante.Generador,
                    RutaCertificado = UrlCertificadoGenerador,
                    ClaveCertificado = fac.claveCertificado
                };

                // DateTime.Now is passed as the signing time, so the time embedded in the
                // signature is the server's local clock at the moment of the call.
                var xmlFirmadoBytes = firmar.FirmarFactura(bytesXmlAFirmar, DateTime.Now, 2);
                string xmlBase64 = Convert.ToBase64String(xmlFirmadoBytes);
                resp.xmlFirmado = xmlBase64;

                // se guarda el xml
                using (FileStream fs_xml = new FileStream(fac.rutaZip + fac.nombreXML, FileMode.Create))
                {
                    fs_xml.Write(xmlFirmadoBytes, 0, xmlFirmadoBytes.Length);
                    fs_xml.Close();
                    fs_xml.Dispose();
                }

                listaArchivos.Add(fac.rutaZip + fac.nombreXML);
                string zipRuta = utilidades.GenerarZip(listaArchivos, fac.rutaZip, fac.nombreZip);
                resp.rutaZip = zipRuta;
                string baseZip = CalvidorEInvoiceV3.Funciones.Cifrado.toFileBase64(zipRuta);
                resp.baseZip = baseZip;

                GC.Collect();

                utilidades.RemoverFiles(listaArchivos, null);

                GC.Collect();

                return resp;
            }
            catch (Exception ex)
            {
                resp.Error = ex.Message;

                GC.Collect();

                utilidades.RemoverFiles(listaArchivos, null);

                GC.Collect();

                return resp;
            }
            finally
            {
                GC.Collect();

                utilidades.RemoverFiles(listaArchivos, null);

                GC.Collect();
            }
        }
        public DataSet ConsultarFactura(string idDocumento)
        {
            DataSet data = new DataSet();
            Conexiones cn = new Conexiones();
            try
            {
                cn.setConnection("AutoFactura50");

                List<SqlParameter> sp_lst = new List<SqlParameter>();
                // SqlParameter infers the SQL type from the .NET value, so the string id is sent
                // as NVarChar.
                SqlParameter _sp_0 = new SqlParameter("@idFactura", idDocumento);
                sp_lst.Add(_sp_0);

                cn.addParametersProc(sp_lst);

                cn.ejecutarProcedimiento("SP_ConsultarFacturaPDF", null, false);
                // getDataSet is read only after ejecutarProcedimiento has run with the parameters
                // added just before.
                data = cn.getDataSet();

                GC.Collect();

                return data;
            }
            catch (Exception)
            {
                GC.Collect();

                return null;
            }
        }
        public DataSet ConsultarDevolucion(string idDocumento)
        {
            DataSet data = new DataSet();
            Conexiones cn = new Conexiones();
            try
            {
                cn.setConnection("AutoFactura50");

                List<SqlParameter> sp_lst = new List<SqlParameter>();
                SqlParameter _sp_0 = new SqlParameter("@idDevolucion", idDocumento);
                sp_lst.Add(_sp_0);

                cn.addParametersProc(sp_lst);

                cn.ejecutarProcedimiento("SP_ConsultarDevolucionPDF", null, false);
                data = cn.getDataSet();

                GC.Collect();

                return data;
            }
            catch (Exception)
            {
                GC.Collect();

                return null;
            }
        }
        /// <summary>
        /// Signs a credit note following the same flow as FirmarFactura. On failure it also logs
        /// the request fields, not the certificate password, before returning the message in Error.
        /// </summary>
        public RespFirma FirmarNotaCredito(nota nota)
        {
            List<string> tareas = new List<string>();
            Generales_Utilidades utilidades = new Generales_Utilidades();
            List<string> listaArchivos = new List<string>();
            RespFirma resp = new RespFirma();
            resp.xmlFirmado = null;
            resp.Error = null;
            resp.rutaZip = null;

            // The path and base64 decoding run before the try, so a bad xmlBase64 throws out of
            // the method and is not logged.
            string UrlCertificadoGenerador = nota.pathCertificado + nota.nit + ".p12";
            byte[] bytesXmlAFirmar = Convert.FromBase64String(nota.xmlBase64);

            try
            {
                eFacturacionColombia_V2.Firma.FirmaElectronica firmar = new eFacturacionColombia_V2.Firma.FirmaElectronica
                {
                    RolFirmante = eFacturacionColombia_V2.Firma.RolFirmante.Generador,
                    RutaCertificado = UrlCertificadoGenerador,
                    ClaveCertificado = nota.claveCertificado
                };
                
                var xmlFirmadoBytes = firmar.FirmarNotaCredito(bytesXmlAFirmar, DateTime.Now, 2);
                string xmlBase64 = Convert.ToBase64String(xmlFirmadoBytes);
                resp.xmlFirmado = xmlBase64;

                // se guarda el xml
                using (FileStream fs_xml = new FileStream(nota.rutaZip + nota.nombreXML, FileMode.Create))
                {
                    fs_xml.Write(xmlFirmadoBytes, 0, xmlFirmadoBytes.Length);
                    fs_xml.Close();
                    fs_xml.Dispose();
                }

                listaArchivos.Add(nota.rutaZip + nota.nombreXML);
                string zipRuta = utilidades.GenerarZip(listaArchivos, nota.rutaZip, nota.nombreZip);
                resp.rutaZip = zipRuta;
                string baseZip = CalvidorEInvoiceV3.Funciones.Cifrado.toFileBase64(zipRuta);
                resp.baseZip = baseZip;

                GC.Collect();

                utilidades.RemoverFiles(listaArchivos, null);

                return resp;
            }
            catch (Exception ex)
            {
                // Separator lines frame the request fields in the log, including the whole
                // xmlBase64, so one failure can add a large entry to the monthly file.
                tareas.Add("===============================================================");
                tareas.Add("nombreXML: " + nota.nombreXML);
                tareas.Add("nombreZip: " + nota.nombreZip);
                tareas.Add("rutaZip: " + nota.rutaZip);
                tareas.Add("nit: " + nota.nit);
                tareas.Add("xmlBase64: " + nota.xmlBase64);
                tareas.Add("pathCertificado: " + nota.pathCertificado);
                tareas.Add("===============================================================");
                tareas.Add("Error en firma: " + ex.Message);
                // escribirLog clears tareas after writing, so the list is empty afterwards.
                escribirLog(tareas);

                resp.Error = ex.Message;

                GC.Collect();

                // RemoverFiles runs here or on success, and again in finally, receiving the same
                // list each time.
                utilidades.RemoverFiles(listaArchivos, null);

                return resp;
            }
            finally
            {
                GC.Collect();

                utilidades.RemoverFiles(listaArchivos, null);
            }
        }
        /// <summary>
        /// Renders the same template as GenerarPdf, but the data comes from the "consolidadora"
        /// connection, keyed by the six fields of InfPdfAntiguo. Nothing is logged: exception
        /// messages reach only errorMsg, and success leaves error "0".
        /// </summary>
        public RespPdf GenerarPdfAntiguo(InfPdfAntiguo infPdf)
        {
            GC.Collect();
            RespPdf resp = new RespPdf();
            resp.error = null;
            resp.pdf = null;
            resp.errorMsg = null;
            using (ReportDocument crysRpt = new ReportDocument())
            {
                try
                {
                    Dictionary<string, string> Formulas = null;
                    Dictionary<string, object> param = null;
                    // The whole request object is passed down, because the query needs all six key
                    // fields rather than a single id.
                    DataSet ds = (infPdf.agEsFac ? ConsultarFacturaAntigua(infPdf) : ConsultarDevolucionAntigua(infPdf));
                    // A null DataSet from a failed query makes this line throw; the outer catch
                    // then reports the exception message with error "1".
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        resp.error = "1";
                        throw new Exception(resp.error);
                    }
                    object obj = ds;
                    DataTable dt = ds.Tables[0];
                    (obj as DataSet).Tables[0].TableName = "paQryFacturas";
                    (obj as DataSet).Tables[1].TableName = "paQryResFiscalesNitProveedor";
                    (obj as DataSet).Tables[2].TableName = "paQryResFiscalesNitCliente";
                    string fcoFile = (infPdf.path) + "FcoEstandar.rpt";
                    if (File.Exists(fcoFile))
                    {
                        try
                        {
                            crysRpt.Load(fcoFile);
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FAPP")).Any()) crysRpt.DataDefinition.FormulaFields["FAPP"].Text = "'Calvidor® AutoFactura'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FNIT")).Any()) crysRpt.DataDefinition.FormulaFields["FNIT"].Text = "'" + dt.Rows[0]["idtercero"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FEMP")).Any()) crysRpt.DataDefinition.FormulaFields["FEMP"].Text = "'" + dt.Rows[0]["razonsocial"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FDIR")).Any()) crysRpt.DataDefinition.FormulaFields["FDIR"].Text = "'" + dt.Rows[0]["direccion"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FTEL")).Any()) crysRpt.DataDefinition.FormulaFields["FTEL"].Text = "'" + dt.Rows[0]["telefono"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FCIU")).Any()) crysRpt.DataDefinition.FormulaFields["FCIU"].Text = "'" + dt.Rows[0]["localidad"].ToString().Replace("'", "''") + "'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FTIT")).Any()) crysRpt.DataDefinition.FormulaFields["FTIT"].Text = (infPdf.agEsFac ? "'FACTURA ELECTRÓNICA DE VENTA'" : "'NOTA CREDITO ELECTRÓNICA'");
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FREG")).Any()) crysRpt.DataDefinition.FormulaFields["FREG"].Text = "'" + ((dt.Rows[0]["codreg"].ToString() != null && dt.Rows[0]["codreg"].ToString().Equals("48")) ? "" : "NO ") + "RESPONSABLE DE IVA'";
                            if (crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => r.Name.ToUpper().Equals("FDVE")).Any()) crysRpt.DataDefinition.FormulaFields["FDVE"].Text = "'" + dt.Rows[0]["dvter"].ToString().Replace("'", "''") + "'";

                            if (Formulas != null) crysRpt.DataDefinition.FormulaFields.Cast<FormulaFieldDefinition>().Where(r => Formulas.ContainsKey(r.Name)).ToList().ForEach(r => { crysRpt.DataDefinition.FormulaFields[r.Name].Text = "'" + Formulas[r.Name] + "'"; });
                            if (param != null) foreach (var item in param) crysRpt.SetParameterValue(item.Key, item.Value);
                            foreach (Table table in crysRpt.Database.Tables)
                            {
                                crysRpt.Database.Tables[table.Name].SetDataSource((obj.GetType().Name.ToLower() == "dataset" ? (obj as DataSet).Tables[table.Name] : obj));
                            }
                            // As in GenerarPdf, the export is copied to rtabytes and base64, and
                            // the stream is rewound for the caller.
                            resp.pdf = crysRpt.ExportToStream(ExportFormatType.PortableDocFormat);
                            resp.rtabytes = new byte[resp.pdf.Length];
                            resp.pdf.Read(resp.rtabytes, 0, (int)resp.pdf.Length);
                            resp.pdf.Seek(0, SeekOrigin.Begin);
                            resp.pdfBase64 = Convert.ToBase64String(resp.rtabytes);
                            resp.error = "0";
                        }
                        catch(Exception ex)
                        {
                            // This catch does not rethrow, so errorMsg keeps this message and the
                            // outer catch does not run.
                            resp.error = "1";
                            resp.errorMsg = ex.Message;

                            GC.Collect();

                            crysRpt.Close();
                            crysRpt.Dispose();
                        }
                    }
                    else
                    {
                        resp.error = "1";
                        resp.errorMsg = "No se ha encontrado el nombre del formato FcoEstandar.rpt en la carpeta destino " + infPdf.path;

                        GC.Collect();

                        crysRpt.Close();
                        crysRpt.Dispose();
                    }
                    GC.Collect();

                    crysRpt.Close();
                    crysRpt.Dispose();
                }
                catch (Exception ex)
                {
                    resp.error = "1";
                    resp.errorMsg = ex.Message;

                    GC.Collect();

                    crysRpt.Close();
                    crysRpt.Dispose();
                }
            }
            // Runs after the using block has disposed crysRpt on every path, just before resp is
            // returned.
            GC.Collect();

            return resp;
        }
        public DataSet ConsultarFacturaAntigua(InfPdfAntiguo infPdf)
        {
            DataSet data = new DataSet();
            Conexiones cn = new Conexiones();
            try
            {
                cn.setConnection("consolidadora");

                List<SqlParameter> sp_lst = new List<SqlParameter>();
                SqlParameter _sp_0 = new SqlParameter("@codsucursal", infPdf.codsucursal);
                sp_lst.Add(_sp_0);
                SqlParameter _sp_1 = new SqlParameter("@idtercero", infPdf.idtercero);
                sp_lst.Add(_sp_1);
                SqlParameter _sp_2 = new SqlParameter("@codidenfister", infPdf.codidenfister);
                sp_lst.Add(_sp_2);
                SqlParameter _sp_3 = new SqlParameter("@numdoc", infPdf.numdoc);
                sp_lst.Add(_sp_3);
                SqlParameter _sp_4 = new SqlParameter("@idcliente", infPdf.idcliente);
                sp_lst.Add(_sp_4);
                SqlParameter _sp_5 = new SqlParameter("@codidenfiscli", infPdf.codidenfiscli);
                sp_lst.Add(_sp_5);

                cn.addParametersProc(sp_lst);

                cn.ejecutarProcedimiento("SP_ConsultarFacturaPDF", null, false);
                data = cn.getDataSet();

                GC.Collect();

                return data;
            }
            catch (Exception)
            {
                GC.Collect();

                return null;
            }
        }
        /// <summary>
        /// Same as ConsultarFacturaAntigua, but runs SP_ConsultarDevolucionPDF with the same six
        /// parameters on the "consolidadora" connection. It returns null on any exception.
        /// </summary>
        public DataSet ConsultarDevolucionAntigua(InfPdfAntiguo infPdf)
        {
            DataSet data = new DataSet();
            Conexiones cn = new Conexiones();
            try
            {
                cn.setConnection("consolidadora");

                List<SqlParameter> sp_lst = new List<SqlParameter>();
                SqlParameter _sp_0 = new SqlParameter("@codsucursal", infPdf.codsucursal);
                sp_lst.Add(_sp_0);
                SqlParameter _sp_1 = new SqlParameter("@idtercero", infPdf.idtercero);
                sp_lst.Add(_sp_1);
                SqlParameter _sp_2 = new SqlParameter("@codidenfister", infPdf.codidenfister);
                sp_lst.Add(_sp_2);
                SqlParameter _sp_3 = new SqlParameter("@numdoc", infPdf.numdoc);
                sp_lst.Add(_sp_3);
                SqlParameter _sp_4 = new SqlParameter("@idcliente", infPdf.idcliente);
                sp_lst.Add(_sp_4);
                SqlParameter _sp_5 = new SqlParameter("@codidenfiscli", infPdf.codidenfiscli);
                sp_lst.Add(_sp_5);

                cn.addParametersProc(sp_lst);

                cn.ejecutarProcedimiento("SP_ConsultarDevolucionPDF", null, false);
                data = cn.getDataSet();

                GC.Collect();

                return data;
            }
            catch (Exception)
            {
                GC.Collect();

                return null;
            }
        }
    }
}
