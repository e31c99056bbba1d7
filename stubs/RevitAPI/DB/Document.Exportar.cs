// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    /// <summary>Os exportadores do Revit: gravam um arquivo mínimo válido (PDF em branco, IFC de marcação, DWG no formato de texto do ACadSharp de substituição).</summary>
    public partial class Document
    {
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            var folhas = viewIds.Select(GetElement).OfType<View>().ToList();
            if (folhas.Count == 0) return false;
            Directory.CreateDirectory(folder);
            // Each view becomes one blank A4 portrait page whatever its sheet size or content,
            // unlike Revit, which prints each view's drawing at its own paper size.
            if (options.Combine) _GravarPdf(Path.Combine(folder, options.FileName + ".pdf"), folhas.Count);
            else foreach (var v in folhas)
                _GravarPdf(Path.Combine(folder, (folhas.Count == 1 && options.FileName != "" ? options.FileName : v.Name) + ".pdf"), 1);
            return true;
        }

        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (views == null || views.Count == 0) return false;
            Directory.CreateDirectory(folder);
            foreach (var v in views.Select(GetElement).OfType<View>())
                _GravarDwg(Path.Combine(folder, (views.Count == 1 ? name : name + "-" + v.Name) + ".dwg"), v, options.FileVersion);
            return true;
        }

        /// <summary>
        /// Um desenho por vista no formato de texto do ACadSharp de substituição (stubs/ACadSharp/IO.cs, não é DWG):
        /// a folha vira um layout de papel (mm) com o número e o nome em texto e um viewport por vista posta nela,
        /// cuja janela no modelo é o recorte da vista. Sem carimbo, o papel é A3.
        /// </summary>
        private void _GravarDwg(string caminho, View v, ACADVersion versao)
        {
            string N(double pes) => (pes * 304.8).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            string P(double x, double y) => N(x) + "," + N(y);
            string T(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
            string E = " Entities\tACadSharp.Entities.";
            var o = v.Outline;
            if (o.Max.U <= o.Min.U || o.Max.V <= o.Min.V) o = new BoundingBoxUV(0, 0, 420 / 304.8, 297 / 304.8);
            var linhas = new List<string> { "ACADSHARP STAND-IN TEXT DRAWING 1 - THIS IS NOT A DWG FILE",
                "*\tACadSharp.Header.CadHeader\tVersion=" + (versao == ACADVersion.R2007 ? "AC1021" : versao == ACADVersion.R2010 ? "AC1024" : versao == ACADVersion.R2013 ? "AC1027" : "AC1032"),
                "*\tACadSharp.Tables.LineType\tName=Continuous", "*\tACadSharp.Tables.Layer\tName=0\tLineType=Continuous",
                "*\tACadSharp.Tables.BlockRecord\tName=*Model_Space", "*\tACadSharp.Tables.BlockRecord\tName=*Paper_Space",
                E + "Viewport\tId=1\tCenter=" + P((o.Min.U + o.Max.U) / 2, (o.Min.V + o.Max.V) / 2) + ",0\tWidth=" + N(o.Max.U - o.Min.U)
                    + "\tHeight=" + N(o.Max.V - o.Min.V) + "\tViewCenter=" + P((o.Min.U + o.Max.U) / 2, (o.Min.V + o.Max.V) / 2) + "\tViewHeight=" + N(o.Max.V - o.Min.V) };
            int id = 2;
            foreach (var vp in Elementos.OfType<Viewport>().Where(p => p.SheetId == v.Id))
            {
                var c = vp.GetBoxOutline(); var r = (GetElement(vp.ViewId) as View)?.CropBox ?? new BoundingBoxXYZ();
                linhas.Add(E + "Viewport\tId=" + id++ + "\tCenter=" + P((c.MinimumPoint.X + c.MaximumPoint.X) / 2, (c.MinimumPoint.Y + c.MaximumPoint.Y) / 2)
                    + ",0\tWidth=" + N(c.MaximumPoint.X - c.MinimumPoint.X) + "\tHeight=" + N(c.MaximumPoint.Y - c.MinimumPoint.Y)
                    + "\tViewCenter=" + P((r.Min.X + r.Max.X) / 2, (r.Min.Y + r.Max.Y) / 2) + "\tViewHeight=" + N(r.Max.Y - r.Min.Y));
            }
            linhas.Add(E + "TextEntity\tValue=" + T((v as ViewSheet)?.SheetNumber) + "\tInsertPoint=" + P(o.Max.U - 0.5, o.Min.V + 0.1) + ",0");
            linhas.Add(E + "TextEntity\tValue=" + T(v.Name) + "\tInsertPoint=" + P(o.Max.U - 0.5, o.Min.V + 0.05) + ",0");
            linhas.Add("*\tACadSharp.Objects.Layout\tName=Model\tAssociatedBlock=*Model_Space");
            linhas.Add("*\tACadSharp.Objects.Layout\tName=" + T(v is ViewSheet f ? f.SheetNumber + " - " + f.Name : v.Name) + "\tAssociatedBlock=*Paper_Space\tTabOrder=1");
            File.WriteAllLines(caminho, linhas, new UTF8Encoding(false));
        }

        public bool Export(string folder, string name, IFCExportOptions options)
        {
            Directory.CreateDirectory(folder);
            // Only a header and an empty DATA section are written, with no elements of the model,
            // and only FileVersion is read from the options, unlike Revit, which exports the
            // model's elements.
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
