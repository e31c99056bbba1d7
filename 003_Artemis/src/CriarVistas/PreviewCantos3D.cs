using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarVistas
{
    /// <summary>
    /// Miniaturas da escolha de canto da Vista 3D: a caixa da sub-área vista de cada canto, uma
    /// vista 3D temporária por canto exportada em PNG; a transação é desfeita no fim.
    /// </summary>
    public static class PreviewCantos3D
    {
        public static readonly string[] CANTOS = { "NW", "NE", "SW", "SE" };
        private const int PX = 360;

        /// <summary>O preview precisa de um tipo de vista 3D no projeto; sem ele, o motivo vai para erros.</summary>
        public static bool GarantirModeloDoPreview(Document doc, List<string> erros)
        {
            if (doc != null && new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .Any(t => t.ViewFamily == ViewFamily.ThreeDimensional))
                return true;
            erros?.Add("o projeto nao tem tipo de vista 3D para o preview");
            return false;
        }

        /// <summary>Canto → caminho do PNG. A caixa vai do nível até o nível de topo, quando dados.</summary>
        public static Dictionary<string, string> Gerar(Document doc, BoundingBoxXYZ bb, List<string> erros, ElementId nivelId, ElementId topoId)
        {
            var imagens = new Dictionary<string, string>();
            if (doc == null || bb == null || !GarantirModeloDoPreview(doc, erros)) return imagens;
            BoundingBoxXYZ caixa = RotacaoVista.ParaMundo(bb);
            double zMin = caixa.Min.Z, zMax = caixa.Max.Z;
            if (nivelId != null && doc.GetElement(nivelId) is Level nivel) zMin = nivel.Elevation;
            if (topoId != null && doc.GetElement(topoId) is Level topo && topo.Elevation > zMin) zMax = topo.Elevation;
            caixa = new BoundingBoxXYZ { Min = new XYZ(caixa.Min.X, caixa.Min.Y, zMin), Max = new XYZ(caixa.Max.X, caixa.Max.Y, zMax) };
            string pasta = Path.Combine(Path.GetTempPath(), "ArtemisPreview");
            Directory.CreateDirectory(pasta);
            using (var t = new Transaction(doc, "RaltaTix - preview 3D"))
            {
                t.Start();
                try
                {
                    foreach (string canto in CANTOS)
                    {
                        View3D v = ViewCreator.Criar3D(doc, PlanoFoto.NovoNomeDeTemporaria(), caixa, 50, ElementId.InvalidElementId,
                            null, erros, canto, null, null, true).Vista;
                        string nome = "canto3d_" + canto + "_" + Guid.NewGuid().ToString("N");
                        var opts = new ImageExportOptions
                        {
                            FilePath = Path.Combine(pasta, nome), ExportRange = ExportRange.SetOfViews,
                            HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
                            ImageResolution = ImageResolution.DPI_72, ZoomType = ZoomFitType.FitToPage, PixelSize = PX
                        };
                        opts.SetViewsAndSheets(new List<ElementId> { v.Id });
                        doc.ExportImage(opts);
                        // O Revit pode sufixar o nome: busca pelo prefixo.
                        string png = Directory.GetFiles(pasta, nome + "*").FirstOrDefault(a => a.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
                        if (png != null) imagens[canto] = png;
                        else erros?.Add("canto " + canto + ": o Revit nao exportou a imagem");
                    }
                }
                catch (Exception ex) { erros?.Add("preview 3D: " + ex.Message); }
                finally { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); }
            }
            return imagens;
        }
    }
}
