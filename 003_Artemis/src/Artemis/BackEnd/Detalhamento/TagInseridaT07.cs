/*
 * Holds one placed tag together with its reference, measured text box, numeric id and reference
 * point.
 */
#nullable enable
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    internal sealed class TagInseridaT07
    {
        public IndependentTag Tag;
        public Reference      Ref;
        public CaixaTextoTag  Cx;
        public long           Id;
        public XYZ            RefPt;
    }
}
#pragma warning restore CS1591
