// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FamilyInstanceReferenceType { CenterLeftRight, CenterFrontBack, CenterElevation, Left, Right, Front, Back, Top, Bottom, NotAReference, StrongReference, WeakReference }

    public partial class FamilyInstance
    {
        public Transform GetTransform() => GetTotalTransform();

        /// <summary>Os três planos centrais passam pelo ponto de inserção, normais às bases da instância; os demais não são modelados.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            Transform t = GetTransform();
            XYZ n = referenceType == FamilyInstanceReferenceType.CenterLeftRight ? t.BasisX
                  : referenceType == FamilyInstanceReferenceType.CenterFrontBack ? t.BasisY
                  : referenceType == FamilyInstanceReferenceType.CenterElevation ? t.BasisZ : null;
            var lista = new List<Reference>();
            if (n != null) lista.Add(new Reference(this) { Objeto = new PlanarFace(t.Origin, n) });
            return lista;
        }
    }
}
