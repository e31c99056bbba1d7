// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class Dimension
    {
        public bool IsTextPositionAdjustable() => true;

        /// <summary>
        /// Mede a cota ao regenerar: a posição de cada referência ao longo da linha; com duas, o valor
        /// fica na própria cota, com mais, um trecho por par vizinho. Referência sem ponto: nada medido.
        /// </summary>
        internal void _Medir()
        {
            if (!(Curve is Line ln) || References == null) return;
            XYZ dir = ln.Direction, o = ln.Origin;
            var pos = new List<double>();
            Segments.Clear(); Value = null;
            foreach (Reference r in References)
            {
                XYZ p = r._Ponto(Document);
                if (p == null) return;
                pos.Add((p - o).DotProduct(dir));
            }
            pos.Sort();
            for (int i = 0; i + 1 < pos.Count; i++)
            {
                XYZ meio = o + dir * ((pos[i] + pos[i + 1]) / 2);
                var s = new DimensionSegment { Value = pos[i + 1] - pos[i], Origin = meio, TextPosition = meio };
                s.ValueString = (s.Value.Value * 30.48).ToString("0.#", CultureInfo.InvariantCulture);
                Segments.Add(s);
            }
            if (Segments.Count != 1) return;
            Value = Segments[0].Value; Origin = Segments[0].Origin; TextPosition ??= Origin; ValueString = Segments[0].ValueString;
            Segments.Clear();
        }
    }
}
