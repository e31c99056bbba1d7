using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    /// <summary>Conexao virtual: o que esta perto de uma ponta solta, para ligar por proximidade o que o modelo nao ligou.</summary>
    public static class ConexaoVirtual
    {
        /// <summary>Elementos cuja caixa toca o cubo de meio-lado r em volta de p (com o filtro, so os que passam nele).</summary>
        public static IEnumerable<Element> Vizinhos(Document doc, XYZ p, double r, ElementFilter filtro)
        {
            var col = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(new XYZ(p.X - r, p.Y - r, p.Z - r), new XYZ(p.X + r, p.Y + r, p.Z + r))));
            if (filtro != null) col = col.WherePasses(filtro);
            return col.ToElements().ToList();
        }

        /// <summary>
        /// A ponta solta mais proxima de c: o conector de tubulacao livre de outro elemento (fora de ids)
        /// a ate 50 mm, o raio da conexao virtual da rede (RedeFluxoVista.CandidatoVirtual). Sem nenhuma, null.
        /// </summary>
        public static Connector PontaSoltaMaisProxima(Document doc, Connector c, ICollection<long> ids, out double distMm)
        {
            distMm = double.MaxValue;
            Connector melhor = null;
            double r = 50.0 / 304.8;
            foreach (Element e in Vizinhos(doc, c.Origin, r, null))
            {
                if (ids != null && ids.Contains(ReaplicacaoRevit.Id(e.Id))) continue;
                ConnectorManager cm = e is FamilyInstance fi ? fi.MEPModel?.ConnectorManager : (e as MEPCurve)?.ConnectorManager;
                foreach (Connector o in CenaDaVista.ConectoresOrdenados(cm))
                {
                    if (o.Domain != Domain.DomainPiping || o.IsConnected) continue;
                    double d = o.Origin.DistanceTo(c.Origin) * 304.8;
                    if (d <= 50.0 && d < distMm) { distMm = d; melhor = o; }
                }
            }
            return melhor;
        }
    }
}
