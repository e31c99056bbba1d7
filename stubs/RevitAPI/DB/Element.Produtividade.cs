// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public ElementId ChangeTypeId(ElementId typeId)
        {
            TipoId = typeId;
            if (this is FamilyInstance fi) fi.Symbol = Document?.GetElement(typeId) as FamilySymbol;
            return typeId;
        }
    }
}
