// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum ACADVersion { Default, R2007, R2010, R2013, R2018 }
    public enum ExportUnit { Default, Inch, Foot, Millimeter, Centimeter, Meter }
    public enum ExportColorMode { IndexColors, TrueColor, TrueColorPerView }
    public enum SolidGeometry { Polymesh, ACIS }
    public enum PropOverrideMode { ByEntity, ByLayer, NewLayer }

    public partial class DWGExportOptions
    {
        private ExportLayerTable _camadas = new ExportLayerTable();
        public bool MergedViews { get; set; }
        public ACADVersion FileVersion { get; set; } = ACADVersion.R2018;
        public ExportUnit TargetUnit { get; set; }
        public ExportColorMode Colors { get; set; } = ExportColorMode.IndexColors;
        public PropOverrideMode PropOverrides { get; set; }
        public SolidGeometry ExportOfSolids { get; set; }
        public bool SharedCoords { get; set; }
        public bool HideScopeBox { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferenceViewTags { get; set; }

        /// <summary>Devolve uma cópia da tabela de camadas; as mudanças valem após SetExportLayerTable.</summary>
        public ExportLayerTable GetExportLayerTable() => _camadas.Copiar();
        public void SetExportLayerTable(ExportLayerTable tabela) { _camadas = tabela.Copiar(); }
    }
}
