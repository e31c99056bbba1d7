// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public partial class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public partial class PushButton : RibbonItem
    {
        public string ClassName { get; internal set; }
        public string AssemblyName { get; internal set; }
    }

    public abstract partial class RibbonItemData
    {
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        internal abstract RibbonItem Criar();
    }

    public partial class PushButtonData : RibbonItemData
    {
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }
        /// <summary>
        /// Only the name, text, tooltip, class and assembly are copied; the images, long
        /// description and AvailabilityClassName are dropped, whereas Revit's button keeps them.
        /// </summary>
        internal override RibbonItem Criar() =>
            new PushButton { Name = Name, ItemText = Text, ToolTip = ToolTip, ClassName = ClassName, AssemblyName = AssemblyName };
    }
}
