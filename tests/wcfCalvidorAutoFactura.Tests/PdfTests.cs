/*
 * Tests for PDF generation. GenerarPdf and GenerarPdfAntiguo are called through the WCF client,
 * with the Formatos folder of the service project as the path, and the returned PDF is searched as
 * plain text. The report stub writes each printed line as "(text) Tj", so an expected value
 * wrapped in parentheses matches one whole line, while one without parentheses may sit inside a
 * longer line. The last test creates Service1 inside the test process instead of calling the
 * running service.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace wcfCalvidorAutoFactura.Tests
{
    /// <summary>Los PDF salen de los datos de ejemplo de App_Data, leídos por el sustituto de SQL Server.</summary>
    public class PdfTests
    {
        private static readonly string Formatos = Servicio.App + "Formatos/";

        private static string TextoPdf(RespPdf resp)
        {
            // error "0" is the success code and is checked before the base64 is decoded. A failure
            // yields "1" and no pdfBase64.
            Assert.Equal("0", resp.error);
            byte[] pdf = Convert.FromBase64String(resp.pdfBase64);
            // ISO-8859-1 maps each byte to one character, so the Ó and ® written by the Latin-1
            // report stub come back as the same characters.
            string texto = Encoding.GetEncoding("iso-8859-1").GetString(pdf);
            Assert.StartsWith("%PDF-", texto);
            return texto;
        }

        [Theory]
        [InlineData(true, "1", "(FACTURA ELECTRÓNICA DE VENTA)", "(Calvidor Pruebas S.A.S.)", "(RESPONSABLE DE IVA)")]
        [InlineData(false, "2", "(NOTA CREDITO ELECTRÓNICA)", "(Distribuidora Andina Ltda.)", "(NO RESPONSABLE DE IVA)")]
        public void GenerarPdf_imprime_titulo_vendedor_y_regimen(bool agEsFac, string idDocumento, string titulo, string vendedor, string regimen)
        {
            string texto = TextoPdf(Servicio.Cliente.GenerarPdf(new InfPdf { idDocumento = idDocumento, agEsFac = agEsFac, path = Formatos }));
            Assert.Contains(titulo, texto);
            Assert.Contains(vendedor, texto);
            Assert.Contains(regimen, texto);
            Assert.Contains("(Calvidor® AutoFactura)", texto);
        }

        [Fact]
        public void GenerarPdfAntiguo_lee_la_factura_de_consolidadora_por_sus_seis_claves()
        {
            InfPdfAntiguo inf = new InfPdfAntiguo { codsucursal = "01", idtercero = "900123456", codidenfister = "31", numdoc = "FV-1001", idcliente = "1020304050", codidenfiscli = "13", agEsFac = true, path = Formatos };
            string texto = TextoPdf(Servicio.Cliente.GenerarPdfAntiguo(inf));
            Assert.Contains("(FACTURA ELECTRÓNICA DE VENTA)", texto);
            Assert.Contains("(Calvidor Pruebas S.A.S.)", texto);
            Assert.Contains("(Calle 10 # 20-30, Edificio D'Amato)", texto);
            // No parentheses here: a table row is printed as its values joined with " | ", so this
            // value is only part of a line.
            Assert.Contains("Licencia anual", texto);
        }

        [Fact]
        public void GenerarPdf_de_documento_inexistente_o_sin_formato_devuelve_error()
        {
            // Document 999 is absent from the sample data, so the call must fail with a message
            // and without a PDF.
            RespPdf inexistente = Servicio.Cliente.GenerarPdf(new InfPdf { idDocumento = "999", agEsFac = true, path = Formatos });
            Assert.Equal("1", inexistente.error);
            Assert.NotEmpty(inexistente.errorMsg);
            Assert.Null(inexistente.pdfBase64);

            // The temporary folder holds no report formats, so the error must name the missing
            // invoice format file.
            RespPdf sinFormato = Servicio.Cliente.GenerarPdf(new InfPdf { idDocumento = "1", agEsFac = true, path = Servicio.Carpeta });
            Assert.Equal("1", sinFormato.error);
            Assert.Contains("FcoEstandar.rpt", sinFormato.errorMsg);
        }
    
        [Fact]
        public void GenerarPdf_con_clave_errada_en_la_conexion_registra_el_SqlException_y_devuelve_error()
        {
            // En proceso, con la cadena AutoFactura50 de App.config: la de Web.config con otra contraseña.
            string log = AppDomain.CurrentDomain.BaseDirectory + "\\LogErroresConex.txt";
            // The file is deleted first so that the assertion reads only what this run writes;
            // File.Delete does nothing when the file is absent.
            File.Delete(log);
            // Running in process makes the service read the test's App.config, whose connection
            // string is set up to fail at login.
            RespPdf resp = new Service1().GenerarPdf(new InfPdf { idDocumento = "1", agEsFac = true, path = Formatos });
            Assert.Equal("1", resp.error);
            Assert.Contains("Login failed for user 'calvidor'", File.ReadAllText(log));
        }
    }
}
