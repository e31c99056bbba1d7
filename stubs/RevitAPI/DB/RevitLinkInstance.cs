// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Vínculo: o documento vinculado é outro Document em memória.</summary>
    public partial class RevitLinkInstance : Element
    {
        public Document DocumentoVinculado { get; set; }
        public Transform Transformacao { get; set; } = Transform.Identity;
        public Document GetLinkDocument() => DocumentoVinculado;
        public Transform GetTotalTransform() => Transformacao;
    }
}
