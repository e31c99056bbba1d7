// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ElementType : Element
    {
        public string FamilyName { get; set; } = "";
    }

    public partial class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public bool IsActive { get; private set; }
        public void Activate() { IsActive = true; }
        /// <summary>Numa família de tag, o parâmetro do elemento marcado que o rótulo mostra.</summary>
        public string Rotulo { get; set; }
    }

    public partial class Family : Element
    {
        public Category FamilyCategory { get; set; }
    }

    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public Element Host { get; set; }
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; set; } = XYZ.BasisX;
    }
}
