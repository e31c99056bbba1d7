// Stand-in for the DWG library ACadSharp: the drawing header, units and extended data, with real
// state. Not the real library.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.Header
{
    public enum SpaceLineTypeScaling { Normal, Viewport }

    public class CadHeader
    {
        public ACadVersion Version { get; set; } = ACadVersion.AC1032;
        public UnitsType InsUnits { get; set; } = UnitsType.Millimeters;
        public XYZ PaperSpaceExtMin { get; set; }
        public XYZ PaperSpaceExtMax { get; set; }
        public XY PaperSpaceLimitsMin { get; set; }
        public XY PaperSpaceLimitsMax { get; set; }
        public XYZ PaperSpaceInsertionBase { get; set; }
        public SpaceLineTypeScaling PaperSpaceLineTypeScaling { get; set; }
        public bool LimitCheckingOn { get; set; }
    }
}

namespace ACadSharp.Types.Units
{
    /// <summary>
    /// Only these nine INSUNITS codes have names here; the library's enum, like the DXF INSUNITS
    /// header variable, also names 8 to 13 and 15 onward (microinches, mils, yards, angstroms and
    /// more).
    /// </summary>
    public enum UnitsType { Unitless, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, Decimeters = 14 }
}

namespace ACadSharp.XData
{
    /// <summary>One value of extended data, kept as text.</summary>
    public class ExtendedDataRecord
    {
        public string Value { get; set; }
    }

    public class ExtendedData
    {
        public List<ExtendedDataRecord> Records { get; } = new List<ExtendedDataRecord>();
        public ExtendedData(IEnumerable<ExtendedDataRecord> records) { Records.AddRange(records.Select(r => new ExtendedDataRecord { Value = r.Value })); }
    }

    /// <summary>Extended data of one object, by application name.</summary>
    public class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
    {
        readonly List<KeyValuePair<AppId, ExtendedData>> _lista = new List<KeyValuePair<AppId, ExtendedData>>();

        public bool ContainsKeyName(string name) { return _lista.Any(kv => kv.Key.Name == name); }
        public void Add(string name, ExtendedData data) { _lista.Add(new KeyValuePair<AppId, ExtendedData>(new AppId(name), data)); }
        public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() { return _lista.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
