// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum ModelUpdatesStatus { CurrentWithCentral, UpdatedInCentral, DeletedInCentral, NotYetInCentral }

    /// <summary>Projeto não compartilhado: ninguém empresta, nada está desatualizado.</summary>
    public static partial class WorksharingUtils
    {
        /// <summary>
        /// Always gives NotOwned and an empty owner, ignoring the Emprestimo that the two-argument
        /// overload reads; Revit reports the element's real status and owner.
        /// </summary>
        public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id, out string owner) { owner = ""; return CheckoutStatus.NotOwned; }
        public static ModelUpdatesStatus GetModelUpdatesStatus(Document doc, ElementId id) => ModelUpdatesStatus.CurrentWithCentral;
    }

    public partial class Workset
    {
        public string Name { get; set; } = "";
        public string Owner { get; set; } = "";
        public bool IsEditable { get; set; } = true;
    }

    public partial class WorksetId
    {
        public int IntegerValue { get; }
        public WorksetId(int v) { IntegerValue = v; }
    }

    public partial class WorksetTable
    {
        private readonly System.Collections.Generic.Dictionary<int, Workset> _ws = new System.Collections.Generic.Dictionary<int, Workset>();
        public Workset GetWorkset(WorksetId id) => id != null && _ws.TryGetValue(id.IntegerValue, out var w) ? w : null;
    }

    public partial class Document
    {
        private readonly WorksetTable _worksets = new WorksetTable();
        public WorksetTable GetWorksetTable() => _worksets;
    }

    public partial class Element
    {
        public WorksetId WorksetId { get; set; } = new WorksetId(0);
    }
}
