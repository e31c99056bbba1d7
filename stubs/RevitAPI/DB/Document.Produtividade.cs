// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {

        /// <summary>Grava em PathName uma listagem simples dos elementos (formato do stand-in, não .rvt).</summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(PathName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento nunca foi salvo.");
            System.IO.File.WriteAllLines(PathName, System.Linq.Enumerable.Select(Elementos, e => e.Id + "\t" + e.GetType().Name + "\t" + e.Name));
            IsModified = false;
        }
    }
}
