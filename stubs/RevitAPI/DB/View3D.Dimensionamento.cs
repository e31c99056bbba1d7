// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class View3D
    {
        private BoundingBoxXYZ _caixaDeCorte = new BoundingBoxXYZ();
        public bool IsSectionBoxActive { get; set; }
        public void SetSectionBox(BoundingBoxXYZ caixa) { _caixaDeCorte = caixa; }
        public BoundingBoxXYZ GetSectionBox() => _caixaDeCorte;

        /// <summary>Cria uma vista 3D isométrica no documento (dentro de uma transação).</summary>
        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId)
        {
            if (!doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
            if (!(doc.GetElement(viewFamilyTypeId) is ViewFamilyType tipo) || tipo.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tipo de vista 3D invalido.");
            return doc.Adicionar(new View3D { ViewType = ViewType.ThreeD, TipoId = viewFamilyTypeId, Name = "{3D}", ViewDirection = new XYZ(-1, 1, -1).Normalize() });
        }
    }
}
