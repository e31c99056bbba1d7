// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Eixo na LocationCurve, largura e altura nos parâmetros, nome do tipo.</summary>
    public partial class MEPCurve
    {
        public override string Name { get => Document?.GetElement(TipoId)?.Name ?? base.Name; set => base.Name = value; }
        public double Width => get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() ?? 0;
        public double Height => get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.AsDouble() ?? 0;

        /// <summary>Caixa do eixo engrossada pela seção (largura na horizontal, altura na vertical).</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (Caixa != null || !(Location is LocationCurve lc) || lc.Curve == null) return Caixa;
            XYZ p0 = lc.Curve.GetEndPoint(0), p1 = lc.Curve.GetEndPoint(1), d = (p1 - p0).Normalize();
            XYZ lado = Math.Abs(d.Z) > 0.99 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(d).Normalize();
            XYZ cima = d.CrossProduct(lado).Normalize();
            double w = Width > 0 ? Width : Diameter, h = Height > 0 ? Height : Diameter;
            Func<int, double> folga = i => Math.Abs(lado[i]) * w / 2.0 + Math.Abs(cima[i]) * h / 2.0;
            XYZ f = new XYZ(folga(0), folga(1), folga(2));
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y), Math.Min(p0.Z, p1.Z)) - f,
                Max = new XYZ(Math.Max(p0.X, p1.X), Math.Max(p0.Y, p1.Y), Math.Max(p0.Z, p1.Z)) + f
            };
        }

        /// <summary>Cria o trecho no documento (dentro de transação), com tipo, sistema, nível e eixo.</summary>
        protected static T Criar<T>(Document doc, ElementId sistemaId, ElementId tipoId, ElementId nivelId, XYZ p0, XYZ p1, BuiltInCategory bic, BuiltInParameter sistemaParam) where T : MEPCurve, new()
        {
            doc._ExigirTransacao();
            var c = new T { TipoId = tipoId, LevelId = nivelId, Category = Category.GetCategory(doc, bic), Location = new LocationCurve { Curve = Line.CreateBound(p0, p1) } };
            c.DefinirParametro("Sistema", StorageType.ElementId, sistemaParam).Set(sistemaId);
            return doc.Adicionar(c);
        }
    }
}
