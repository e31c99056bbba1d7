// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _itens = new List<RibbonItem>();
        public string Name { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public RibbonPanel(string name) { Name = name; Title = name; }

        public RibbonItem AddItem(RibbonItemData data)
        {
            if (_itens.Any(i => i.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("Item já existe: " + data.Name);
            var item = data.Criar();
            _itens.Add(item);
            return item;
        }

        /// <summary>
        /// Each item is added on its own with no stacking kept, whereas Revit groups them into one
        /// stacked slot.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b) => new List<RibbonItem> { AddItem(a), AddItem(b) };
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b, RibbonItemData c) => new List<RibbonItem> { AddItem(a), AddItem(b), AddItem(c) };
        public void AddSeparator() { }
        public IList<RibbonItem> GetItems() => _itens.ToList();
    }
}
