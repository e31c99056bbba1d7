using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.CorrigirInclinacao
{
    /// <summary>Tubos inclinados de um mesmo Sistema, Tipo e DN, separados pela inclinação (%) que têm.</summary>
    public class GrupoInclinacao
    {
        public string Sistema;
        public string Tipo;
        public double DnMm;
        public Dictionary<double, List<Pipe>> InclinacoesPercentual = new Dictionary<double, List<Pipe>>();
        public string Nome => Sistema + " | " + Tipo + " | DN " + DnMm.ToString("0");
    }

    public static class CorrigirInclinacaoAction
    {
        const double FT_TO_MM = 304.8;

        /// <summary>Desnível sobre o comprimento em planta, em %, com 2 casas; NaN para tubo vertical.</summary>
        public static double InclinacaoPercentual(Pipe tubo)
        {
            var c = (tubo.Location as LocationCurve)?.Curve;
            if (c == null) return double.NaN;
            XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
            double planta = new XYZ(b.X - a.X, b.Y - a.Y, 0).GetLength();
            return planta < 1e-6 ? double.NaN : Math.Round(Math.Abs(b.Z - a.Z) / planta * 100, 2);
        }

        public static List<GrupoInclinacao> ColetarGrupos(Document doc)
        {
            var grupos = new Dictionary<string, GrupoInclinacao>();
            foreach (Pipe t in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
            {
                double i = InclinacaoPercentual(t);
                // Só tubos inclinados: os de nível e os verticais ficam de fora
                if (double.IsNaN(i) || i <= 0) continue;
                string sistema = t.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsValueString() ?? "";
                string tipo = doc.GetElement(t.GetTypeId())?.Name ?? "";
                double dn = Math.Round(t.Diameter * FT_TO_MM);
                string chave = sistema + "|" + tipo + "|" + dn;
                if (!grupos.TryGetValue(chave, out var g))
                    grupos[chave] = g = new GrupoInclinacao { Sistema = sistema, Tipo = tipo, DnMm = dn };
                if (!g.InclinacoesPercentual.TryGetValue(i, out var lista)) g.InclinacoesPercentual[i] = lista = new List<Pipe>();
                lista.Add(t);
            }
            return grupos.Values.ToList();
        }

        /// <summary>Mantém a ponta inicial de cada tubo e leva a final à inclinação pedida, no mesmo sentido de
        /// queda. Devolve quantos tubos mudaram; a transação fica com quem chama.</summary>
        public static int AplicarInclinacao(Document doc, List<Pipe> tubos, double percentual)
        {
            int mudados = 0;
            foreach (Pipe t in tubos)
            {
                if (Math.Abs(InclinacaoPercentual(t) - percentual) < 0.005) continue;
                var lc = (LocationCurve)t.Location;
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                double desnivel = new XYZ(b.X - a.X, b.Y - a.Y, 0).GetLength() * percentual / 100.0;
                lc.Curve = Line.CreateBound(a, new XYZ(b.X, b.Y, b.Z > a.Z ? a.Z + desnivel : a.Z - desnivel));
                mudados++;
            }
            return mudados;
        }
    }
}
