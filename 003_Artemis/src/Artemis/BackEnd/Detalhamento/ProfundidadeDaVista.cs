using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    // Profundidade da vista para os motores de tags: na planta, so conta o que cruza a faixa de z
    // da vista (do fundo da profundidade ao topo).
    public static class ProfundidadeDaVista
    {
        // Chave tubo_profundidade_corte: corte/elevacao so contam o que fica entre o plano da vista e a profundidade.
        public static bool Ligada() { return CfgLeitura.LerBoolCfg("tubo_profundidade_corte", true); }

        // O sentido de fluxo da vista segue a mesma faixa (chave fluxo_profundidade_corte).
        public static bool FluxoLigado() { return Ligada() && CfgLeitura.LerBoolCfg("fluxo_profundidade_corte", true); }

        /// <summary>Faixa de profundidade de um corte/elevacao: o z local da caixa de corte (do fundo ao plano da vista).</summary>
        public sealed class Faixa
        {
            public Transform Inv;
            public double ZMin, ZMax;

            public string Texto()
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "faixa {0:0} a {1:0} mm", ZMin * 304.8, ZMax * 304.8);
            }
        }

        /// <summary>A faixa de um corte/elevacao (null e o motivo quando nao ha).</summary>
        public static Faixa Ler(View vista, out string motivo)
        {
            motivo = null;
            if (!(vista is ViewSection)) { motivo = "nao e corte/elevacao"; return null; }
            var cb = vista.CropBox;
            if (cb == null || cb.Min == null || cb.Max == null) { motivo = "sem caixa de corte"; return null; }
            if (cb.Max.Z - cb.Min.Z <= 1e-9) { motivo = "profundidade nula"; return null; }
            return new Faixa { Inv = (cb.Transform ?? Transform.Identity).Inverse, ZMin = cb.Min.Z, ZMax = cb.Max.Z };
        }

        public static bool PontoNaFaixa(XYZ p, Faixa f)
        {
            if (f == null || p == null) return true;
            double z = f.Inv.OfPoint(p).Z;
            return z >= f.ZMin - 1e-6 && z <= f.ZMax + 1e-6;
        }

        // O elemento toca a faixa quando o z local da sua caixa (8 cantos) cruza [ZMin, ZMax]; sem caixa: conta.
        public static bool Toca(Element el, Faixa f)
        {
            var bb = el?.get_BoundingBox(null);
            if (f == null || bb == null) return true;
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                double z = f.Inv.OfPoint(new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X,
                    (i & 2) == 0 ? bb.Min.Y : bb.Max.Y, (i & 4) == 0 ? bb.Min.Z : bb.Max.Z)).Z;
                lo = Math.Min(lo, z); hi = Math.Max(hi, z);
            }
            return hi >= f.ZMin - 1e-6 && lo <= f.ZMax + 1e-6;
        }

        // O motor (COLUNA, TUBO...) so nomeia quem pediu o filtro.
        public sealed class FiltroDoMotor
        {
            private readonly View _vista;
            private readonly double _zMin = double.NegativeInfinity, _zMax = double.PositiveInfinity;

            public FiltroDoMotor(View vista, string motor)
            {
                _vista = vista;
                _motor = motor;
                if (vista is ViewPlan vp && vp.GenLevel != null)
                {
                    var faixa = vp.GetViewRange();
                    // Each plane is measured from its own level (the top usually from the level
                    // above); an unlimited or unresolved plane leaves that side open.
                    var niveis = new FilteredElementCollector(vp.Document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
                    _zMin = AssentarVista.ZDoPlano(vp.Document, faixa, PlanViewPlane.ViewDepthPlane, vp.GenLevel, niveis) ?? double.NegativeInfinity;
                    _zMax = AssentarVista.ZDoPlano(vp.Document, faixa, PlanViewPlane.TopClipPlane, vp.GenLevel, niveis) ?? double.PositiveInfinity;
                    if (_zMax < _zMin) { double t = _zMin; _zMin = _zMax; _zMax = t; }
                }
            }

            public bool EhDaVista(View vista) { return vista != null && _vista != null && vista.Id == _vista.Id; }

            // O elemento cruza a faixa de z (sem caixa: conta).
            public bool Obstaculo(Element el)
            {
                var bb = el?.get_BoundingBox(_vista);
                _obstTotal++;
                bool dentro = bb == null || (bb.Max.Z >= _zMin && bb.Min.Z <= _zMax);
                if (!dentro) _obstFora++;
                return dentro;
            }

            private int _obstTotal, _obstFora;
            private readonly string _motor;

            public void LogObstaculos()
            {
                if (_obstFora > 0) BatchLog.Log("  [" + _motor + "] obstaculos fora da profundidade: " + _obstFora + " de " + _obstTotal);
            }

            public List<Element> Candidatos(IEnumerable<Element> elementos)
            {
                return elementos.Where(Obstaculo).ToList();
            }
        }
    }
}
