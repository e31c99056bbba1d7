// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class View3D
    {
        private BoundingBoxXYZ _caixaCorte;
        private bool _caixaAtiva;
        public bool IsSectionBoxActive { get => _caixaAtiva && _caixaCorte != null; set => _caixaAtiva = value; }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document._ExigirTransacao();
            return document.Adicionar(new View3D { Name = "{3D}", ViewType = ViewType.ThreeD, TipoId = viewFamilyTypeId });
        }
        public void SetSectionBox(BoundingBoxXYZ boundingBox) { _caixaCorte = boundingBox; _caixaAtiva = true; }
        public BoundingBoxXYZ GetSectionBox() => _caixaCorte;
    }
}
