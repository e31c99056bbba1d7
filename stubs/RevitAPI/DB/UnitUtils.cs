// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Conversão entre unidades e as unidades internas (pé, pé/s, pé³/s, kg/(pé·s²)): o valor interno
    /// é o valor na unidade vezes o fator.
    /// </summary>
    public static partial class UnitUtils
    {
        private const double PE = 0.3048;
        private static readonly Dictionary<ForgeTypeId, double> _fatores = new Dictionary<ForgeTypeId, double>
        {
            [UnitTypeId.Meters] = 1 / PE,
            [UnitTypeId.MetersPerSecond] = 1 / PE,
            [UnitTypeId.LitersPerSecond] = 0.001 / (PE * PE * PE),
            [UnitTypeId.Kilopascals] = 1000 * PE,
            [UnitTypeId.Millimeters] = 0.001 / PE,
        };

        private static double _Fator(ForgeTypeId unidade) =>
            _fatores.TryGetValue(unidade, out double f) ? f : throw new ArgumentException("Unidade sem conversao: " + unidade);

        public static double ConvertToInternalUnits(double valor, ForgeTypeId unidade) => valor * _Fator(unidade);
        public static double ConvertFromInternalUnits(double valor, ForgeTypeId unidade) => valor / _Fator(unidade);
    }
}
