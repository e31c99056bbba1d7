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
        // O motor (COLUNA, TUBO...) so nomeia quem pediu o filtro.
        public sealed class FiltroDoMotor
        {
            private readonly View _vista;
            private readonly double _zMin = double.NegativeInfinity, _zMax = double.PositiveInfinity;

            public FiltroDoMotor(View vista, string motor)
            {
                _vista = vista;
                if (vista is ViewPlan vp && vp.GenLevel != null)
                {
                    var faixa = vp.GetViewRange();
                    _zMin = vp.GenLevel.Elevation + faixa.GetOffset(PlanViewPlane.ViewDepthPlane);
                    _zMax = vp.GenLevel.Elevation + faixa.GetOffset(PlanViewPlane.TopClipPlane);
                    if (_zMax < _zMin) { double t = _zMin; _zMin = _zMax; _zMax = t; }
                }
            }

            public bool EhDaVista(View vista) { return vista != null && _vista != null && vista.Id == _vista.Id; }

            // O elemento cruza a faixa de z (sem caixa: conta).
            public bool Obstaculo(Element el)
            {
                var bb = el?.get_BoundingBox(_vista);
                return bb == null || (bb.Max.Z >= _zMin && bb.Min.Z <= _zMax);
            }

            public List<Element> Candidatos(IEnumerable<Element> elementos)
            {
                return elementos.Where(Obstaculo).ToList();
            }
        }
    }
}
