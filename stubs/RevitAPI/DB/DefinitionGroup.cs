// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class DefinitionGroup
    {
        public string Id { get; }
        public string Name { get; }
        public Definitions Definitions { get; }
        public DefinitionGroup(DefinitionFile arquivo, string id, string nome) { Id = id; Name = nome; Definitions = new Definitions(arquivo, this); }
    }
}
