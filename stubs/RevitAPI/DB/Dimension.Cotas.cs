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
        /// fica na própria cota, com mais, um trecho por par vizinho (o texto já posto fica onde está).
        /// Referência sem ponto: nada medido.
        /// </summary>
        internal void _Medir()
        {
            if (!(Curve is Line ln) || References == null) return;
            XYZ dir = ln.Direction, o = ln.Origin;
            var pos = new List<double>();
            foreach (Reference r in References)
            {
                XYZ p = r._Ponto(Document);
                if (p == null) { Segments.Clear(); Value = null; return; }
                pos.Add((p - o).DotProduct(dir));
            }
            pos.Sort();
            if (pos.Count == 2)
            {
                Value = pos[1] - pos[0]; Origin = o + dir * ((pos[0] + pos[1]) / 2); TextPosition ??= Origin;
                ValueString = (Value.Value * 30.48).ToString("0.#", CultureInfo.InvariantCulture);
                return;
            }
            Value = null;
            if (Segments.Count != pos.Count - 1) { Segments.Clear(); for (int i = 0; i + 1 < pos.Count; i++) Segments.Add(new DimensionSegment()); }
            for (int i = 0; i + 1 < pos.Count; i++)
            {
                DimensionSegment s = Segments[i];
                s.Value = pos[i + 1] - pos[i]; s.Origin = o + dir * ((pos[i] + pos[i + 1]) / 2); s.TextPosition ??= s.Origin;
                s.ValueString = (s.Value.Value * 30.48).ToString("0.#", CultureInfo.InvariantCulture);
            }
        }
    }
}
