// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public partial class RevitCommandId
    {
        public string Name { get; }
        private RevitCommandId(string nome) { Name = nome; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand c) => new RevitCommandId("ID_" + c);
        public static RevitCommandId LookupCommandId(string nome) => string.IsNullOrEmpty(nome) ? null : new RevitCommandId(nome);
    }
}
