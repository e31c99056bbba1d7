// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        /// <summary>Posição e giro da instância: origem no ponto de inserção, girada em Z pela rotação dele.</summary>
        public Transform GetTotalTransform()
        {
            var lp = Location as LocationPoint;
            var t = lp != null ? Transform.CreateRotation(XYZ.BasisZ, lp.Rotation) : Transform.Identity;
            t.Origin = lp != null ? lp.Point : XYZ.Zero;
            return t;
        }
    }
}
