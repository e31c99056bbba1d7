// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public abstract partial class Binding { }

    /// <summary>Ligação de um parâmetro às categorias do documento.</summary>
    public abstract partial class ElementBinding : Binding
    {
        public CategorySet Categories { get; set; } = new CategorySet();
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding() { }
        public InstanceBinding(CategorySet cats) { Categories = cats; }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding() { }
        public TypeBinding(CategorySet cats) { Categories = cats; }
    }
}
