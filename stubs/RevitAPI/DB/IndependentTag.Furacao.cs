// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Etiqueta de um elemento numa vista.</summary>
    public partial class IndependentTag
    {
        public Reference Referencia { get; private set; }
        public ElementId TaggedLocalElementId => Referencia?.ElementId ?? ElementId.InvalidElementId;

        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            document._ExigirTransacao();
            var alvo = document.GetElement(referenceToTag.ElementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Referência sem elemento.");
            return document.Adicionar(new IndependentTag
            {
                OwnerViewId = ownerDBViewId, Referencia = referenceToTag, HasLeader = addLeader, TagOrientation = tagOrientation, TagHeadPosition = pnt,
                Category = Category.GetCategory(document, alvo.Category?.BuiltInCategory == BuiltInCategory.OST_PipeCurves ? BuiltInCategory.OST_PipeTags : BuiltInCategory.OST_DuctTags)
            });
        }
    }
}
