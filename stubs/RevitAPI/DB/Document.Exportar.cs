// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    /// <summary>Os exportadores do Revit: gravam um arquivo mínimo válido (PDF em branco, DWG e IFC de marcação), sem desenho.</summary>
    public partial class Document
    {
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            var folhas = viewIds.Select(GetElement).OfType<View>().ToList();
            if (folhas.Count == 0) return false;
            Directory.CreateDirectory(folder);
            if (options.Combine) _GravarPdf(Path.Combine(folder, options.FileName + ".pdf"), folhas.Count);
            else foreach (var v in folhas)
                _GravarPdf(Path.Combine(folder, (folhas.Count == 1 && options.FileName != "" ? options.FileName : v.Name) + ".pdf"), 1);
            return true;
        }

        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (views == null || views.Count == 0) return false;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".dwg"), "stand-in DWG " + options.FileVersion + ": " + string.Join(",", views.Select(v => v.Value)));
            return true;
        }

        public bool Export(string folder, string name, IFCExportOptions options)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".ifc"), "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('stand-in " + options.FileVersion + "'),'2;1');\nENDSEC;\nDATA;\nENDSEC;\nEND-ISO-10303-21;\n");
            return true;
        }

        /// <summary>PDF 1.4 com n páginas A4 em branco e a tabela xref correta.</summary>
        private static void _GravarPdf(string caminho, int paginas)
        {
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
            var kids = new List<string>();
            for (int i = 0; i < paginas; i++) { kids.Add((objs.Count + 1) + " 0 R"); objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>"); }
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + paginas + " >>";
            var sb = new StringBuilder("%PDF-1.4\n");
            var offs = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offs.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int xref = sb.Length;
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offs) sb.Append(o.ToString("0000000000")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(caminho, sb.ToString(), Encoding.ASCII);
        }
    }
}
