/*
 * Makes two passes over the model, each building its element list before changing anything. The
 * first flips existing couplings of the chosen type whose facing points against the direction of a
 * pipe connected to them. The second breaks each pipe longer than the maximum into bar-length
 * pieces measured from its start point and joins each cut with a union fitting switched to the
 * chosen type. A failure on one pipe becomes a warning and stops further cuts on that pipe only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.Luvas
{
    public class LuvaConfig
    {
        public ElementId TipoLuvaId;
        public double ComprimentoMaxMm = 6000;
        public bool AjustarSentido = true;
    }

    public class ResultadoLuvas
    {
        public int LuvasInseridas;
        public int LuvasReorientadas;
        public List<string> Avisos = new List<string>();
    }

    /// <summary>Corta os tubos no comprimento máximo (a barra), põe uma luva em cada corte e vira as luvas
    /// existentes para o sentido do tubo. A transação fica a cargo de quem chama.</summary>
    public static class LuvasAction
    {
        const double MM_TO_FT = 1.0 / 304.8;

        public static ResultadoLuvas Executar(Document doc, LuvaConfig cfg)
        {
            var r = new ResultadoLuvas();
            // Revit's internal lengths are in feet, so 6000 mm becomes about 19.685 ft; a zero or
            // negative length stops before either pass.
            double max = cfg.ComprimentoMaxMm * MM_TO_FT;
            if (max <= 0) { r.Avisos.Add("Comprimento maximo invalido."); return r; }

            // 1) Sentido das luvas existentes: de frente para o sentido do tubo ligado a elas
            if (cfg.AjustarSentido)
                foreach (FamilyInstance luva in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .Where(fi => fi.GetTypeId() == cfg.TipoLuvaId).ToList())
                {
                    // The first Pipe reached through any connector reference gives the direction;
                    // a coupling with no MEP model or no connected pipe is skipped.
                    var tubo = luva.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>()
                        .SelectMany(c => c.AllRefs.Cast<Connector>()).Select(c => c.Owner).OfType<Pipe>().FirstOrDefault();
                    var curva = (tubo?.Location as LocationCurve)?.Curve;
                    if (curva == null) continue;
                    XYZ sentido = (curva.GetEndPoint(1) - curva.GetEndPoint(0)).Normalize();
                    // The small negative threshold leaves perpendicular couplings alone; the count
                    // rises only when flipFacing reports success.
                    if (luva.FacingOrientation.DotProduct(sentido) < -1e-6 && luva.flipFacing()) r.LuvasReorientadas++;
                }

            // 2) Cada tubo mais longo que o máximo é cortado a cada 'max' desde a ponta inicial
            foreach (Pipe tubo in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToList())
            {
                var curva = (tubo.Location as LocationCurve)?.Curve;
                if (curva == null || curva.Length <= max + 1e-6) continue;
                XYZ p0 = curva.GetEndPoint(0), sentido = (curva.GetEndPoint(1) - p0).Normalize();
                // Example with a 6000 mm bar: a 14000 mm pipe gives ceil(2.33) - 1 = 2 cuts, at
                // 6000 and 12000 mm, leaving 6000, 6000 and 2000. The -1e-9 keeps an exact
                // multiple such as 12000 mm at one cut instead of a zero-length last piece.
                int cortes = (int)Math.Ceiling(curva.Length / max - 1e-9) - 1;
                // Each next cut is made on the piece returned by the previous break, with points
                // still measured from the original start p0.
                ElementId atual = tubo.Id;
                for (int k = 1; k <= cortes; k++)
                {
                    XYZ ponto = p0 + sentido * (max * k);
                    try
                    {
                        ElementId novo = PlumbingUtils.BreakCurve(doc, atual, ponto);
                        // The fitting joins the connector of each piece nearest the cut point, the
                        // two ends the break created.
                        var luva = doc.Create.NewUnionFitting(_ConectorEm(doc.GetElement(atual) as Pipe, ponto), _ConectorEm(doc.GetElement(novo) as Pipe, ponto));
                        luva.ChangeTypeId(cfg.TipoLuvaId);
                        r.LuvasInseridas++;
                        atual = novo;
                    }
                    catch (Exception ex) { r.Avisos.Add("Tubo " + tubo.Id + ": " + ex.Message); break; }
                }
            }
            return r;
        }

        static Connector _ConectorEm(Pipe tubo, XYZ ponto)
        {
            // Picks the connector closest to the point; a tie goes to the first in enumeration
            // order.
            return tubo.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Origin.DistanceTo(ponto)).First();
        }
    }
}
