// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>Abre o arquivo (listagem do stand-in) e o torna o documento ativo.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
            return ActiveUIDocument;
        }

        /// <summary>Sem mouse no stand-in, o arraste não chega a soltar nada.</summary>
        public static void DoDragDrop(object dropData, IDropHandler handler) { }
    }
}
