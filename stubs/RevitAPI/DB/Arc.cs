// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Arco de círculo: centro, raio, eixos do plano e ângulos inicial e final.</summary>
    public partial class Arc : Curve
    {
        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get; private set; }
        private double _a0, _a1;

        private XYZ _Em(double a) => Center + XDirection * (Radius * Math.Cos(a)) + YDirection * (Radius * Math.Sin(a));

        public static Arc Create(XYZ centro, double raio, double anguloInicial, double anguloFinal, XYZ eixoX, XYZ eixoY)
            => new Arc { Center = centro, Radius = raio, _a0 = anguloInicial, _a1 = anguloFinal, XDirection = eixoX.Normalize(), YDirection = eixoY.Normalize(), IsBound = anguloFinal - anguloInicial < 2 * Math.PI - 1e-9 };

        /// <summary>O arco pelas duas pontas e um ponto no meio (no plano XY).</summary>
        public static Arc Create(XYZ ponta0, XYZ ponta1, XYZ pontoNoArco)
        {
            double ax = ponta0.X, ay = ponta0.Y, bx = ponta1.X, by = ponta1.Y, cx = pontoNoArco.X, cy = pontoNoArco.Y;
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(d) < 1e-12) throw new Autodesk.Revit.Exceptions.ArgumentException("Pontos alinhados.");
            double ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
            double uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
            var c = new XYZ(ux, uy, ponta0.Z);
            double a0 = Math.Atan2(ay - uy, ax - ux), a1 = Math.Atan2(by - uy, bx - ux), am = Math.Atan2(cy - uy, cx - ux);
            // sentido anti-horário de a0 a a1 passando pelo ponto do meio; senão troca as pontas
            Func<double, double> n = a => (a % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
            if (n(am - a0) > n(a1 - a0)) { var t = a0; a0 = a1; a1 = t; }
            return Create(c, ponta0.DistanceTo(c), a0, a0 + n(a1 - a0), XYZ.BasisX, XYZ.BasisY);
        }

        public override XYZ GetEndPoint(int index) => _Em(index == 0 ? _a0 : _a1);
        public override double Length => Radius * (_a1 - _a0);

        public override Curve CreateTransformed(Transform t)
            => new Arc { Center = t.OfPoint(Center), Radius = Radius, _a0 = _a0, _a1 = _a1, XDirection = t.OfVector(XDirection), YDirection = t.OfVector(YDirection), IsBound = IsBound };

        public override IList<XYZ> Tessellate()
        {
            var pts = new List<XYZ>();
            int n = Math.Max(2, (int)Math.Ceiling((_a1 - _a0) / (Math.PI / 16)));
            for (int i = 0; i <= n; i++) pts.Add(_Em(_a0 + (_a1 - _a0) * i / n));
            return pts;
        }
    }
}
