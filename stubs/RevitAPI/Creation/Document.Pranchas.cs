// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            _doc._ExigirTransacao();
            var dc = new DetailCurve { OwnerViewId = view.Id, Category = Category.GetCategory(_doc, BuiltInCategory.OST_Lines) };
            dc.SetGeometryCurve(geometryCurve, false);
            return _doc.Adicionar(dc);
        }

        /// <summary>Instância da família numa vista (o carimbo na folha, um componente de detalhe).</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView)
        {
            var fi = NewFamilyInstance(location, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            fi.OwnerViewId = specView.Id;
            return fi;
        }
    }
}
