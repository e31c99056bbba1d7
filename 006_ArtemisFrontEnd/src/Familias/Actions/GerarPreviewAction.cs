using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Prévia de um tipo de tag: abre a família (EditFamily), põe o tipo como atual numa transação
    /// desfeita ao fim, exporta a vista da família em PNG e devolve a imagem.
    /// </summary>
    public static class GerarPreviewAction
    {
        public sealed class PreviaProcessada
        {
            public BitmapImage Imagem;
            public byte[] Png;
            public string Resumo() { return Imagem.PixelWidth + "x" + Imagem.PixelHeight + " px, " + ((Png.Length + 512) / 1024) + " KB"; }
        }

        /// <summary>A prévia do tipo (o primeiro da família sem <paramref name="simboloId"/>); nula se não sai.
        /// O documento da família fica aberto em <paramref name="famDoc"/> para a próxima.</summary>
        public static BitmapImage Execute(Document doc, FamiliaInfo info, ref Document famDoc, ref View vista, ElementId simboloId, bool ocultarPlanos)
        {
            if (doc == null || info == null) return null;
            FamilySymbol sym = doc.GetElement(simboloId ?? info.PrimeiroSimboloId) as FamilySymbol;
            if (sym == null || !AbrirFamilia(doc, sym, ref famDoc, ref vista)) return null;
            PreviaProcessada p = ProcessarPng(ExportarPng(famDoc, vista, sym, ocultarPlanos, false));
            return p != null ? p.Imagem : null;
        }

        /// <summary>Abre (ou reaproveita) o documento da família do tipo e a vista a exportar.</summary>
        public static bool AbrirFamilia(Document doc, FamilySymbol sym, ref Document famDoc, ref View vista)
        {
            if (famDoc != null && famDoc.IsValidObject && vista != null && vista.IsValidObject
                && string.Equals(famDoc.Title, sym.Family.Name, StringComparison.Ordinal)) return true;
            famDoc = doc.EditFamily(sym.Family);
            vista = famDoc == null ? null : new FilteredElementCollector(famDoc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);
            return famDoc != null && vista != null;
        }

        /// <summary>Exporta a vista com o tipo pedido como atual; a transação é desfeita, a família fica como estava.</summary>
        public static string[] ExportarPng(Document famDoc, View vista, FamilySymbol sym, bool ocultarPlanos, bool soOQueOTipoMostra)
        {
            string pasta = Path.Combine(Path.GetTempPath(), "RaltaTixPrevias");
            Directory.CreateDirectory(pasta);
            string prefixo = "previa_" + Guid.NewGuid().ToString("N");
            using (var t = new Transaction(famDoc, "RaltaTix — Prévia"))
            {
                t.Start();
                try
                {
                    FamilyType tipo = famDoc.FamilyManager.Types.FirstOrDefault(x => x.Name == sym.Name);
                    if (tipo != null) famDoc.FamilyManager.CurrentType = tipo;
                    if (ocultarPlanos) vista.SetCategoryHidden(new ElementId(BuiltInCategory.OST_CLines), true);
                    var op = new ImageExportOptions
                    {
                        FilePath = Path.Combine(pasta, prefixo),
                        ExportRange = ExportRange.SetOfViews,
                        HLRandWFViewsFileType = ImageFileType.PNG,
                        ImageResolution = ImageResolution.DPI_150,
                        ZoomType = ZoomFitType.FitToPage,
                        PixelSize = 512
                    };
                    op.SetViewsAndSheets(new List<ElementId> { vista.Id });
                    famDoc.ExportImage(op);
                }
                finally { t.RollBack(); }
            }
            return Directory.GetFiles(pasta, prefixo + "*.png");
        }

        /// <summary>O primeiro PNG válido vira imagem; os arquivos provisórios são apagados.</summary>
        public static PreviaProcessada ProcessarPng(string[] arquivos)
        {
            PreviaProcessada r = null;
            foreach (string a in arquivos ?? new string[0])
            {
                try
                {
                    byte[] png = File.ReadAllBytes(a);
                    if (r == null && CachePreviaDisco.EhPng(png))
                    {
                        r = new PreviaProcessada { Imagem = CachePreviaDisco.Decodificar(png), Png = png };
                    }
                }
                catch { }
                try { File.Delete(a); } catch { }
            }
            return r;
        }
    }
}
