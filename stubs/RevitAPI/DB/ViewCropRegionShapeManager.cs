// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Forma de recorte de uma vista ou chamada: guarda o contorno dado e o devolve.</summary>
    public partial class ViewCropRegionShapeManager
    {
        private CurveLoop _forma;
        public bool CanHaveShape => true;
        public void SetCropShape(CurveLoop boundary) { _forma = boundary; }
        public IList<CurveLoop> GetCropShape() => _forma != null ? new List<CurveLoop> { _forma } : new List<CurveLoop>();
    }

    /// <summary>Chamada de referência: elemento da vista-mãe que aponta outra vista, com sua forma de recorte.</summary>
    public partial class ChamadaReferencia : Element
    {
        public ElementId VistaReferenciadaId { get; internal set; } = ElementId.InvalidElementId;
        internal readonly ViewCropRegionShapeManager Forma = new ViewCropRegionShapeManager();
    }
}
