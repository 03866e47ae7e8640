// Sustituto del runtime de Crystal Reports (un renderizador solo para Windows que ningún registro sirve), con los
// miembros que el servicio llama. Load lee del formato .rpt, un marcador de texto plano, una línea "formula NOMBRE"
// por campo de fórmula y una línea "table NOMBRE" por tabla; ExportToStream da un PDF pequeño, sin comprimir, que
// imprime el valor de cada fórmula (un texto entre comillas simples; otra cosa da error, como en Crystal), cada
// parámetro y cada fila de la fuente de datos de cada tabla.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CrystalDecisions.Shared;

namespace CrystalDecisions.Shared
{
    public enum ExportFormatType
    {
        PortableDocFormat
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    public class FormulaFieldDefinition
    {
        public string Name { get; set; }
        public string Text { get; set; }
    }

    public class Table
    {
        public string Name { get; set; }
        internal DataTable Datos;

        public void SetDataSource(object val)
        {
            // Only a DataTable is kept, and any other source leaves the table without rows.
            // Crystal Reports also accepts a DataSet.
            Datos = val as DataTable;
        }
    }

    public class FormulaFieldDefinitions : List<FormulaFieldDefinition>
    {
        public FormulaFieldDefinition this[string name] => Find(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public class Tables : List<Table>
    {
        public Table this[string name] => Find(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public class DataDefinition
    {
        public FormulaFieldDefinitions FormulaFields { get; } = new FormulaFieldDefinitions();
    }

    public class Database
    {
        public Tables Tables { get; } = new Tables();
    }

    public class ReportDocument : IDisposable
    {
        private readonly Dictionary<string, object> parametros = new Dictionary<string, object>();

        public DataDefinition DataDefinition { get; } = new DataDefinition();
        public Database Database { get; } = new Database();

        public void Load(string filename)
        {
            foreach (string linea in File.ReadAllLines(filename))
            {
                string[] partes = linea.Trim().Split(new[] { ' ' }, 2);
                if (partes[0] == "formula")
                    DataDefinition.FormulaFields.Add(new FormulaFieldDefinition { Name = partes[1].Trim() });
                else if (partes[0] == "table")
                    Database.Tables.Add(new Table { Name = partes[1].Trim() });
            }
        }

        public void SetParameterValue(string name, object val)
        {
            parametros[name] = val;
        }

        public Stream ExportToStream(ExportFormatType formatType)
        {
            List<string> lineas = new List<string>();
            foreach (FormulaFieldDefinition formula in DataDefinition.FormulaFields.Where(f => !string.IsNullOrEmpty(f.Text)))
            {
                // Un texto de Crystal entre comillas simples, con '' por cada comilla que lleva dentro
                Match literal = Regex.Match(formula.Text, "^'((?:[^']|'')*)'$");
                if (!literal.Success)
                    throw new Exception("Error en la fórmula " + formula.Name + ": " + formula.Text + " no es un texto entre comillas.");
                lineas.Add(literal.Groups[1].Value.Replace("''", "'"));
            }
            lineas.AddRange(parametros.Select(p => p.Key + ": " + p.Value));
            foreach (Table tabla in Database.Tables.Where(t => t.Datos != null))
            {
                lineas.Add(tabla.Name);
                foreach (DataRow fila in tabla.Datos.Rows)
                    lineas.Add("  " + string.Join(" | ", fila.ItemArray));
            }
            return new MemoryStream(Pdf(lineas));
        }

        // PDF 1.4 de texto en Helvetica (WinAnsi), 54 líneas por página.
        private static byte[] Pdf(List<string> lineas)
        {
            List<string> objetos = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            List<string> paginas = new List<string>();
            for (int i = 0; i == 0 || i < lineas.Count; i += 54)
            {
                StringBuilder contenido = new StringBuilder("BT /F1 10 Tf 14 TL 40 800 Td\n");
                foreach (string linea in lineas.Skip(i).Take(54))
                    contenido.Append("(" + linea.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*\n");
                contenido.Append("ET");
                objetos.Add("<< /Length " + contenido.Length + " >>\nstream\n" + contenido + "\nendstream");
                objetos.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objetos.Count + " 0 R >>");
                paginas.Add(objetos.Count + " 0 R");
            }
            objetos[1] = "<< /Type /Pages /Kids [" + string.Join(" ", paginas) + "] /Count " + paginas.Count + " >>";

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> posiciones = new List<int>();
            for (int i = 0; i < objetos.Count; i++)
            {
                posiciones.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objetos[i] + "\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objetos.Count + 1) + "\n0000000000 65535 f \n");
            foreach (int posicion in posiciones)
                pdf.Append(posicion.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objetos.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.GetEncoding("iso-8859-1").GetBytes(pdf.ToString());
        }

        /// <summary>
        /// Does nothing here and Dispose does nothing either. In Crystal Reports, Close and Dispose
        /// release the loaded report.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
