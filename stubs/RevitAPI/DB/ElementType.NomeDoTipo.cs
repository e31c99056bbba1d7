// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ElementType
    {
        /// <summary>Como no Revit, todo tipo responde pelo seu nome atual (renomeado ou duplicado também); só leitura, renomeia-se pelo Name.</summary>
        protected override Parameter _ParametroDoRevit(BuiltInParameter bip)
        {
            if (bip != BuiltInParameter.SYMBOL_NAME_PARAM && bip != BuiltInParameter.ALL_MODEL_TYPE_NAME) return base._ParametroDoRevit(bip);
            var p = new Parameter(this, "Nome do tipo", StorageType.String, bip);
            p.Set(Name); p.IsReadOnly = true;
            return p;
        }
    }
}
