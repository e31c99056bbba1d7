// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum DatumExtentType { Model, ViewSpecific }
    public enum DatumEnds { End0, End1 }

    public partial class Level
    {
        /// <summary>A linha do nível na vista: nenhuma na planta; no corte e na elevação, na cota do nível,
        /// ao longo da direita da vista, da largura do recorte (100 pés sem recorte ativo).</summary>
        public IList<Curve> GetCurvesInView(DatumExtentType extentType, View view)
        {
            if (view == null || Math.Abs(view.ViewDirection.Z) > 0.9) return new List<Curve>();
            XYZ dir = new XYZ(view.RightDirection.X, view.RightDirection.Y, 0).Normalize();
            double meia = view.CropBoxActive && view.CropBox != null ? (view.CropBox.Max.X - view.CropBox.Min.X) / 2 : 50;
            XYZ centro = new XYZ(view.Origin.X, view.Origin.Y, Elevation);
            return new List<Curve> { Line.CreateBound(centro - dir * meia, centro + dir * meia) };
        }

        /// <summary>A bolinha do nível fica na ponta 1 (a da direita), como o Revit cria.</summary>
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => datumEnd == DatumEnds.End1;
    }
}
