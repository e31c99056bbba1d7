// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class View
    {
        /// <summary>Os que toda vista do Revit tem: a escala, lida da Scale atual, e o título na folha, texto editável guardado na vista.</summary>
        protected override Parameter _ParametroDoRevit(BuiltInParameter bip)
        {
            if (bip == BuiltInParameter.VIEW_DESCRIPTION) return DefinirParametro("Título na folha", StorageType.String, bip);
            if (bip != BuiltInParameter.VIEW_SCALE) return null;
            var escala = new Parameter(this, "Escala", StorageType.Integer, bip);
            escala.Set(Scale);
            return escala;
        }
    }
}
