// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        /// <summary>A forma estavel do stand-in: o UniqueId do elemento (o resto, depois de ':', e ignorado na volta).</summary>
        public string ConvertToStableRepresentation(Document doc) => doc?.GetElement(ElementId)?.UniqueId ?? "";

        public static Reference ParseFromStableRepresentation(Document doc, string representation)
        {
            Element e = doc?.GetElement((representation ?? "").Split(':')[0]);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Referência estável inválida.");
            return _NoConector(new Reference(e), e, representation);
        }
    }
}
