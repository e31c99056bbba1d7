// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Visibilidade por vista: categorias e elementos ocultos, e o que uma prancha mostra.</summary>
    public partial class View
    {
        private readonly HashSet<long> _categoriasOcultas = new HashSet<long>();
        internal readonly HashSet<long> ElementosOcultos = new HashSet<long>();
        public bool GetCategoryHidden(ElementId categoryId) => _categoriasOcultas.Contains(categoryId.Value);
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) _categoriasOcultas.Add(categoryId.Value); else _categoriasOcultas.Remove(categoryId.Value); }
        public void HideElements(ICollection<ElementId> ids) { foreach (var id in ids) ElementosOcultos.Add(id.Value); }
        public bool IsWorksetVisible(WorksetId id) => true;
    }

    public partial class ViewSheet
    {
        private IEnumerable<Viewport> _Viewports() => Document?.Elementos.OfType<Viewport>().Where(v => v.SheetId == Id) ?? Enumerable.Empty<Viewport>();
        public ISet<ElementId> GetAllViewports() => new HashSet<ElementId>(_Viewports().Select(v => v.Id));
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(_Viewports().Select(v => v.ViewId));
    }

    /// <summary>Uma vista posta numa prancha.</summary>
    public partial class Viewport : Element
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
        public bool IsTitleblockRevisionSchedule { get; set; }
    }

    /// <summary>Um DWG importado ou vinculado numa vista.</summary>
    public partial class ImportInstance : Element { }

    public partial class ProjectInfo : Element { }

    public partial class Document
    {
        public ProjectInfo ProjectInformation { get; set; }
    }

    public partial class Element
    {
        public bool CanBeHidden(View view) => true;
    }

    public partial class Category
    {
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
    }

    public partial class CategoryNameMap : List<Category>
    {
        public int Size => Count;
    }

    public partial class TransactionGroup
    {
    }
}
