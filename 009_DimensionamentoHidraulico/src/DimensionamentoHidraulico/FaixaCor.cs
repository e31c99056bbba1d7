/*
 * Plain mutable holder pairing a Min–Max pair with a Revit Color, a label string and an integer
 * count; it has no logic of its own.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace DimensionamentoHidraulico
{
    public class FaixaCor
    {
        public double Min;
        public double Max;
        public Color Cor;
        public string Rotulo;
        public int Quantidade;
    }
}
