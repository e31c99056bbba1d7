// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ImagePlacementOptions
    {
        public XYZ Location { get; set; }
        public BoxPlacement PlacementPoint { get; set; }
        public ImagePlacementOptions(XYZ location, BoxPlacement placement) { Location = location; PlacementPoint = placement; }
    }

    /// <summary>Imagem numa vista: o centro e o tamanho (pés); a caixa acompanha.</summary>
    public partial class ImageInstance : Element
    {
        private XYZ _centro = XYZ.Zero;
        private double _w = 0.1, _h = 0.1;
        public bool LockProportions { get; set; } = true;
        public double Width { get => _w; set { if (LockProportions && _w > 0) _h = _h * value / _w; _w = value; _Caixa(); } }
        public double Height { get => _h; set { if (LockProportions && _h > 0) _w = _w * value / _h; _h = value; _Caixa(); } }

        public static ImageInstance Create(Document doc, View view, ElementId typeId, ImagePlacementOptions options)
        {
            if (!doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
            var im = new ImageInstance { TipoId = typeId, OwnerViewId = view.Id, Name = doc.GetElement(typeId)?.Name ?? "", Category = Category.GetCategory(doc, BuiltInCategory.OST_RasterImages) };
            im.SetLocation(options.Location, options.PlacementPoint);
            return doc.Adicionar(im);
        }

        private XYZ _Canto(BoxPlacement p) =>
            p == BoxPlacement.Center ? XYZ.Zero : new XYZ(p == BoxPlacement.TopLeft || p == BoxPlacement.BottomLeft ? -_w / 2 : _w / 2, p == BoxPlacement.TopLeft || p == BoxPlacement.TopRight ? _h / 2 : -_h / 2, 0);
        public XYZ GetLocation(BoxPlacement p) => _centro + _Canto(p);
        public void SetLocation(XYZ ponto, BoxPlacement p) { _centro = ponto - _Canto(p); _Caixa(); }
        internal override void Mover(XYZ d) { _centro = _centro + d; _Caixa(); }
        private void _Caixa() { Caixa = new BoundingBoxXYZ { Min = _centro - new XYZ(_w / 2, _h / 2, 0), Max = _centro + new XYZ(_w / 2, _h / 2, 0) }; }
    }
}
