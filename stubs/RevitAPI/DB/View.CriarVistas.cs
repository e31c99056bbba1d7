// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }

    /// <summary>Criação de vistas: cópia (e dependente), planta, corte; mostrar de novo o que foi oculto.</summary>
    public partial class View
    {
        private ElementId _primariaId = ElementId.InvalidElementId;

        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            Document._ExigirTransacao();
            // No option copies annotations or other view-specific elements here, so WithDetailing
            // acts like Duplicate, unlike Revit, which copies the detailing.
            var copia = (View)System.Activator.CreateInstance(GetType(), true);
            copia.ViewType = ViewType; copia.Scale = Scale; copia.GenLevel = GenLevel; copia.TipoId = TipoId; copia.DetailLevel = DetailLevel;
            copia.ViewTemplateId = ViewTemplateId; copia.CropBoxActive = CropBoxActive; copia.CropBoxVisible = CropBoxVisible;
            copia.Origin = Origin; copia.ViewDirection = ViewDirection; copia.UpDirection = UpDirection; copia.RightDirection = RightDirection;
            copia.CropBox = new BoundingBoxXYZ { Min = CropBox.Min, Max = CropBox.Max, Transform = CropBox.Transform };
            copia._primariaId = duplicateOption == ViewDuplicateOption.AsDependent ? Id : ElementId.InvalidElementId;
            int n = 1;
            string prefixo = duplicateOption == ViewDuplicateOption.AsDependent ? "Dependente de " + Name : Name + " Cópia";
            while (Document.Elementos.OfType<View>().Any(v => v.Name == prefixo + " " + n)) n++;
            copia.Name = prefixo + " " + n;
            return Document.Adicionar(copia).Id;
        }

        public ElementId GetPrimaryViewId() => _primariaId;
        public ICollection<ElementId> GetDependentViewIds() =>
            Document?.Elementos.OfType<View>().Where(v => v._primariaId == Id).Select(v => v.Id).ToList() ?? new List<ElementId>();
        public void UnhideElements(ICollection<ElementId> ids) { foreach (var id in ids) ElementosOcultos.Remove(id.Value); }
        // Parâmetros que um modelo de vista controla: no stand-in, todos os da vista, menos os marcados como não controlados.
        internal readonly HashSet<long> ParametrosNaoControlados = new HashSet<long>();
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => ParametrosNaoControlados.Select(i => new ElementId(i)).ToList();
        public ICollection<ElementId> GetTemplateParameterIds() =>
            ParametrosLista.Select(p => p.Id).Where(i => !ParametrosNaoControlados.Contains(i.Value)).ToList();
        public IList<ElementId> GetReferenceCallouts() =>
            Document?.Elementos.OfType<ChamadaReferencia>().Where(c => c.OwnerViewId == Id).Select(c => c.Id).ToList() ?? new List<ElementId>();
        public static ViewCropRegionShapeManager GetCropRegionShapeManagerForReferenceCallout(Document document, ElementId callout) =>
            (document.GetElement(callout) as ChamadaReferencia)?.Forma;
    }

    public partial class ViewPlan
    {
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            document._ExigirTransacao();
            var nivel = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Nível inexistente.");
            // The plan is always a FloorPlan named after the level, whatever the family type;
            // Revit takes the plan kind from the view family type and keeps names unique.
            return document.Adicionar(new ViewPlan { Name = nivel.Name, ViewType = ViewType.FloorPlan, GenLevel = nivel, TipoId = viewFamilyTypeId });
        }
    }

    public partial class ViewSection
    {
        /// <summary>A caixa define o corte: BasisX à direita, BasisY para cima, BasisZ para quem olha.</summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            document._ExigirTransacao();
            var t = sectionBox.Transform;
            // Every section made here gets the same name; Revit gives each new section a unique
            // name.
            return document.Adicionar(new ViewSection
            {
                Name = "Corte", ViewType = ViewType.Section, TipoId = viewFamilyTypeId, CropBox = sectionBox, CropBoxActive = true,
                Origin = t.Origin, RightDirection = t.BasisX, UpDirection = t.BasisY, ViewDirection = t.BasisZ
            });
        }

        /// <summary>Chamada retangular (entre os dois cantos) na vista-mãe, apontando a vista dada.</summary>
        public static void CreateReferenceCallout(Document document, ElementId parentViewId, ElementId viewIdToReference, XYZ point1, XYZ point2)
        {
            document._ExigirTransacao();
            var alvo = document.GetElement(viewIdToReference) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Vista referenciada inexistente.");
            document.Adicionar(new ChamadaReferencia
            {
                Name = alvo.Name, OwnerViewId = parentViewId, VistaReferenciadaId = viewIdToReference,
                Category = new Category(BuiltInCategory.OST_Viewers, "Vistas"),
                Caixa = new BoundingBoxXYZ { Min = new XYZ(System.Math.Min(point1.X, point2.X), System.Math.Min(point1.Y, point2.Y), 0),
                                             Max = new XYZ(System.Math.Max(point1.X, point2.X), System.Math.Max(point1.Y, point2.Y), 0) }
            });
        }
    }
}
