// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    /// <summary>Conjunto nomeado de propriedades de aparência.</summary>
    public partial class Asset : AssetProperty
    {
        public List<AssetProperty> Propriedades { get; } = new List<AssetProperty>();
        public AssetProperty FindByName(string name) => Propriedades.FirstOrDefault(p => p.Name == name);
    }
}
