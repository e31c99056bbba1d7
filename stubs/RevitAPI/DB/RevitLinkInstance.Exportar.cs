// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class RevitLinkInstance
    {
        public static RevitLinkInstance Create(Document doc, ElementId revitLinkTypeId)
        {
            var tipo = doc.GetElement(revitLinkTypeId);
            return doc.Adicionar(new RevitLinkInstance { Name = tipo?.Name ?? "", TipoId = revitLinkTypeId });
        }
    }
}
