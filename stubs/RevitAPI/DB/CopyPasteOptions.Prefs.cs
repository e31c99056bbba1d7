// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Opções da cópia de elementos: o tratador de nomes de tipo repetidos.</summary>
    public partial class CopyPasteOptions
    {
        public IDuplicateTypeNamesHandler TratadorDeNomesRepetidos { get; private set; }
    }
}
