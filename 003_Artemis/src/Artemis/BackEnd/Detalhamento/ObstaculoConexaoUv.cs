using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Obstáculo de uma conexão (ponta, luva, estojo) em UV pela geometria real das suas ligações:
    /// o retângulo das pontas de tubo, cada uma com o seu raio, em vez da caixa da vista.
    /// </summary>
    public static class ObstaculoConexaoUv
    {
        /// <summary>
        /// Retângulo das ligações de tubo do elemento, projetadas por <paramref name="uv"/>; null
        /// com menos de duas ligações. Com a caixa da vista dada, o retângulo não passa dela.
        /// </summary>
        public static (double uMin, double vMin, double uMax, double vMax)? Rect(
            Element el, Func<XYZ, (double u, double v)> uv, (double uMin, double vMin, double uMax, double vMax)? caixa)
        {
            var fi = el as FamilyInstance;
            var cm = fi?.MEPModel?.ConnectorManager;
            if (cm == null || uv == null) return null;
            double uMin = double.MaxValue, vMin = double.MaxValue, uMax = double.MinValue, vMax = double.MinValue;
            int n = 0;
            foreach (Connector c in cm.Connectors)
            {
                if (c.Domain != Domain.DomainPiping || c.Origin == null) continue;
                var (u, v) = uv(c.Origin);
                double r = c.Shape == ConnectorProfileType.Round ? c.Radius : 0.0;
                uMin = Math.Min(uMin, u - r); uMax = Math.Max(uMax, u + r);
                vMin = Math.Min(vMin, v - r); vMax = Math.Max(vMax, v + r);
                n++;
            }
            if (n < 2) return null;
            if (caixa.HasValue)
            {
                var b = caixa.Value;
                uMin = Math.Max(uMin, b.uMin); uMax = Math.Min(uMax, b.uMax);
                vMin = Math.Max(vMin, b.vMin); vMax = Math.Min(vMax, b.vMax);
                if (uMin > uMax || vMin > vMax) return caixa;
            }
            return (uMin, vMin, uMax, vMax);
        }
    }
}
