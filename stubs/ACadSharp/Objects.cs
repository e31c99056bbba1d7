// Stand-in for the DWG library ACadSharp: layouts with their plot settings, image definitions and
// the layout collection, with real state. Not the real library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects
{
    /// <summary>
    /// Only the flags worth 1 to 16 have names here. The DXF plot settings flag (group 70), which
    /// the library's enum follows, also has bits such as 32 for plot styles, 128 for printing
    /// lineweights and 1024 for model type.
    /// </summary>
    [Flags]
    public enum PlotFlags { None = 0, PlotViewportBorders = 1, ShowPlotStyles = 2, PlotCentered = 4, PlotHidden = 8, UseStandardScale = 16 }
    public enum PlotPaperUnits { PlotInInches, PlotInMillimeters, PlotInPixels }
    public enum PlotRotation { NoRotation, Degrees90, Degrees180, Degrees270 }
    public enum PlotType { LastScreenDisplay, Extents, Limits, View, Window, Layout }
    public enum ScaledType { ScaleToFit, OneToOne }
    [Flags]
    public enum LayoutFlags { None = 0, PaperSpaceLinetypeScaling = 1, NonTileModelSpace = 2, LimitsChecking = 4 }

    public struct PaperMargin
    {
        public double Left { get; }
        public double Bottom { get; }
        public double Right { get; }
        public double Top { get; }
        public PaperMargin(double left, double bottom, double right, double top) { Left = left; Bottom = bottom; Right = right; Top = top; }
    }

    public class PlotSettings : CadObject
    {
        public override string ObjectName => "PLOTSETTINGS";
        public string PageName { get; set; } = "";
        public string SystemPrinterName { get; set; } = "";
        public string PaperSize { get; set; } = "";
        public double PaperWidth { get; set; }
        public double PaperHeight { get; set; }
        public PaperMargin UnprintableMargin { get; set; }
        public double PlotOriginX { get; set; }
        public double PlotOriginY { get; set; }
        public double WindowLowerLeftX { get; set; }
        public double WindowLowerLeftY { get; set; }
        public double WindowUpperLeftX { get; set; }
        public double WindowUpperLeftY { get; set; }
        public double NumeratorScale { get; set; } = 1;
        public double DenominatorScale { get; set; } = 1;
        public PlotFlags Flags { get; set; }
        public PlotPaperUnits PaperUnits { get; set; } = PlotPaperUnits.PlotInMillimeters;
        public PlotRotation PaperRotation { get; set; }
        public PlotType PlotType { get; set; } = PlotType.Layout;
        public string StyleSheet { get; set; } = "";
        public ScaledType ScaledFit { get; set; }
        public double StandardScale { get; set; } = 1;
        public int ShadePlotMode { get; set; }
        public int ShadePlotResolutionMode { get; set; }
        public short ShadePlotDPI { get; set; } = 300;
        public XY PaperImageOrigin { get; set; }
        public string PlotViewName { get; set; } = "";
    }

    /// <summary>A sheet (or the model): its name, its block and its page.</summary>
    public class Layout : PlotSettings
    {
        public override string ObjectName => "LAYOUT";
        public string Name { get; set; }
        public BlockRecord AssociatedBlock { get; internal set; }
        public int TabOrder { get; set; }
        public XYZ MinExtents { get; set; }
        public XYZ MaxExtents { get; set; }
        public XY MinLimits { get; set; }
        public XY MaxLimits { get; set; }
        public XYZ InsertionBasePoint { get; set; }
        public double Elevation { get; set; }
        public XYZ Origin { get; set; }
        public XYZ XAxis { get; set; } = new XYZ(1, 0, 0);
        public XYZ YAxis { get; set; } = new XYZ(0, 1, 0);
        public LayoutFlags LayoutFlags { get; set; }

        internal Layout() { }

        /// <summary>A new layout with its own block, which holds the paper viewport (Id 1).</summary>
        public Layout(string name, string blockName)
        {
            Name = name;
            AssociatedBlock = new BlockRecord(blockName) { Layout = this };
            AssociatedBlock.Entities.Add(new Viewport { Id = 1, Width = 420, Height = 297, ViewHeight = 297, Center = new XYZ(210, 148.5, 0), ViewCenter = new XY(210, 148.5) });
        }
    }

    public class ImageDefinition : CadObject
    {
        public override string ObjectName => "IMAGEDEF";
        /// <summary>
        /// Only the file name is kept. The library's image definition also carries the image size
        /// in pixels, its default size and its resolution unit.
        /// </summary>
        public string FileName { get; set; }
    }
}

namespace ACadSharp.Objects.Collections
{
    using ACadSharp.Objects;

    public class LayoutCollection : IEnumerable<Layout>
    {
        readonly CadDocument _doc;
        readonly List<Layout> _lista = new List<Layout>();

        internal LayoutCollection(CadDocument doc) { _doc = doc; }

        /// <summary>Adds the layout and, when the document lacks it, its block.</summary>
        public void Add(Layout l)
        {
            if (_lista.Any(x => string.Equals(x.Name, l.Name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("layout '" + l.Name + "' already in the document");
            _doc.Adotar(l);
            _lista.Add(l);
            if (l.AssociatedBlock != null && !_doc.BlockRecords.Contains(l.AssociatedBlock.Name)) _doc.BlockRecords.Add(l.AssociatedBlock);
        }

        public bool Remove(string name, out Layout layout)
        {
            layout = _lista.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return layout != null && _lista.Remove(layout);
        }

        public IEnumerator<Layout> GetEnumerator() { return _lista.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
