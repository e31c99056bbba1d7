// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>A parte MEP de uma instância de família: seus conectores.</summary>
    public partial class MEPModel
    {
        public ConnectorManager ConnectorManager { get; set; }
        public MEPModel() { }
        public MEPModel(Element dono) { ConnectorManager = new ConnectorManager(dono); }
    }
}
