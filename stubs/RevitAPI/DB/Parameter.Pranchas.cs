// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class Parameter
    {
        /// <summary>Grava o valor escrito como o usuário o digita (número no formato invariante).</summary>
        public bool SetValueString(string texto)
        {
            if (IsReadOnly) return false;
            switch (StorageType)
            {
                case StorageType.String: return Set(texto);
                case StorageType.Integer: return int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && Set(i);
                case StorageType.Double: return double.TryParse((texto ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && Set(d);
                default: return false;
            }
        }
    }
}
