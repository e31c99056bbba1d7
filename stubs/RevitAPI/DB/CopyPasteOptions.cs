// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class CopyPasteOptions
    {
        private IDuplicateTypeNamesHandler _handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { _handler = handler; }
        public IDuplicateTypeNamesHandler GetDuplicateTypeNamesHandler() => _handler;
    /// <summary>Opções da cópia de elementos: o tratador de nomes de tipo repetidos.</summary>
    public partial class CopyPasteOptions
    {
        public IDuplicateTypeNamesHandler TratadorDeNomesRepetidos { get; private set; }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { TratadorDeNomesRepetidos = handler; }
    }
}
