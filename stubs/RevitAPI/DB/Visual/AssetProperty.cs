// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public partial class AssetProperty
    {
        public string Name { get; set; }
        /// <summary>Assets ligados à propriedade (ex.: o bitmap de uma cor difusa).</summary>
        public List<Asset> Conectados { get; } = new List<Asset>();
        public Asset GetSingleConnectedAsset() => Conectados.FirstOrDefault();
    }
}
