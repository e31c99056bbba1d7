// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        public bool CanBePrinted { get; set; } = true;
        public bool IsCallout { get; set; }
        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId CalloutParentId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Os parâmetros que o modelo de vista lista e os que ele deixa livres.</summary>
        public List<ElementId> ParametrosDoModelo { get; } = new List<ElementId>();
        public List<ElementId> ParametrosLivresDoModelo { get; } = new List<ElementId>();

        public ElementId GetPrimaryViewId() => PrimaryViewId;
        public ElementId GetCalloutParentId() => CalloutParentId;
        public ICollection<ElementId> GetTemplateParameterIds() => ParametrosDoModelo;
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => ParametrosLivresDoModelo;

        /// <summary>O contorno no papel (pés): o recorte dividido pela escala, centrado na origem.</summary>
        public virtual BoundingBoxUV Outline
        {
            get
            {
                double w = (CropBox.Max.X - CropBox.Min.X) / System.Math.Max(1, Scale), h = (CropBox.Max.Y - CropBox.Min.Y) / System.Math.Max(1, Scale);
                return new BoundingBoxUV(-w / 2, -h / 2, w / 2, h / 2);
            }
        }
    }
}
