// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ViewSheet
    {

        /// <summary>Folha nova com o carimbo do tipo dado (InvalidElementId = sem carimbo) e o próximo número livre.</summary>
        public static ViewSheet Create(Document doc, ElementId titleBlockTypeId)
        {
            doc._ExigirTransacao();
            var usados = doc.Elementos.OfType<ViewSheet>().Select(s => s.SheetNumber).ToList();
            int n = 1; while (usados.Contains("A" + n)) n++;
            var folha = doc.Adicionar(new ViewSheet { Name = "Sem nome", SheetNumber = "A" + n, Scale = 1 });
            if (doc.GetElement(titleBlockTypeId) is FamilySymbol fs)
                doc.Adicionar(new FamilyInstance { Name = fs.Name, Symbol = fs, TipoId = fs.Id, Category = fs.Category, OwnerViewId = folha.Id, Location = new LocationPoint() });
            return folha;
        }

        /// <summary>A folha toda no papel: a caixa do carimbo, ou 0 a 0 sem ele.</summary>
        public override BoundingBoxUV Outline
        {
            get
            {
                var c = Document?.Elementos.FirstOrDefault(e => e.OwnerViewId == Id && e.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks)?.Caixa;
                return c == null ? new BoundingBoxUV() : new BoundingBoxUV(c.Min.X, c.Min.Y, c.Max.X, c.Max.Y);
            }
        }
    }
}
